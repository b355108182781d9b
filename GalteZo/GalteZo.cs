/*
 * Central engine object that owns the graphics device, content manager, the current and pending
 * scene, the mesh list, shadow maps, particle generators, lighting, fonts, sounds and input, plus
 * a genetic-algorithm layer that breeds, ranks, reports and saves the AI sub-networks driving the
 * bikes. Initialize stores the device and builds the white texture, sprite effect and particle
 * buffers, and LoadContent then creates fonts, sounds and shadow maps, so Initialize must come
 * first. Each frame, Update advances the scene (particles only on thread 0), UpdateStates
 * refreshes viewport, projection, camera and dynamic meshes, and Draw renders shadow passes, the
 * scene, meshes, terrain, sky and particles. Join then carries out deferred Start, Back and Exit
 * actions and, when nextScene is set, swaps scenes through LoadNextScene. Queued processes take
 * over Draw and suspend Update until each reports Done.
 */
#region Using Statements
using System;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework.GamerServices;
using GalteZo.SkinnedModel;
#endregion // Using Statements

namespace GalteZo
{
    public class GalteZo
    {
        #region Fields
        /// <summary>
        /// Capacity of both particleVertices and particleVertexBuffer; every generator writes into
        /// this one shared array each frame, so all live particles together share these 2000 slots.
        /// </summary>
        const int NUMPARTICLES = 2000;
        /// <summary>
        /// Passed as the last argument to every TunableManager.Add call below.
        /// </summary>
        const bool tunableManagerEnabled = true;
        internal Color backgroundColor = new Color(0, 0, 0);
        internal bool gravity = true;
        internal string playerName = "";
        /// <summary>
        /// Per-instance particle data, refilled from particleVertices on every RenderParticleEngine
        /// call.
        /// </summary>
        DynamicVertexBuffer particleVertexBuffer;
        /// <summary>
        /// Holds the four corner ids 0..3 of the single quad that every particle instance reuses.
        /// </summary>
        VertexBuffer cornerVertexBuffer;
        ParticleVertex[] particleVertices = new ParticleVertex[NUMPARTICLES];
        IndexBuffer indexBuffer;
        Effect particleEffect;
        List<ParticleGenerator> particleGenerators = new List<ParticleGenerator>();
        /// <summary>
        /// Slot 0 is the per-vertex corner stream and slot 1 the per-instance particle stream; the
        /// array is a field so each draw refills it instead of allocating one.
        /// </summary>
        VertexBufferBinding[] vertexBufferBindings = new VertexBufferBinding[2];
        /// <summary>
        /// One float per vertex, read by the shader as TEXCOORD2, carrying the corner id 0, 1, 2 or
        /// 3.
        /// </summary>
        static VertexDeclaration CornerDeclaration =
            new VertexDeclaration(new VertexElement[]
            {new VertexElement(0, VertexElementFormat.Single, VertexElementUsage.TextureCoordinate, 2)});
        /// <summary>
        /// Per-instance layout with a 32-byte stride: a Vector3 position at offset 0, a Vector3
        /// TEXCOORD0 at 12 and a Vector2 TEXCOORD1 at 24; SetData copies ParticleVertex values
        /// straight into this buffer, so that struct must keep the same layout.
        /// </summary>
        static VertexDeclaration ParticleDeclaration = 
            new VertexDeclaration(new VertexElement[]
            {new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
            new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.TextureCoordinate, 0),
            new VertexElement(24, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 1)});

        #region Particles

        /// <summary>
        /// Builds one instanced quad shared by all particles: four corner ids plus six indices
        /// forming triangles 0-1-2 and 2-3-0; each particle is then drawn as one instance of this
        /// quad.
        /// </summary>
        private void CreateParticleEngine()
        {
            particleVertexBuffer = new DynamicVertexBuffer(GraphicsDevice, ParticleDeclaration, NUMPARTICLES, BufferUsage.WriteOnly);
            cornerVertexBuffer = new VertexBuffer(GraphicsDevice, CornerDeclaration, 4, BufferUsage.WriteOnly);
            indexBuffer = new IndexBuffer(GraphicsDevice, IndexElementSize.SixteenBits, 6, BufferUsage.WriteOnly);
            float[] corners = { 0, 1, 2, 3 };
            cornerVertexBuffer.SetData(corners);
            ushort[] indices = { 0, 1, 2, 2, 3, 0 };
            indexBuffer.SetData(indices);
            particleEffect = SafeLoad<Effect>("Particles");
            // SafeLoad returns null if the "Particles" asset fails to load, and the technique
            // lookup on this line then throws.
            particleEffect.CurrentTechnique = particleEffect.Techniques["Particles"];
        }
        /// <summary>
        /// Generators stay registered until ReInit clears the list on the next scene switch; there
        /// is no per-generator removal, and the same generator added twice is updated and drawn
        /// twice.
        /// </summary>
        internal void AddParticleGenerator(ParticleGenerator particleGenerator)
        {
            particleGenerators.Add(particleGenerator);
        }
        /// <summary>
        /// Advances every generator in list order by the frame time; Update calls this only when
        /// threadId is 0, so particles advance once per frame even when several update threads run.
        /// </summary>
        void UpdateParticleEngine(float elapsedTime)
        {
            Profiler.Start(0, "Particles Update");
            for (int p = 0; p < particleGenerators.Count; p++)
            {
                particleGenerators[p].OnUpdate(elapsedTime);
            }
            Profiler.Stop(0, "Particles Update");
        }
        /// <summary>
        /// Works in two passes: first every generator appends its particles to the shared array
        /// through the ref counter, then the whole array is uploaded once and each generator's
        /// slice is drawn with its own texture and tables.
        /// </summary>
        void RenderParticleEngine()
        {
            if (particleGenerators.Count == 0) return;
            Profiler.Start(0, "Particles Render");
            int numVertices = 0;
            for (int p = 0, pe = particleGenerators.Count; p < pe; p++)
            {
                // numVertices is passed by ref so each generator writes after the previous one's
                // output; the draw loop below reads each generator's minIndex and numVertices to
                // find its slice.
                particleGenerators[p].OnFrameRender(particleVertices, ref  numVertices);
            }

            TF.D3DPERF_BeginEvent(0xffffffff, "Particles");
            // Uploads all NUMPARTICLES entries, not only the numVertices filled this frame, so
            // stale slots are also copied but never drawn.
            particleVertexBuffer.SetData(particleVertices);
            particleEffect.Parameters["World"].SetValue(Matrix.Identity);
            particleEffect.Parameters["View"].SetValue(View);
            particleEffect.Parameters["Projection"].SetValue(Projection);

            for (int p = 0, pe = particleGenerators.Count; p < pe; p++)
            {
                ParticleGenerator particleGenerator = particleGenerators[p];

                if (particleGenerator.numVertices > 0)
                {
                    // Frequency 0 makes slot 0 advance per vertex, giving each instance the four
                    // corner ids.
                    vertexBufferBindings[0] = new VertexBufferBinding(cornerVertexBuffer, 0, 0);
                    // Frequency 1 makes slot 1 advance once per instance, starting at this
                    // generator's minIndex; for example minIndex 300 makes instance 0 read
                    // particle 300.
                    vertexBufferBindings[1] = new VertexBufferBinding(particleVertexBuffer, particleGenerator.minIndex, 1);
                    GraphicsDevice.SetVertexBuffers(vertexBufferBindings);
                    GraphicsDevice.Indices = indexBuffer;

                    // These four parameters are set per generator, so generators sharing the
                    // effect can still use different textures, colour tables and size curves.
                    particleEffect.Parameters["Texture"].SetValue(particleGenerator.texture);
                    particleEffect.Parameters["diffuseTable"].SetValue(particleGenerator.parameters.diffuseTable);
                    particleEffect.Parameters["sizeTimeTable"].SetValue(particleGenerator.parameters.sizeTimeTable);
                    particleEffect.Parameters["particlesVelocityRotation"].SetValue(particleGenerator.parameters.particlesVelocityRotation);
                    foreach (EffectPass pass in particleEffect.CurrentTechnique.Passes)
                    {
                        pass.Apply();
                        // Draws four vertices and two triangles per instance, once for each of the
                        // generator's particles; for 150 particles that is 150 quads, 300
                        // triangles, in a single call per pass.
                        GraphicsDevice.DrawInstancedPrimitives(PrimitiveType.TriangleList, 0, 0, 4, 0, 2, particleGenerator.numVertices);
                    }
                }
            }
            TF.D3DPERF_EndEvent();
            Profiler.Stop(0, "Particles Render");
        }
        #endregion // Particles
        #region Lighting
        /// <summary>
        /// Each of these four setters calls UpdateLighting, so changing any one value pushes all
        /// lighting values to basicEffect and every registered effect; InitializeScene0 sets all
        /// four in a row, which runs UpdateLighting four times.
        /// </summary>
        internal Vector3 AmbientLightColor { get { return ambientLightColor; } set { ambientLightColor = value; UpdateLighting(); } }
        internal Vector3 DirectionalLightDiffuseColor { get { return directionalLightDiffuseColor; } set { directionalLightDiffuseColor = value; UpdateLighting(); } }
        internal Vector3 DirectionalLightDirection { get { return directionalLightDirection; } set { directionalLightDirection = value; UpdateLighting(); } }
        internal Vector3 DirectionalLightSpecularColor { get { return directionalLightSpecularColor; } set { directionalLightSpecularColor = value; UpdateLighting(); } }

        /// <summary>
        /// Custom effects registered through SetupLighting; UpdateLighting rewrites their light
        /// parameters and ReInit empties the list on scene change.
        /// </summary>
        List<Effect> litEffects = new List<Effect>();
        /// <summary>
        /// Registers an effect once: the Contains check makes repeated calls with the same effect a
        /// no-op, so its parameters are then refreshed only through UpdateLighting; specular colour
        /// is not passed to custom effects.
        /// </summary>
        internal void SetupLighting(Effect effect)
        {
            if (!litEffects.Contains(effect))
            {
                effect.Parameters["AmbientLightColor"].SetValue(AmbientLightColor);
                effect.Parameters["Light1Direction"].SetValue(DirectionalLightDirection);
                effect.Parameters["Light1Color"].SetValue(DirectionalLightDiffuseColor);

                litEffects.Add(effect);
            }
        }
        /// <summary>
        /// Pushes the current light values to basicEffect (if created) and to every registered
        /// effect; basicEffect is null before Initialize, in which case only the custom effects are
        /// updated.
        /// </summary>
        internal void UpdateLighting()
        {
            if (basicEffect != null)
            {
                // EnableDefaultLighting switches on all three lights, so light 0 is then
                // overwritten and lights 1 and 2 are disabled explicitly below.
                basicEffect.EnableDefaultLighting();
                basicEffect.AmbientLightColor = AmbientLightColor;
                basicEffect.DirectionalLight0.Direction = DirectionalLightDirection;
                basicEffect.DirectionalLight0.DiffuseColor = DirectionalLightDiffuseColor;
                basicEffect.DirectionalLight0.SpecularColor = DirectionalLightSpecularColor;
                basicEffect.DirectionalLight0.Enabled = true;
                basicEffect.DirectionalLight1.Enabled = false;
                basicEffect.DirectionalLight2.Enabled = false;
                basicEffect.DiffuseColor = Vector3.One;
                basicEffect.Alpha = 1;
                basicEffect.SpecularPower = 100;
                // With a zero material specular colour basicEffect produces no specular highlight,
                // whatever DirectionalLightSpecularColor holds.
                basicEffect.SpecularColor = Vector3.Zero;
            }
            for (int e = 0, ee = litEffects.Count; e < ee; e++)
            {
                Effect effect = litEffects[e];

                effect.Parameters["AmbientLightColor"].SetValue(AmbientLightColor);
                effect.Parameters["Light1Direction"].SetValue(DirectionalLightDirection);
                effect.Parameters["Light1Color"].SetValue(DirectionalLightDiffuseColor);
            }
        }
        #endregion // Lighting

        /// <summary>
        /// Null whenever no scene is loaded; callers such as Draw and the Mode setter rely on a
        /// scene being current.
        /// </summary>
        public Camera Camera
        {
            get
            {
                if (currentScene != null) return currentScene.camera;
                return null;
            }
        }
        public Scene Scene
        {
            get { return currentScene; }
        }

        /// <summary>
        /// The scene being updated and drawn; null before the first Join that loads a scene.
        /// </summary>
        internal Scene currentScene;
        /// <summary>
        /// A pending scene; when non-null, the next Join loads it through LoadNextScene and then
        /// clears it.
        /// </summary>
        internal Scene nextScene;
        private Noise2 noise = new Noise2(32);
        internal Microsoft.Xna.Framework.Vector3 ambientLightColor;
        internal Microsoft.Xna.Framework.Vector3 directionalLightDiffuseColor;
        internal Microsoft.Xna.Framework.Vector3 directionalLightDirection;
        internal Microsoft.Xna.Framework.Vector3 directionalLightSpecularColor;
        internal Microsoft.Xna.Framework.Graphics.Texture2D whiteTexture;
        internal Microsoft.Xna.Framework.Graphics.Texture2D noiseTexture;
        /// <summary>
        /// The view matrix is stored only inside this effect (see View), and Projection is mirrored
        /// into it, so both need Initialize to have created it.
        /// </summary>
        internal volatile Microsoft.Xna.Framework.Graphics.BasicEffect basicEffect;
        internal Immediate immediate;
        internal BitmapFontWriter bitmapFontWriter;
        /// <summary>
        /// Debug overlay text rebuilt by UpdateString and drawn every frame in Draw; it stays empty
        /// unless the profiler or tunable manager is active.
        /// </summary>
        private StringBuilder stringBuilder = new StringBuilder(1000);
        private bool isActive = true;
        internal SpriteBatch spriteBatch;
        internal SpriteBatch customSpriteBatch;
        private BitmapFont[] bitmapFonts;
        private SoundInstancer[] soundInstancers;
        public SoundEngine soundEngine = new SoundEngine();
        /// <summary>
        /// Backing field for Projection; the setter also copies the value into basicEffect.
        /// </summary>
        internal Microsoft.Xna.Framework.Matrix projection = Microsoft.Xna.Framework.Matrix.Identity;
        private ShadowMap[] shadowMaps;
        RenderTarget2D[] bakeShadowRenderTargets;
        private GraphicsDevice graphicsDevice;
        private List<Process> processes = new List<Process>();
        internal ContentManager content;
        public GamePad2 GamePad2 = new GamePad2();
        public Keyboard2 Keyboard2 = new Keyboard2();
        public TouchPanel2 TouchPanel2 = new TouchPanel2();
        public Mouse2 Mouse2 = new Mouse2();
        /// <summary>
        /// When false, UpdateControls no longer forwards editor input to actions.UpdateControls.
        /// </summary>
        internal bool externalUpdateControlsEnabled = true;
        /// <summary>
        /// Tunable focus from the previous Join, used to redraw the debug string once more on the
        /// frame focus is lost.
        /// </summary>
        bool oldTunableManagerFocus;
        internal Texture2D progressTexture;
        /// <summary>
        /// Viewport size in pixels; UpdateControls uses it to test whether the mouse lies inside
        /// the view, and UpdateStates refreshes it every frame.
        /// </summary>
        private Vector2 viewportSize = new Vector2(0.0f, 0.0f);
        /// <summary>
        /// When set, Progress reports only the number through this callback and skips drawing the
        /// intro screen.
        /// </summary>
        public Action<float> externalProgress;
        /// <summary>
        /// When null HasFocus is always true; otherwise it decides whether input devices are read
        /// at all.
        /// </summary>
        public Func<GalteZo, bool>externalHasFocus;
        internal bool paused;
        private Mode mode;
        /// <summary>
        /// These three flags are raised by UpdateControls or Exit and carried out later in Join,
        /// then cleared, so the action runs once per press on the joining thread.
        /// </summary>
        private bool actionStart;
        private bool actionBack;
        private bool actionExit;
        internal Actions actions;
        internal DirtBike dirtBike;
        internal Effect customSpriteEffect;
        StringBuilder s = new StringBuilder();
        StringBuilder s2 = new StringBuilder();
        internal UserChoice userChoice = new UserChoice();
        internal Mesh arrow;
        internal SkyBox skyBox;
        internal List<Mesh> meshes = new List<Mesh>();
        /// <summary>
        /// Skid marks drawn by the bike on the plain render path; ReInit replaces the list with a
        /// new one on scene change.
        /// </summary>
        internal List<SkidMark> skidMarks = new List<SkidMark>();
        /// <summary>
        /// Scratch list refilled by each ShadowRenderMeshes call with the meshes drawn in that
        /// pass.
        /// </summary>
        private List<Mesh> shadowMeshes = new List<Mesh>();
        private RenderType2 renderType;
        private Mesh.DebugRender debugRender;
        /// <summary>
        /// Set by MarkMeshesToShadowRender to the number of flagged meshes and decreased by
        /// ShadowRenderMeshes by the number it drew.
        /// </summary>
        internal int numMeshesToShadowRender;
        private bool runningInTrackEditor;
        /// <summary>
        /// Shadow bias and filter width are divided by 1000 in SetupShadowMap0, so the default -1.0
        /// becomes -0.001 and 0.1 becomes 0.0001; ShadowSmooth is sent unchanged, so its default
        /// reaches the shader as 1000.
        /// </summary>
        Tunable Terrain_ShadowBias = TunableManager.Add("Terrain_ShadowBias", -1.0f, tunableManagerEnabled);
        Tunable Terrain_ShadowSmooth = TunableManager.Add("Terrain_ShadowSmooth", 1.0f * 1000, tunableManagerEnabled);
        Tunable Terrain_FilterWidth = TunableManager.Add("Terrain_FilterWidth", 0.1f, tunableManagerEnabled);
        Tunable Mesh_ShadowBias = TunableManager.Add("Mesh_ShadowBias", -1.0f, tunableManagerEnabled);
        Tunable Mesh_ShadowSmooth = TunableManager.Add("Mesh_ShadowSmooth", 1.0f * 1000, tunableManagerEnabled);
        Tunable Mesh_FilterWidth = TunableManager.Add("Mesh_FilterWidth", 0.1f, tunableManagerEnabled);
        internal Tunable FarClip = TunableManager.Add("FarClip_XBOX360", 100.0f * 1000, tunableManagerEnabled);
        /// <summary>
        /// Index 0 holds the static shadow map (main track or perimeter) and index 1 the
        /// dynamic-objects map; both arrays are sent whole as shader parameters and keep their last
        /// values between calls.
        /// </summary>
        Matrix[] LightViewProjMatrix = new Matrix[2];
        int[] ShadowMapSize = new int[2];
        /// <summary>
        /// Which static shadow map is current; UNKNOWN until Initialize sets MainTrack, then
        /// switched by Draw2A as the camera moves between tiles.
        /// </summary>
        ShadowMapEnum shadowMap0Index = ShadowMapEnum.UNKNOWN;
        /// <summary>
        /// Lower-left corner of the tile the static shadow map currently covers; Draw2A refits the
        /// map only when this or shadow map index changes.
        /// </summary>
        Vector2 shadowMap0Position = default(Vector2);
        #endregion // Fields

        #region Initialization
        public GalteZo()
        {
        }
        /// <summary>
        /// The scene is only queued here; it is loaded by the first Join once the device and
        /// content are ready.
        /// </summary>
        public GalteZo(Scene scene)
        {
            nextScene = scene;
        }
        /// <summary>
        /// Queues a scene switch for the next Join; passing null reloads the current scene from
        /// scratch.
        /// </summary>
        internal void Recreate(Scene scene)
        {
            if (scene != null) nextScene = scene;
            else nextScene = currentScene;
            TF.Msg("GalteZo.Recreate {0}", nextScene.GetType().ToString());
        }
        /// <summary>
        /// True when no scene is loaded, so UpWorld defaults to +Z.
        /// </summary>
        internal bool UpZ { get { return currentScene == null || currentScene.UpZ; } }
        internal Vector3 UpWorld { get { return UpZ ? Vector3.UnitZ : Vector3.UnitY; } }
        /// <summary>
        /// Sets default lights before the scene's Initialize so the scene can override them; the
        /// direction (1,-1,-1) normalises to about (0.577,-0.577,-0.577).
        /// </summary>
        protected void InitializeScene0()
        {
            AmbientLightColor = new Vector3(0.5f, 0.5f, 0.5f);
            DirectionalLightDiffuseColor = new Vector3(1.0f, 1.0f, 1.0f);
            DirectionalLightDirection = Vector3.Normalize(new Vector3(1.0f, -1.0f, -1.0f));
            DirectionalLightSpecularColor = Vector3.Zero;

            currentScene.Initialize();
            Camera.ResetMouse();
        }
        /// <summary>
        /// Runs after the scene has loaded, because SetupShadowMaps does nothing unless the scene
        /// has created dirtBike.
        /// </summary>
        protected void InitializeScene1()
        {
            SetupShadowMaps();
        }
        internal void CreateWhiteTexture()
        {
            // 16 by 16 texels, hence the 256-entry array filled below.
            whiteTexture = new Texture2D(GraphicsDevice, 16, 16, false, SurfaceFormat.Color);
            Color[] data = new Color[256];
            for (int i = 0; i < 256; i++)
            {
                data[i] = Color.White;
            }
            whiteTexture.SetData(data);
        }
        /// <summary>
        /// Builds a 1024x1024 greyscale fractal-noise texture and fills its full mip chain by
        /// repeated 2x2 averaging, alternating between two CPU buffers.
        /// </summary>
        internal void CreateNoiseTexture()
        {
            int noiseTextureSize = 1024;
            noiseTexture = new Texture2D(GraphicsDevice, noiseTextureSize, noiseTextureSize, true, SurfaceFormat.Color);
            Color[][] data = new Color[2][];
            data[0] = new Color[noiseTextureSize * noiseTextureSize];
            // The second buffer holds a quarter of the base, 512x512, which is large enough for
            // level 1 and every smaller level; level 1 goes into buffer 1, level 2 back into
            // buffer 0, and so on.
            data[1] = new Color[noiseTextureSize * noiseTextureSize / 4];

            for (int y = 0; y < noiseTextureSize; y++)
                for (int x = 0; x < noiseTextureSize; x++)
                {
                    // At octave 0 one noise unit spans 32 texels; each octave doubles the
                    // frequency and halves the amplitude, so octave 3 samples at coord*8 with
                    // weight 1/8 and the eight weights sum to 1.9921875.
                    Vector2 coord = new Vector2(x / 32.0f, y / 32.0f);
                    float v = 0;
                    for (int o = 0; o < 8; o++) v += noise.Get(coord * (1 << o)) / (1 << o);
                    // Maps the summed noise around 0.5, so v = 0 gives mid grey; the float Color
                    // constructor clamps values outside 0..1.
                    float c = 0.5f + 0.5f * v;
                    data[0][y * noiseTextureSize + x] = new Color(c, c, c, 1.0f);
                }

            // i0 is the buffer being written and i1 the buffer being read; both flip each level so
            // the previous level becomes the source.
            int i0 = 0, i1 = 1, level = 0;
            // SetData uploads only size*size entries, since each buffer is larger than the later
            // levels written into it.
            noiseTexture.SetData(level, null, data[i0], 0, noiseTextureSize * noiseTextureSize);
            // Stops after the 1x1 level: 1024 halves ten times, giving eleven levels in total, the
            // full chain the mipmapped texture was created with.
            while (noiseTextureSize > 1)
            {
                int oldnoiseTextureSize = noiseTextureSize;
                noiseTextureSize /= 2;
                i0 ^= 1;
                i1 ^= 1;
                level++;
                for (int y = 0; y < noiseTextureSize; y++)
                    for (int x = 0; x < noiseTextureSize; x++)
                    {
                        int srcX = x * 2;
                        int srcY = y * 2;

                        Color c00 = data[i1][srcY * oldnoiseTextureSize + srcX];
                        Color c01 = data[i1][srcY * oldnoiseTextureSize + srcX + 1];
                        Color c10 = data[i1][(srcY + 1) * oldnoiseTextureSize + srcX];
                        Color c11 = data[i1][(srcY + 1) * oldnoiseTextureSize + srcX + 1];

                        // Integer average truncates downward; for red values 100, 101, 101 and 101
                        // the sum 403 divided by 4 gives 100.
                        data[i0][y * noiseTextureSize + x] =
                        new Color((c00.R + c01.R + c10.R + c11.R) / 4, (c00.G + c01.G + c10.G + c11.G) / 4, (c00.B + c01.B + c10.B + c11.B) / 4, (c00.A + c01.A + c10.A + c11.A) / 4);
                    }
                noiseTexture.SetData(level, null, data[i0], 0, noiseTextureSize * noiseTextureSize);
            }
        }

        /// <summary>
        /// Must run before LoadContent and any drawing, since it alone stores the GraphicsDevice
        /// that every other device call reads through the property.
        /// </summary>
        public void Initialize(GraphicsDevice graphicsDevice, ContentManager content, Actions actions)
        {
            this.graphicsDevice = graphicsDevice;
            this.content = content;
            this.actions = actions;
            basicEffect = new BasicEffect(GraphicsDevice);

            ViewportSize = new Vector2(GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height);
            CreateWhiteTexture();

            customSpriteEffect = SafeLoad<Effect>("CustomSprite");
            customSpriteEffect.Parameters["ViewportSize"].SetValue(ViewportSize);

            CreateParticleEngine();

            // Makes MainTrack the starting static shadow map so SetupShadowMap0 has a valid index
            // before Draw2A first runs.
            shadowMap0Index = ShadowMapEnum.MainTrack;
        }
        /// <summary>
        /// Saves the player's choices and stops the track-editor timer if RunningInTrackEditor
        /// started one.
        /// </summary>
        public void Dispose()
        {
            userChoice.Save();
            if (timer != null) timer.Dispose();
        }

        #region AI
        internal List<Bike> bikes = new List<Bike>();
        /// <summary>
        /// Generation counter, raised each time UpdateAI closes a period and stored in evolution
        /// files.
        /// </summary>
        internal int iteration = 0;
        /// <summary>
        /// Holds the two children from the last Explore; curExplorerSubAI counts how many are still
        /// to be handed out.
        /// </summary>
        internal SubAI[] explorerSubAI;
        internal int curExplorerSubAI = 0;
        internal List<SubAI> subAIs = new List<SubAI>();
        internal List<Sample> samples = new List<Sample>();
        internal List<float> lapTimes = new List<float>();
        /// <summary>
        /// Input scaling values read and written with the sub-AIs by Serialize.
        /// </summary>
        internal float[] normalizers;
        /// <summary>
        /// Stops Serialize from loading the population twice; ReInit resets it on scene change.
        /// </summary>
        internal bool evoloaded = false;
        /// <summary>
        /// Seconds left in the current evaluation period; UpdateAI ends a period when it reaches
        /// zero or below.
        /// </summary>
        internal float periodTime = 0.0f;
        /// <summary>
        /// Four-character header written at the start of every evolution file.
        /// </summary>
        char[] FILETYPE = { 'E', 'V', 'O', ' ' };

        internal bool renderEvo = false;
        internal Bike renderEvoBike;

        /// <summary>
        /// On each period boundary scores every bike in two stages with a sort of subAIs between
        /// them, lets each bike pick its next role, and restarts the countdown; since periodTime
        /// starts at 0, the first call scores immediately.
        /// </summary>
        internal void UpdateAI(string aIName, float deltaTime)
        {
            if (periodTime <= 0)
            {
                int numEvoBikes = bikes.Count;
                int i;
                for (i = 0; i < numEvoBikes; i++)
                {
                    bikes[i].UpdateFitnessA();
                }
                // Ordering comes from SubAI's own comparison; the code below assumes it puts the
                // lowest fitness first and the best last, since Explore reads subAIs[0] as the
                // worst and GetSubAI takes the last entry for exploiting.
                subAIs.Sort();

                for (i = 0; i < numEvoBikes; i++)
                    bikes[i].UpdateFitnessB();

                for (i = 0; i < numEvoBikes; i++)
                    bikes[i].UpdateType();
                periodTime = EvoParams.periodTime;
                iteration++;
                lapTimes.Clear();
            }
            periodTime -= deltaTime;
        }
        /// <summary>
        /// Each weight mutates independently with probability mutationRate, by an amount
        /// proportional to itself: weight 0.5 with a factor of 0.1 becomes 0.55, and a weight of 0
        /// never changes.
        /// </summary>
        static void Mutate(SubAI subAI, float mutationRate, float maxPerturbation)
        {
            for (int w = 0, ww = subAI.weights.Length; w != ww; w++)
            {
                if (TF.RandFloat() < mutationRate)
                {
                    subAI.weights[w] += subAI.weights[w] * TF.Rand(maxPerturbation);
                }
            }
        }
        /// <summary>
        /// Picks two parents by fitness-weighted roulette, breeds two children by crossover and
        /// mutates both; the same parent can be picked twice, in which case the children start as
        /// plain copies.
        /// </summary>
        internal SubAI[] Explore()
        {
            // Read as the worst fitness on the assumption that subAIs is sorted ascending; only
            // the boost option of GetChromoRoulette uses it, and Explore passes boost as false.
            float worstFitness = subAIs[0].fitness;
            float totalFitness = 0;
            for (int i = 0; i != subAIs.Count; i++)
            {
                totalFitness += subAIs[i].fitness;
            }

            SubAI chromo1 = GetChromoRoulette(totalFitness, false, worstFitness);
            SubAI chromo2 = GetChromoRoulette(totalFitness, false, worstFitness);

            SubAI[] subAIs2 = Crossover(chromo1, chromo2, EvoParams.crossoverRate, EvoParams.crossoverAverageRate);
            Mutate(subAIs2[0], EvoParams.mutationRate, EvoParams.maxPerturbation);
            Mutate(subAIs2[1], EvoParams.mutationRate, EvoParams.maxPerturbation);
            return subAIs2;
        }
        /// <summary>
        /// Roulette selection: draws a point in [0, totalFitness) and walks the cumulative fitness
        /// until it reaches that point; with fitnesses 10, 30 and 60 and slice 45 the running sums
        /// are 10, 40, 100, so the third entry is chosen.
        /// </summary>
        private SubAI GetChromoRoulette(float totalFitness, bool boost, float worstFitness)
        {
            if (boost)
            {
                // With boost every fitness is shifted down by the worst one, so the worst entry
                // gets no share of the wheel and the differences between the rest count for more.
                totalFitness -= worstFitness * subAIs.Count;
            }
            float slice = TF.RandFloat() * totalFitness;
            SubAI theChosenOne = null;
            float fitnessSoFar = 0;
            for (int i = 0; i != subAIs.Count; i++)
            {
                fitnessSoFar += subAIs[i].fitness;
                if (boost)
                {
                    fitnessSoFar -= worstFitness;
                }
                if (fitnessSoFar >= slice)
                {
                    theChosenOne = subAIs[i];
                    break;
                }
            }
            return theChosenOne;
        }
        /// <summary>
        /// Produces two children the length of mum's weights, each keeping one parent's id, by one
        /// of three paths: straight copy, segment-swapping crossover, or averaging.
        /// </summary>
        private static SubAI[] Crossover(SubAI mum, SubAI dad, float crossoverRate, float crossoverAverageRate)
        {
            SubAI[] babies = new SubAI[2];
            babies[0] = new SubAI(mum.weights.Length);
            babies[1] = new SubAI(mum.weights.Length);
            babies[0].id = mum.id;
            babies[1].id = dad.id;

            // Crossover happens with probability about crossoverRate; when both parents are the
            // same object it is skipped, since swapping would only reproduce the parent.
            if ((TF.RandFloat() > crossoverRate) || (mum == dad))
            {
                for (int i = 0; i < mum.weights.Length; i++)
                {
                    babies[0].weights[i] = mum.weights[i];
                    babies[1].weights[i] = dad.weights[i];
                }
            }
            else
            {
                // Segment crossover happens with probability about 1 - crossoverAverageRate;
                // otherwise both children get the parents' average.
                if (TF.RandFloat() > crossoverAverageRate)
                {
                    List<int> breakIndices = new List<int>();
                    // Seven random cuts plus the fixed ends 0 and Length give eight segments after
                    // sorting; equal cuts produce empty segments, so fewer parts may actually
                    // alternate.
                    breakIndices.Add(0);
                    for (int i = 0; i < 7; i++)
                        breakIndices.Add(TF.RandInt(0, mum.weights.Length));
                    breakIndices.Add(mum.weights.Length);
                    breakIndices.Sort();
                    // Starts at 0, so the first segment gives child 0 dad's weights and child 1
                    // mum's, and the source swaps at every cut.
                    int back = 0;
                    for (int i = 0; i < 8; i++)
                    {
                        if (back == 1)
                            for (int j = breakIndices[i]; j < breakIndices[i + 1]; j++)
                            {
                                babies[0].weights[j] = mum.weights[j];
                                babies[1].weights[j] = dad.weights[j];
                            }
                        else
                            for (int j = breakIndices[i]; j < breakIndices[i + 1]; j++)
                            {
                                babies[0].weights[j] = dad.weights[j];
                                babies[1].weights[j] = mum.weights[j];
                            }
                        back = back ^ 1;
                    }
                }
                else
                {
                    for (int i = 0; i < mum.weights.Length; i++)
                    {
                        // Averaging makes both children identical: weights 0.2 and 0.6 give 0.4 to
                        // each.
                        float v = (dad.weights[i] + mum.weights[i]) / 2;
                        babies[0].weights[i] = v;
                        babies[1].weights[i] = v;
                    }
                }
            }
            return babies;
        }
        /// <summary>
        /// Appends one line per call to AI/Evolution1.txt with track name, iteration and, for every
        /// sub-AI, its id, fitness, iteration count, lap time and laps; the current scene must be a
        /// RaceScene for the cast to succeed.
        /// </summary>
        internal void Report()
        {
            string trackName = ((RaceScene)currentScene).TrackName;
            Stream stream = new FileStream("AI/Evolution1.txt", FileMode.Append, FileAccess.Write);
            StreamWriter sw = new StreamWriter(stream);
            // Reuses the shared builder s, so its previous contents are discarded first.
            s.Length = 0;
            s.AppendFormat("{0} {1} Id ", trackName, iteration);
            for (int i = 0; i < subAIs.Count; i++)
                s.AppendFormat("{0} ", subAIs[i].id);
            s.AppendFormat("Fitness ");
            for (int i = 0; i < subAIs.Count; i++)
                s.AppendFormat("{0} ", (int)subAIs[i].fitness);
            s.AppendFormat("Iterations ");
            for (int i = 0; i < subAIs.Count; i++)
                s.AppendFormat("{0} ", subAIs[i].iteration);
            s.AppendFormat("LapTimes ");
            for (int i = 0; i < subAIs.Count; i++)
            {
                int hours, minutes, seconds;
                TF.ConvertTime(out hours, out minutes, out seconds, subAIs[i].lapTime);
                s.AppendFormat("{0:d2}:{1:d2}:{2:d2} ", hours, minutes, seconds);
            }
            s.AppendFormat("Laps ");
            for (int i = 0; i < subAIs.Count; i++)
                s.AppendFormat("{0} ", subAIs[i].numLaps);

            s.AppendFormat("\n");
            sw.Write(s.ToString());
            sw.Close();
            stream.Close();

            // The second file is written only when lap times were recorded since the last period
            // reset in UpdateAI.
            if (lapTimes.Count > 0)
            {
                stream = new FileStream("AI/Evolution2.txt", FileMode.Append, FileAccess.Write);
                sw = new StreamWriter(stream);
                s.Length = 0;
                s.AppendFormat("{0} {1} ", trackName, iteration);

                float sum = 0;
                int i;
                for (i = 0; i < lapTimes.Count; i++)
                    sum += lapTimes[i];
                sum /= lapTimes.Count;
                float variance = 0;
                for (i = 0; i < lapTimes.Count; i++)
                    variance += (lapTimes[i] - sum) * (lapTimes[i] - sum);
                variance /= lapTimes.Count;
                // Square root turns the variance into a standard deviation; lap times 60, 62 and
                // 64 give mean 62 and deviation about 1.63, written after the formatted mean.
                variance = (float)Math.Sqrt(variance);
                int hours, minutes, seconds;
                TF.ConvertTime(out hours, out minutes, out seconds, sum);
                s.AppendFormat("{0:d2}:{1:d2}:{2:d2} ({3})", hours, minutes, seconds, variance);

                float sum2 = 0;
                float variance2 = 0;
                int v = 0;
                // Fitness mean and deviation use only sub-AIs run at least once, so unevaluated
                // newcomers do not pull the figures down.
                for (i = 0; i < subAIs.Count; i++)
                {
                    if (subAIs[i].iteration > 0)
                    {
                        sum2 += subAIs[i].fitness;
                        v += 1;
                    }
                }
                sum2 /= v;
                for (i = 0; i < subAIs.Count; i++)
                {
                    if (subAIs[i].iteration > 0)
                        variance2 += (subAIs[i].fitness - sum2) * (subAIs[i].fitness - sum2);
                }
                variance2 /= v;
                variance2 = (float)Math.Sqrt(variance2);
                s.AppendFormat("{0} ({1})\n", (int)sum2, (int)variance2);


                sw.Write(s.ToString());
                sw.Close();
                stream.Close();
            }
        }
        /// <summary>
        /// Walks from the end of the sorted list, best first, and returns the first sub-AI whose
        /// used count is 0, or null when all are in use; the type is always Exploiter.
        /// </summary>
        internal SubAI GetBestSubAI(out AIType aIType)
        {
            aIType = AIType.Exploiter;
            for (int i = subAIs.Count - 1; i >= 0; i--)
                if
                (subAIs[i].used == 0)
                    return subAIs[i];
            return null;
        }
        /// <summary>
        /// Chooses a sub-AI for a bike and the role it plays: an entry never run or assigned is
        /// always evaluated first; otherwise a random draw picks exploiting the best, exploring a
        /// new child, or evaluating the least used.
        /// </summary>
        internal SubAI GetSubAI(float explorer, float exploiter, out AIType aIType)
        {
            SubAI subAI = null;
            SubAI leastUsed = subAIs[subAIs.Count - 1];
            // Usage is iteration plus used; the strict comparison keeps the later index on ties,
            // so among equally used entries the one nearer the end wins.
            for (int i = subAIs.Count - 2; i >= 0; i--)
            {
                if (subAIs[i].iteration + subAIs[i].used < leastUsed.iteration + leastUsed.used)
                {
                    leastUsed = subAIs[i];
                }
            }
            if (leastUsed.iteration + leastUsed.used == 0)
            {
                aIType = AIType.Evaluator;
                subAI = leastUsed;
            }
            else
            {
                float d = TF.RandFloat();
                // With exploiter 0.2 and explorer 0.3, a draw of 0.1 exploits, 0.4 explores and
                // 0.7 evaluates.
                if (d <= exploiter)
                {
                    aIType = AIType.Exploiter;
                    subAI = subAIs[subAIs.Count - 1];
                }
                else
                    if (d <= explorer + exploiter)
                    {   // explorer
                        aIType = AIType.Explorer;
                        // Explore yields two children, handed out at index 1 then 0; a new pair is
                        // bred only after both are used, and the pair is shared across bikes and
                        // calls.
                        if (curExplorerSubAI == 0)
                        {
                            explorerSubAI = Explore();
                            curExplorerSubAI = 2;
                        }
                        curExplorerSubAI--;
                        subAI = explorerSubAI[curExplorerSubAI];
                    }
                    else
                    {   // evaluator
                        aIType = AIType.Evaluator;
                        subAI = leastUsed;
                    }
            }
            return subAI;
        }
        #endregion

        public DirtBike DirtBike
        {
            get { return dirtBike; }
        }
        public Ode.TerrainTrackAndPerimeterZ Terrain
        {
            get
            {
                if (currentScene is RaceScene) return ((RaceScene)currentScene).Terrain;
                return null;
            }
        }
        public List<Mesh> Meshes
        {
            get { return meshes; }
        }

        internal bool RenderOnlyOneBike
        {
            // True for the activities that train or optimise the AI.
            get { return userChoice.selectedActivity == Activity.GenerateAiFromTrainingSet || userChoice.selectedActivity == Activity.OptimizeAI; }
        }

        /// <summary>
        /// Setting the render type also picks debugRender: Plain and WireFrame draw no debug shapes
        /// and Physics draws collision shapes; any other value leaves debugRender as it was.
        /// </summary>
        public RenderType2 Render
        {
            get { return renderType; }
            set
            {
                renderType = value;
                switch (renderType)
                {
                    case RenderType2.Plain:
                    case RenderType2.WireFrame:
                        debugRender = Mesh.DebugRender.None;
                        break;
                    case RenderType2.Physics:
                        debugRender = Mesh.DebugRender.Shapes;
                        break;
                }
                if (dirtBike != null) dirtBike.SetRenderType2(renderType);
            }
        }
        /// <summary>
        /// The list is re-sorted on every add and remove so the draw order set by CompareMeshes
        /// always holds.
        /// </summary>
        internal void AddMesh(Mesh mesh)
        {
            meshes.Add(mesh);
            SortMeshes();
        }
        internal void RemoveMesh(Mesh mesh)
        {
            meshes.Remove(mesh);
            SortMeshes();
        }
        internal void SortMeshes()
        {
            meshes.Sort(CompareMeshes);
        }
        /// <summary>
        /// Orders higher Priority first (priorities 5 and 2 put the 5 first), then by Name with
        /// string.Compare so equal priorities keep a stable, repeatable order.
        /// </summary>
        static int CompareMeshes(Mesh a, Mesh b)
        {
            if (a.Priority < b.Priority) return 1;
            if (a.Priority > b.Priority) return -1;
            return string.Compare(a.Name, b.Name);
        }
        public void SetupMeshesLighting()
        {
            int l = meshes.Count;
            for (int i = 0; i < l; i++)
            {
                meshes[i].SetupLighting();
            }
        }

        /// <summary>
        /// Re-binds the static shadow map on every mesh and the bike; does nothing until the scene
        /// has created dirtBike.
        /// </summary>
        internal void SetupShadowMaps()
        {
            if (dirtBike != null)
            {
                for (int m = 0; m < meshes.Count; m++)
                {
                    meshes[m].SetupShadowMap0();
                }
                dirtBike.SetupShadowMap0();
            }
        }
        /// <summary>
        /// Clears the ShadowRendered flag on every mesh carrying the requested flag and counts
        /// them, so the next ShadowRenderMeshes pass redraws them all; other meshes keep their
        /// flags.
        /// </summary>
        internal void MarkMeshesToShadowRender(Mesh.Flags renderShadow)
        {
            numMeshesToShadowRender = 0;
            for (int m = 0; m < meshes.Count; m++)
            {
                if ((meshes[m].IsFlagSet(renderShadow)))
                {
                    meshes[m].UnsetFlags(Mesh.Flags.ShadowRendered);
                    numMeshesToShadowRender++;
                }
            }
        }
        /// <summary>
        /// Renders terrain depth into the chosen shadow map, copies it into a managed texture and
        /// restores viewport and blend state; the light box is one bike length square, so enum
        /// value k spans x from k*length to (k+1)*length and y from 0 to length.
        /// </summary>
        internal void ShadowRenderTerrain(ShadowMapEnum shadowMapIndex)
        {
            TF.D3DPERF_BeginEvent(0xff00ff00, "ShadowRenderTerrain");
            Viewport oldViewport = GraphicsDevice.Viewport;

            ShadowMap currentShadow = shadowMaps[(int)shadowMapIndex];
            currentShadow.SetMatrices(new Vector3(dirtBike.length * (int)shadowMapIndex, 0, dirtBike.boundingVolumeMin.Z),
                                    new Vector3(dirtBike.length * (int)shadowMapIndex + dirtBike.length, dirtBike.length, dirtBike.boundingVolumeMax.Z),
                DirectionalLightDirection);

            // Opaque blending keeps the written depth values from being mixed with the white clear
            // colour.
            GraphicsDevice.BlendState = TF.Opaque;
            GraphicsDevice.SetRenderTarget(currentShadow.renderTarget);
            // White with depth 1 marks texels that no caster covers.
            GraphicsDevice.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.White, 1, 0);

            dirtBike.SetupViewProjection(currentShadow.matView, currentShadow.matProj);
            dirtBike.DrawTerrain(true);


            GraphicsDevice.SetRenderTarget(null);
            // Setting a render target resets the viewport to the target's size, so the saved
            // viewport must be put back for the main view.
            GraphicsDevice.Viewport = oldViewport;
            // The render target's contents are copied into a separate texture, and that texture is
            // what the shaders sample.
            currentShadow.texture = TF.CreateManagedTexture(GraphicsDevice, currentShadow.renderTarget, false);


            GraphicsDevice.BlendState = TF.AlphaBlend;

            TF.D3DPERF_EndEvent();
        }
        /// <summary>
        /// Draws every mesh with the requested shadow flag that is not yet rendered into the given
        /// shadow map, marks each as rendered and subtracts them from numMeshesToShadowRender; it
        /// always returns true.
        /// </summary>
        internal bool ShadowRenderMeshes(Mesh.Flags renderShadow, ShadowMapEnum shadowMapIndex)
        {
            Viewport oldViewport = GraphicsDevice.Viewport;
            if (renderShadow == Mesh.Flags.RenderDynamicShadow)
            {
                TF.D3DPERF_BeginEvent(0xff00ff00, "ShadowRender Dynamic Meshes");
            }
            else
            {
                TF.D3DPERF_BeginEvent(0xff00ff00, "ShadowRender Static Meshes");
            }
            bool result = false;
            ShadowMap currentShadow = shadowMaps[(int)shadowMapIndex];

            shadowMeshes.Clear();
            if (renderShadow == Mesh.Flags.RenderDynamicShadow)
            {
                for (int m = 0; m < meshes.Count; m++)
                {
                    if ((meshes[m].IsFlagSet(Mesh.Flags.RenderDynamicShadow)) &&
                        (!meshes[m].IsFlagSet(Mesh.Flags.ShadowRendered)))
                    {
                        shadowMeshes.Add(meshes[m]);
                        meshes[m].SetFlags(Mesh.Flags.ShadowRendered);
                    }
                }

                // Dynamic shadows fit their light box around the camera view, so nearby moving
                // objects get detail wherever the camera is.
                currentShadow.SetMatrices(this, DirectionalLightDirection, Camera);
            }
            else
            {
                for (int m = 0; m < meshes.Count; m++)
                {
                    if ((meshes[m].IsFlagSet(Mesh.Flags.RenderStaticShadow)) &&
                        (!meshes[m].IsFlagSet(Mesh.Flags.ShadowRendered)))
                    {
                        shadowMeshes.Add(meshes[m]);
                        meshes[m].SetFlags(Mesh.Flags.ShadowRendered);
                    }
                }

                // Static shadows use a fixed box over the main track tile from (0,0) to
                // (length,length).
                currentShadow.SetMatrices(new Vector3(0, 0, dirtBike.boundingVolumeMin.Z), new Vector3(dirtBike.length, dirtBike.length, dirtBike.boundingVolumeMax.Z), DirectionalLightDirection);
            }


            TF.D3DPERF_SetMarker(0xff00ff00, "currentShadow.renderTarget");
            GraphicsDevice.BlendState = TF.Opaque;
            GraphicsDevice.SetRenderTarget(currentShadow.renderTarget);
            GraphicsDevice.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.White, 1, 0);
            if (renderShadow == Mesh.Flags.RenderStaticShadow)
            {
                // Terrain here is drawn with the MainTrack map's view and projection, not
                // currentShadow's.
                dirtBike.SetupViewProjection(shadowMaps[(int)ShadowMapEnum.MainTrack].matView, shadowMaps[(int)ShadowMapEnum.MainTrack].matProj);
                dirtBike.DrawTerrain(true);
            }
            for (int m = 0; m < shadowMeshes.Count; m++)
            {
                TF.D3DPERF_BeginEvent(0xff00ff00, "Draw ShadowMesh");
                shadowMeshes[m].SetupViewProjection(currentShadow.matView, currentShadow.matProj);
                shadowMeshes[m].Draw(Mesh.DebugRender.None, Mesh.MeshTechnique.Depth);
                TF.D3DPERF_EndEvent();
            }
            TF.D3DPERF_SetMarker(0xffffffff, "GraphicsDevice.SetRenderTarget(0, null);");
            GraphicsDevice.SetRenderTarget(null);
            GraphicsDevice.Viewport = oldViewport;

            TF.D3DPERF_SetMarker(0xffffffff, "currentShadow.texture = currentShadow.renderTarget.GetTexture();");
            currentShadow.texture = TF.CreateManagedTexture(GraphicsDevice, currentShadow.renderTarget, false);

            TF.D3DPERF_SetMarker(0xffffffff, "GraphicsDevice.SetRenderTarget(0, oldRenderTarget as RenderTarget2D);");

            GraphicsDevice.BlendState = TF.AlphaBlend;
            TF.D3DPERF_SetMarker(0xffffffff, "GraphicsDevice.DepthStencilBuffer = oldDepthStencilBuffer;");

            numMeshesToShadowRender -= shadowMeshes.Count;
            result = true;

            TF.D3DPERF_EndEvent();
            return result;
        }
        /// <summary>
        /// Binds the static shadow map as slot 0 and, once it has a texture, the dynamic map as
        /// slot 1, then sends the terrain or mesh bias, smoothing and filter width; UNKNOWN selects
        /// the current tile's map, and that map's texture must already exist because its width is
        /// read.
        /// </summary>
        internal void SetupShadowMap0(Effect effect, ShadowMapEnum shadowMap0Index, bool terrain)
        {
            if (shadowMap0Index == ShadowMapEnum.UNKNOWN) shadowMap0Index = this.shadowMap0Index;
            ShadowMap currentShadow = shadowMaps[(int)shadowMap0Index];
            LightViewProjMatrix[0] = Matrix.Multiply(currentShadow.matView, currentShadow.matProj);
            ShadowMapSize[0] = currentShadow.texture.Width;
            effect.Parameters["ShadowMap0"].SetValue(currentShadow.texture);
            if (shadowMaps[(int)ShadowMapEnum.DynamicObjects].texture != null)
            {
                currentShadow = shadowMaps[(int)ShadowMapEnum.DynamicObjects];
                LightViewProjMatrix[1] = Matrix.Multiply(currentShadow.matView, currentShadow.matProj);
                ShadowMapSize[1] = currentShadow.texture.Width;
                effect.Parameters["ShadowMap1"].SetValue(currentShadow.texture);
            }
            effect.Parameters["LightViewProjMatrix"].SetValue(LightViewProjMatrix);
            effect.Parameters["ShadowMapSize"].SetValue(ShadowMapSize);
            effect.Parameters["ShadowBias"].SetValue(terrain ? (float)Terrain_ShadowBias / 1000f : (float)Mesh_ShadowBias / 1000f);
            effect.Parameters["ShadowSmooth"].SetValue((float)(terrain ? Terrain_ShadowSmooth : Mesh_ShadowSmooth));
            effect.Parameters["FilterWidth"].SetValue(terrain ? (float)Terrain_FilterWidth / 1000f : (float)Mesh_FilterWidth / 1000f);
        }
        /// <summary>
        /// Lighter per-frame refresh: updates the matrices and sends ShadowMap1 and
        /// LightViewProjMatrix only; ShadowMapSize[0] changes in the field but reaches the shader
        /// only on the next SetupShadowMap0 call.
        /// </summary>
        internal void SetupShadowMap1(Effect effect, ShadowMapEnum shadowMap0Index, bool terrain)
        {
            if (shadowMap0Index == ShadowMapEnum.UNKNOWN) shadowMap0Index = this.shadowMap0Index;
            ShadowMap currentShadow = shadowMaps[(int)shadowMap0Index];
            if (currentShadow.texture != null)
            {
                LightViewProjMatrix[0] = Matrix.Multiply(currentShadow.matView, currentShadow.matProj);
                ShadowMapSize[0] = currentShadow.texture.Width;
            }
            currentShadow = shadowMaps[(int)ShadowMapEnum.DynamicObjects];
            if (currentShadow.texture != null)
            {
                LightViewProjMatrix[1] = Matrix.Multiply(currentShadow.matView, currentShadow.matProj);
                effect.Parameters["ShadowMap1"].SetValue(currentShadow.texture);
            }
            effect.Parameters["LightViewProjMatrix"].SetValue(LightViewProjMatrix);
        }
        /// <summary>
        /// Restores the depth and blend states the scene passes expect; called between draw stages
        /// because meshes, terrain and sky can change them.
        /// </summary>
        internal void SetupRenderStates()
        {
            GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            GraphicsDevice.BlendState = TF.AlphaBlend;
        }
        /// <summary>
        /// Finds the camera's tile by flooring its X and Y to multiples of the bike length; with
        /// length 100, camera (250,-30) gives tile (200,-100), which uses the Perimeter map since
        /// only tile (0,0) uses MainTrack.
        /// </summary>
        protected void Draw2A()
        {
            if (dirtBike != null)
            {
                Matrix viewInverse = Camera.Transform;
                Vector2 position = new Vector2(viewInverse.Translation.X, Camera.Transform.Translation.Y);
                position.X = (float)Math.Floor(position.X / dirtBike.length) * dirtBike.length;
                position.Y = (float)Math.Floor(position.Y / dirtBike.length) * dirtBike.length;
                ShadowMapEnum newShadowMapIndex = (position.X == 0 && position.Y == 0) ? ShadowMapEnum.MainTrack : ShadowMapEnum.Perimeter;
                // Refitting and re-binding happen only when the tile or map changes, not every
                // frame.
                if ((newShadowMapIndex != shadowMap0Index) || (position != shadowMap0Position))
                {
                    shadowMap0Index = newShadowMapIndex;
                    shadowMap0Position = position;
                    ShadowMap currentShadow = shadowMaps[(int)newShadowMapIndex];
                    currentShadow.SetMatrices(new Vector3(position.X, position.Y, dirtBike.boundingVolumeMin.Z),
                                            new Vector3(position.X + dirtBike.length, position.Y + dirtBike.length, dirtBike.boundingVolumeMax.Z),
                                            DirectionalLightDirection);
                    for (int m = 0; m < meshes.Count; m++) meshes[m].SetupShadowMap0();

                    dirtBike.SetupShadowMap0();
                }
            }

            // Dynamic shadows are redrawn every frame because moving meshes change position.
            MarkMeshesToShadowRender(Mesh.Flags.RenderDynamicShadow);
            ShadowRenderMeshes(Mesh.Flags.RenderDynamicShadow, ShadowMapEnum.DynamicObjects);
        }
        /// <summary>
        /// Main scene pass in a fixed order: meshes, terrain, bike handles or skid marks, sky box,
        /// a selection overlay over the meshes, then particles; it ends and reopens the sprite
        /// batch, so Draw must have begun it first.
        /// </summary>
        protected void Draw2B()
        {
            int mc = meshes.Count;
            int m;
            for (m = 0; m < mc; m++)
            {
                meshes[m].SetupViewProjection(View, Projection);
                meshes[m].SetupShadowMap1();
                meshes[m].Draw(debugRender, Mesh.MeshTechnique.Basic);
            }

            SetupRenderStates();
            if (dirtBike != null)
            {
                dirtBike.SetupViewProjection(View, Projection);
                // WireFrame and Physics render the terrain in wireframe; the default rasterizer
                // state is restored after the bike drawing.
                if (renderType == RenderType2.WireFrame || renderType == RenderType2.Physics)
                    GraphicsDevice.RasterizerState = TF.GetRasterizerState(CullMode.CullCounterClockwiseFace, false, true);

                dirtBike.DrawTerrain(false);

                if (renderType == RenderType2.WireFrame || renderType == RenderType2.Physics)
                {
                    GraphicsDevice.RasterizerState = TF.GetRasterizerState(CullMode.None, false, false);
                    dirtBike.DrawHandles();
                    dirtBike.SetRenderType(DirtBike.RenderType.Scene, true, false);
                    dirtBike.Build();
                }
                else
                {
                    dirtBike.DrawSkidMarks(skidMarks);
                }
                GraphicsDevice.RasterizerState = TF.GetRasterizerState();
            }

            SetupRenderStates();
            if (skyBox != null) skyBox.Draw();

            SetupRenderStates();
            for (m = 0; m < mc; m++)
            {
                meshes[m].Draw(Mesh.DebugRender.Selection, Mesh.MeshTechnique.Basic);
            }

            // Culling is off so particle quads show whichever way they face the camera.
            GraphicsDevice.RasterizerState = TF.GetRasterizerState(CullMode.None, false, false);
            RenderParticleEngine();
            GraphicsDevice.RasterizerState = TF.GetRasterizerState();

            spriteBatch.End();
            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);
        }

        /// <summary>
        /// Skid marks have a separate draw path that runs only while playing with plain rendering.
        /// </summary>
        public void ParallelDraw(GameTime gameTime)
        {
            if (Mode == Mode.Playing && Render == RenderType2.Plain)
            {
                for (int i = 0; i < skidMarks.Count; i++)
                    skidMarks[i].ParallelDraw();
            }
        }

        /// <summary>
        /// Draws one frame; while processes are queued the first one gets the whole frame and is
        /// removed once Done, and with no scene the screen is only cleared.
        /// </summary>
        public void Draw()
        {
            if (processes.Count > 0)
            {
                processes[0].Update(this);
                if (processes[0].Done) processes.RemoveAt(0);
                return;
            }

            if (currentScene == null)
            {
                GraphicsDevice.Clear(Color.Black);
                return;
            }

            GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            View = Camera.View;

            #region Scene2 Draw
            // Shadow passes switch render targets, so they run before the back buffer is cleared
            // and drawn to.
            Draw2A();
            GraphicsDevice.Clear(Color.Black);
            currentScene.DrawA();

            GraphicsDevice.RasterizerState = TF.GetRasterizerState();
            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);


            Draw2B();
            currentScene.DrawB();

            // Debug overlay with profiler and tunable output; empty unless UpdateString filled it.
            DrawText(stringBuilder, new Vector2(320, 134 - 66 - 2), Color.White, FontEnum.Small);
            FlushText();

            spriteBatch.End();
            immediate.Draw(Camera.WorldToScreenMatrix);

            GraphicsDevice.DepthStencilState = DepthStencilState.None;
            #endregion // Scene2 Draw
        }
        /// <summary>
        /// Rebuilds the overlay text only when the profiler or tunable manager is active; otherwise
        /// it leaves it empty.
        /// </summary>
        public void UpdateString()
        {
            stringBuilder.Length = 0;
            if (Profiler.Enabled ||
                TunableManager.Focus)
                stringBuilder.AppendFormat("{0} {1} {2} {3}\n",
(currentScene != null) ? currentScene.GetType().Namespace + "." + currentScene.GetType().Name : "No Scene",
 "Release",
Profiler.ToString(), TunableManager.ToString());
        }

        public bool IsActive
        {
            get { return isActive; }
            set { isActive = value; }
        }

        /// <summary>
        /// Skips all updating while processes are queued; the scene updates unless the system guide
        /// is shown, though the track editor keeps it running, and only thread 0 advances
        /// particles.
        /// </summary>
        public void Update(GameTime gameTime, int threadId, bool _isActive)
        {
            if (processes.Count > 0)
                return;
            float deltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;
            if ((runningInTrackEditor || !TF.GuideIsVisible))
            {
                if (currentScene != null) currentScene.Update(deltaTime, threadId);
                IsActive = true;
            }
            else
            {
                IsActive = false;
            }
            if (threadId == 0) UpdateParticleEngine(deltaTime);
        }
        /// <summary>
        /// Per-frame state refresh before drawing: viewport size, scene projection, camera, the
        /// sprite effect's viewport size, and only the meshes flagged Dynamic.
        /// </summary>
        public void UpdateStates()
        {
            ViewportSize = new Vector2(GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height);
            if (currentScene != null) Projection = currentScene.Projection;

            if (Camera != null)
                Camera.UpdateState();

            customSpriteEffect.Parameters["ViewportSize"].SetValue(ViewportSize);

            int mc = meshes.Count;
            for (int m = 0; m < mc; m++)
            {
                if (meshes[m].IsFlagSet(Mesh.Flags.Dynamic))
                    meshes[m].UpdateState();
            }
        }
        /// <summary>
        /// Writes go both to the field and basicEffect, so basicEffect must exist before it is set.
        /// </summary>
        internal Matrix Projection
        {
            get { return projection; }
            set
            {
                projection = value;
                basicEffect.Projection = value;
            }
        }
        /// <summary>
        /// Kept only in basicEffect; Draw sets it from the camera each frame.
        /// </summary>
        public Microsoft.Xna.Framework.Matrix View
        {
            get { return basicEffect.View; }
            set { basicEffect.View = value; }
        }

        /// <summary>
        /// Loads fonts and sounds into arrays indexed by their enums, creates one 4096 shadow map
        /// for the main track and 1024 maps for perimeter and dynamic objects, bake targets for the
        /// static maps only, then loads any current scene with at least one thread.
        /// </summary>
        public void LoadContent()
        {
            float suspension, damping;
            // The computed suspension and damping values are only written to the log.
            TF.ComputeSuspensionDamping(out suspension, out damping, 0.2f, 5.0E-06f);
            TF.Msg("suspension {0} damping {1}.", suspension, damping);

            immediate = new Immediate(this, GraphicsDevice);
            bitmapFontWriter = new BitmapFontWriter(this, GraphicsDevice);

            spriteBatch = new SpriteBatch(GraphicsDevice);
            customSpriteBatch = new SpriteBatch(GraphicsDevice);

            bitmapFonts = new BitmapFont[(int)FontEnum.NUM];
            bitmapFonts[(int)FontEnum.Small] = SafeLoad<BitmapFont>("Fonts/Consolas9");
            bitmapFonts[(int)FontEnum.Digital_Small] = SafeLoad<BitmapFont>("Fonts/digital7_22");
            bitmapFonts[(int)FontEnum.Digital_Big] = SafeLoad<BitmapFont>("Fonts/digital7_33");
            bitmapFonts[(int)FontEnum.GunPlay_Small] = SafeLoad<BitmapFont>("Fonts/GunPlay22");
            bitmapFonts[(int)FontEnum.GunPlay_Big] = SafeLoad<BitmapFont>("Fonts/GunPlay32");
            bitmapFonts[(int)FontEnum.GunPlay_Huge] = SafeLoad<BitmapFont>("Fonts/GunPlay72");
            bitmapFonts[(int)FontEnum.Eurostile_Small] = SafeLoad<BitmapFont>("Fonts/Eurostile14");
            bitmapFonts[(int)FontEnum.Eurostile_Medium] = SafeLoad<BitmapFont>("Fonts/Eurostile22");
            bitmapFonts[(int)FontEnum.Eurostile_Big] = SafeLoad<BitmapFont>("Fonts/Eurostile33");
            soundInstancers = new SoundInstancer[(int)SoundEnum.NUM];
            soundInstancers[(int)SoundEnum.MultiChoice_ChangeValue_Small] =
                new SoundInstancer(SafeLoad<SoundEffect>("Sound/Interface/MultiChoice_ChangeValue_Small"));
            soundInstancers[(int)SoundEnum.MultiChoice_ChangeValue_Small2] =
                new SoundInstancer(SafeLoad<SoundEffect>("Sound/Interface/MultiChoice_ChangeValue_Small2"));
            soundInstancers[(int)SoundEnum.MultiChoice_ChangeValue_Big] =
                new SoundInstancer(SafeLoad<SoundEffect>("Sound/Interface/MultiChoice_ChangeValue_Big"));
            soundInstancers[(int)SoundEnum.Menu_ChangeFocus] =
                new SoundInstancer(SafeLoad<SoundEffect>("Sound/Interface/Menu_ChangeFocus"));
            soundInstancers[(int)SoundEnum.Voice_CheckPoint] =
                new SoundInstancer(SafeLoad<SoundEffect>("Sound/Voice/CheckPoint ! A"));

            shadowMaps = new ShadowMap[(int)ShadowMapEnum.NUM];
            int trackShadowMapSize = 4096;
            int bikeShadowMapSize = 1024;
            shadowMaps[(int)ShadowMapEnum.MainTrack] = new ShadowMap(GraphicsDevice, trackShadowMapSize);
            shadowMaps[(int)ShadowMapEnum.Perimeter] = new ShadowMap(GraphicsDevice, bikeShadowMapSize);
            shadowMaps[(int)ShadowMapEnum.DynamicObjects] = new ShadowMap(GraphicsDevice, bikeShadowMapSize);
            bakeShadowRenderTargets = new RenderTarget2D[(int)ShadowMapEnum.NUMSTATIC];
            bakeShadowRenderTargets[(int)ShadowMapEnum.MainTrack] = new RenderTarget2D(
                graphicsDevice,
                trackShadowMapSize, trackShadowMapSize, false, SurfaceFormat.Color, DepthFormat.None);
            bakeShadowRenderTargets[(int)ShadowMapEnum.Perimeter] = new RenderTarget2D(
                graphicsDevice,
                bikeShadowMapSize, bikeShadowMapSize, false, SurfaceFormat.Color, DepthFormat.None);
            // Passes the update-thread count, or 1 when none are running, so the scene always gets
            // at least one thread.
            if (currentScene != null)
                currentScene.Load((GalteZoGame.UpdateThread.Count > 0) ? GalteZoGame.UpdateThread.Count : 1);
        }

        /// <summary>
        /// Unloads the scene and clears sounds, then drops the font, sound and shadow references;
        /// LoadContent must run again before drawing.
        /// </summary>
        public void UnloadContent()
        {
            if (currentScene != null)
            {
                currentScene.Unload();
                soundEngine.Clear();
            }
            bitmapFonts = null;
            soundInstancers = null;
            shadowMaps = null;
            bakeShadowRenderTargets = null;
        }
        /// <summary>
        /// Resets all per-scene state before a new scene loads; meshes and skid marks get new
        /// lists, so a list obtained earlier through Meshes keeps the old contents.
        /// </summary>
        protected void ReInit()
        {
            litEffects.Clear();
            dirtBike = null;
            arrow = null;
            skyBox = null;
            meshes = new List<Mesh>();
            skidMarks = new List<SkidMark>();

            shadowMap0Index = ShadowMapEnum.MainTrack;
            evoloaded = false;
            subAIs.Clear();
            particleGenerators.Clear();
        }
        /// <summary>
        /// Only raises a flag; the exit itself happens in the next Join.
        /// </summary>
        public void Exit()
        {
            actionExit = true;
        }
        /// <summary>
        /// Switches scenes in a required order: unload the old scene, reset state, attach the new
        /// one, set default lights and initialise it, show its intro screen, load it, bind shadow
        /// maps, then clear nextScene so Join does not repeat the switch.
        /// </summary>
        internal void LoadNextScene()
        {
            if (currentScene != null)
            {
                currentScene.Unload();
                soundEngine.Clear();
            }
            ReInit();
            currentScene = nextScene;
            currentScene.tf = this;
            InitializeScene0();
            if (currentScene.DrawIntroScreen(-1, null)) actions.EndDraw();
            currentScene.Load(GalteZoGame.UpdateThread.Count > 0 ? GalteZoGame.UpdateThread.Count : 1);
            InitializeScene1();
            nextScene = null;
            GC.Collect();
        }
        /// <summary>
        /// Runs after each update: refreshes the debug text when needed, joins the bike and scene,
        /// carries out deferred actions, and switches scenes last so everything above finishes on
        /// the old scene first.
        /// </summary>
        public void Join(GameTime gameTime)
        {
            bool tunableManagerFocus = TunableManager.Focus;
            // Redraws the debug text when the profiler reports new figures, while the tunable
            // manager has focus, and once more on the frame focus changes.
            if (Profiler.Update((float)gameTime.ElapsedGameTime.TotalSeconds) ||
                tunableManagerFocus ||
                tunableManagerFocus != oldTunableManagerFocus)
                UpdateString();
            oldTunableManagerFocus = tunableManagerFocus;

            if (dirtBike != null) dirtBike.Join(gameTime);
            if (currentScene != null) currentScene.Join();

            if (actionStart)
            {
                actions.Start();
                actionStart = false;
            }
            if (actionBack)
            {
                actions.Back();
                actionBack = false;
            }
            if (actionExit)
            {
                actions.Exit();
                actionExit = false;
            }

            if (nextScene != null) LoadNextScene();
        }
        public void AddProcess(Process process)
        {
            processes.Add(process);
        }
        /// <summary>
        /// Convenience overload that always presents the intro frame after drawing it.
        /// </summary>
        public void Progress(float progress, string str)
        {
            Progress(progress, new StringBuilder(str), true);
        }
        /// <summary>
        /// With an external callback only the number is reported; otherwise the scene draws its
        /// intro screen and, if endDraw is set, the frame is presented and render states restored.
        /// </summary>
        public void Progress(float progress, StringBuilder stringBuilder, bool endDraw)
        {
            if (externalProgress != null)
            {
                externalProgress(progress);
                return;
            }
            if (currentScene != null)
            {
                currentScene.DrawIntroScreen(progress, stringBuilder);

                if (endDraw)
                {
                    actions.EndDraw();
                    SetupRenderStates();
                }
            }
        }
        internal bool HasFocus { get { return externalHasFocus == null || externalHasFocus(this); } }






        /// <summary>
        /// Editing switches to a manual camera, pauses and mutes all sound; Playing follows the
        /// bike, unpauses and restores volume; a scene must be loaded, since Camera is used.
        /// </summary>
        public Mode Mode
        {
            get { return mode; }
            set
            {
                mode = value;
                switch (mode)
                {
                    case Mode.Editing:
                        Camera.Mode = CameraMode.Manual;
                        paused = true;
                        SoundEffect.MasterVolume = 0.0f;
                        break;
                    case Mode.Playing:
                        Camera.Mode = CameraMode.FollowBike;
                        paused = false;
                        SoundEffect.MasterVolume = 1.0f;
                        break;
                }
            }
        }
        /// <summary>
        /// Updates every device each call, then reads states only when focused so unfocused input
        /// is ignored; the tunable manager, editor actions and scene may consume input first,
        /// returning true, before the global keys are checked.
        /// </summary>
        public bool UpdateControls(float deltaTime)
        {
            GamePad2.Update();
            Keyboard2.UpdateFromUpdateThread();
            TouchPanel2.Update(deltaTime);
            Mouse2.Update();

            GamePadState2 gamePadState2 = GamePadState2.Empty;
            KeyboardState2 keyboardState2 = KeyboardState2.Empty;
            MouseState2 mouseState2 = MouseState2.Empty;
            if (HasFocus)
            {
                gamePadState2 = GamePad2.GetState();
                keyboardState2 = Keyboard2.GetState();
                mouseState2 = Mouse2.GetState();
            }

            if (TunableManager.Update(this)) return true;
            // Editor controls receive whether the mouse lies inside the viewport and the actions
            // report themselves active.
            if (externalUpdateControlsEnabled && Mode == Mode.Editing)
                actions.UpdateControls(mouseState2.X >= 0 && mouseState2.Y >= 0 && mouseState2.X < viewportSize.X && mouseState2.Y < viewportSize.Y &&
                    actions.IsActive()
, deltaTime);
            if (currentScene != null)
            {
                if (currentScene.UpdateControls(deltaTime)) return true;
            }
            if (keyboardState2.IsKeyJustPressed(Keys.Enter)
                || gamePadState2.IsButtonJustPressed(Buttons2.Start)) actionStart = true;
            if (keyboardState2.IsKeyJustPressed(Keys.Escape)
                || gamePadState2.IsButtonJustPressed(Buttons2.Back)) actionBack = true;
            if ((keyboardState2.IsKeyJustPressed(Keys.F) ||
                (TF.ProfileOnShoulders && gamePadState2.IsButtonJustPressed(Buttons2.LeftShoulder))))
                Profiler.Enabled = !Profiler.Enabled;
            if (keyboardState2.IsKeyJustPressed(Keys.R))
            {
                // Cycles the debug render mode and wraps back to None after the last one before
                // Num.
                debugRender = (Mesh.DebugRender)((int)debugRender + 1);
                if (debugRender == Mesh.DebugRender.Num)
                    debugRender = Mesh.DebugRender.None;
            }
            return false;
        }
        /// <summary>
        /// Cheap lighting path: ambient plus light 0 only, on basicEffect.
        /// </summary>
        internal void SetupCheapLighting()
        {
            SetupRenderStates();
            basicEffect.AmbientLightColor = AmbientLightColor;
            basicEffect.DirectionalLight0.Enabled = true;
        }
        /// <summary>
        /// Cheap shadows draw unlit with depth testing off, so shadow shapes draw over whatever is
        /// already there.
        /// </summary>
        internal void SetupCheapShadowing()
        {
            SetupRenderStates();
            basicEffect.AmbientLightColor = Vector3.Zero;
            basicEffect.DirectionalLight0.Enabled = false;
            GraphicsDevice.DepthStencilState = DepthStencilState.None;
        }
        public void ResetCamera(object sender, EventArgs e)
        {
            Mouse2.Update();
            if (Camera != null)
                Camera.ResetMouse();
        }
        internal GraphicsDevice GraphicsDevice { get { return graphicsDevice; } }
        public ContentManager Content { get { return content; } set { content = value; } }
        /// <summary>
        /// Measures text in the chosen bitmap font; LoadContent must have filled the font array
        /// first.
        /// </summary>
        internal Vector2 TextSize(StringBuilder text, FontEnum font)
        {
            return bitmapFontWriter.TextSize(text, bitmapFonts[(int)font]);
        }
        /// <summary>
        /// Defaults to a black shadow colour, shadow 1 and outline 0.
        /// </summary>
        public void DrawText(StringBuilder stringBuilder, Vector2 position, Color color, FontEnum font)
        {
            DrawText(stringBuilder, position, color, font, Color.Black, 1, 0);
        }
        public void DrawText(StringBuilder stringBuilder, Vector2 position, Color color, FontEnum font, Color outlineColor, int shadow, int outline)
        {
            // Text is placed at depth 0.1 and queued in the writer until FlushText is called.
            bitmapFontWriter.DrawText(stringBuilder, bitmapFonts[(int)font], new Vector3(position, 0.1f), color, outlineColor, shadow, outline);
        }

        public void FlushText()
        {
            bitmapFontWriter.Flush();
        }
        internal SoundInstancer GetSoundInstancer(SoundEnum id)
        {
            return soundInstancers[(int)id];
        }
        internal RenderTarget2D GetBakeShadowRenderTargets(ShadowMapEnum id)
        {
            return bakeShadowRenderTargets[(int)id];
        }
        public Vector2 ViewportSize { get { return viewportSize; } set { viewportSize = value; } }



        /// <summary>
        /// Returns null for a null or empty name, and also when loading fails after logging the
        /// asset name and type, so callers receive null instead of an exception.
        /// </summary>
        public T SafeLoad<T>(string name) where T : class
        {
            T safe = null;
            if (name != null && name != "")
                try
                {
                    safe = content.Load<T>(name);
                }
                catch (Exception)
                {
                    TF.Msg("xnb file not found.\n\n{0}\n\n{1}", name, typeof(T).ToString());
                }
            return safe;
        }
        /// <summary>
        /// Point sampling on pixel samplers 0..2 (clamped) and vertex samplers 0..2 (wrapped), for
        /// pixel-exact sampling.
        /// </summary>
        public void TextureFilterPoint()
        {
            GraphicsDevice.SamplerStates[0] = SamplerState.PointClamp;
            GraphicsDevice.SamplerStates[1] = SamplerState.PointClamp;
            GraphicsDevice.SamplerStates[2] = SamplerState.PointClamp;
            GraphicsDevice.VertexSamplerStates[0] = SamplerState.PointWrap;
            GraphicsDevice.VertexSamplerStates[1] = SamplerState.PointWrap;
            GraphicsDevice.VertexSamplerStates[2] = SamplerState.PointWrap;
        }
        /// <summary>
        /// Enabling the track editor starts a one-second timer once; later sets keep the existing
        /// timer.
        /// </summary>
        public bool RunningInTrackEditor
        {
            get { return runningInTrackEditor; }
            set
            {
                runningInTrackEditor = value;
                if (runningInTrackEditor && timer == null)
                {
                    timer = new System.Threading.Timer(timerCallBack, this, 1000, 1000);
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread every second; dirtBike is copied to a local so the null
        /// check and the write use the same object even if the field changes meanwhile.
        /// </summary>
        private void timerCallBack(object o)
        {
            DirtBike current = dirtBike;
            if (current != null) current.applyChanges = true;
        }
        System.Threading.Timer timer;

        /// <summary>
        /// Both pointer helpers need the current scene to be a RaceScene.
        /// </summary>
        public object Click()
        {
            RaceScene raceScene = currentScene as RaceScene;
            return raceScene.Click();
        }
        public bool GetPointerPos(ref Vector3 pos)
        {
            RaceScene raceScene = currentScene as RaceScene;
            return raceScene.GetPointerPos(ref pos);
        }

        /// <summary>
        /// Uses the signed-in gamer tag for the default pad when present, else a generic label such
        /// as "Player 2".
        /// </summary>
        internal string PlayerName
        {
            get
            {
                if (Gamer.SignedInGamers[GamePad2.DefaultPlayerIndex] != null)
                    return Gamer.SignedInGamers[GamePad2.DefaultPlayerIndex].Gamertag.ToString();
                switch (GamePad2.DefaultPlayerIndex)
                {
                    case PlayerIndex.One: return "Player 1";
                    case PlayerIndex.Two: return "Player 2";
                    case PlayerIndex.Three: return "Player 3";
                    case PlayerIndex.Four: return "Player 4";
                }
                return "";
            }
        }

        /// <summary>
        /// Write-only: sets the sound volume on every bike at once.
        /// </summary>
        internal float BikesSoundVolume
        {
            set
            {
                foreach (Bike bike in bikes)
                {
                    bike.SoundVolume = value;
                }
            }
        }

        /// <summary>
        /// Gives every bike the default exploiter and explorer shares, then moves exploiter share
        /// onto bike 0 and explorer share onto bike 1 until each reaches 1; with three bikes at
        /// exploiter 0.4, bike 1 gives all 0.4 (bike 0 reaches 0.8) and bike 2 gives only 0.2,
        /// leaving it 0.2 and bike 0 at 1.
        /// </summary>
        internal void SpecializeAI()
        {
            int i;
            for (i = 0; i < bikes.Count; i++)
            {
                bikes[i].exploiter = EvoParams.exploiter;
                bikes[i].explorer = EvoParams.explorer;
            }
            for (i = 0; i < bikes.Count; i++)
            {
                if (i != 0 && bikes[0].exploiter != 1)
                {
                    float exploiter = bikes[i].exploiter;
                    if (exploiter >= 1 - bikes[0].exploiter)
                    {
                        exploiter = 1 - bikes[0].exploiter;
                        bikes[0].exploiter = 1;
                    }
                    else
                        bikes[0].exploiter += exploiter;
                    bikes[i].exploiter -= exploiter;
                }
                if (i != 1 && bikes.Count > 1 && bikes[1].explorer != 1)
                {
                    float explorer = bikes[i].explorer;
                    if (explorer >= 1 - bikes[1].explorer)
                    {
                        explorer = 1 - bikes[1].explorer;
                        bikes[1].explorer = 1;
                    }
                    else
                        bikes[1].explorer += explorer;
                    bikes[i].explorer -= explorer;
                }
            }
        }

        /// <summary>
        /// Binary format: the "EVO " header, version 1, iteration, sub-AI count, normaliser count
        /// and values, then per sub-AI its weight count and weights, fitness, id, iteration, lap
        /// time and laps; storing writes EvoParams.numSubAIs entries, so the stored count must
        /// equal subAIs.Count.
        /// </summary>
        internal bool Serialize(string fileName, bool isStoring)
        {
            Stream stream = null;
            if (isStoring)
            {
                stream = new FileStream(fileName, FileMode.Create, FileAccess.Write);
                BinaryWriter binaryWriter = new BinaryWriter(stream);
                binaryWriter.Write(FILETYPE);
                binaryWriter.Write(1);
                binaryWriter.Write(iteration);
                binaryWriter.Write(subAIs.Count);
                binaryWriter.Write(normalizers.Length);
                int i, j;
                for (i = 0; i < normalizers.Length; i++)
                {
                    binaryWriter.Write(normalizers[i]);
                }
                for (i = 0; i < EvoParams.numSubAIs; i++)
                {
                    float[] weights = subAIs[i].weights;
                    binaryWriter.Write(weights.Length);
                    for (j = 0; j < weights.Length; j++)
                    {
                        binaryWriter.Write(weights[j]);
                    }
                    binaryWriter.Write(subAIs[i].fitness);
                    binaryWriter.Write(subAIs[i].id);
                    binaryWriter.Write(subAIs[i].iteration);
                    binaryWriter.Write(subAIs[i].lapTime);
                    binaryWriter.Write(subAIs[i].numLaps);
                }
                binaryWriter.Close();
            }
            else
            {
                // Loading runs once per scene; a missing file shows a message and returns false,
                // leaving the population untouched.
                if (evoloaded == false)
                {
                    stream = File.Exists(fileName) ? new FileStream(fileName, FileMode.Open, FileAccess.Read) : null;
                    if (stream == null)
                    {
                        TF.MessageBox(string.Format("Evo File not found.\n\n{0}", fileName));
                        return false;
                    }
                    using BinaryReader binaryReader = new BinaryReader(stream);
                    char[] cc = binaryReader.ReadChars(4);
                    int version = binaryReader.ReadInt32();
                    iteration = binaryReader.ReadInt32();
                    // The file's count overrides EvoParams.numSubAIs, so the population size
                    // always follows the loaded file.
                    EvoParams.numSubAIs = binaryReader.ReadInt32();
                    int l = binaryReader.ReadInt32();
                    normalizers = new float[l];
                    int i, j;
                    for (i = 0; i < l; i++)
                    {
                        normalizers[i] = binaryReader.ReadSingle();
                    }
                    for (i = 0; i < EvoParams.numSubAIs; i++)
                    {
                        l = binaryReader.ReadInt32();
                        // Entries are appended, so subAIs must be empty beforehand, as ReInit
                        // leaves it, for index i to match the new entry.
                        subAIs.Add(new SubAI(l));
                        for (j = 0; j < l; j++)
                        {
                            subAIs[i].weights[j] = binaryReader.ReadSingle();
                        }
                        subAIs[i].fitness = binaryReader.ReadSingle();
                        subAIs[i].id = binaryReader.ReadInt32();
                        subAIs[i].iteration = binaryReader.ReadInt32();
                        subAIs[i].lapTime = binaryReader.ReadSingle();
                        subAIs[i].numLaps = binaryReader.ReadInt32();

                        // Reports progress from 20 up towards 40 as the sub-AIs load.
                        Progress(20f + 20f * i / EvoParams.numSubAIs, "SubAI" + i);
                    }
                    binaryReader.Close();
                    // Sorted after loading so the best-last order used by the selection code
                    // holds.
                    subAIs.Sort();
                    evoloaded = true;
                }
            }
            return true;
        }



        /// <summary>
        /// Step methods share one signature (data, step index, step count, text) and report success
        /// or continuation through the bool; this one normalises sample i's inputs using the
        /// network passed as data.
        /// </summary>
        internal bool NormalizeInputs(object data, int i, int numIterations, StringBuilder stringBuilder)
        {
            NeuralNet net = (NeuralNet)data;
            net.NormalizeInputs(samples[i].inputs, AIParams.inputMultiplier);
            return true;
        }

        internal bool BackPropagation(object data, int i, int numIterations, StringBuilder stringBuilder)
        {
            NeuralNet net = (NeuralNet)data;
            // Learning rate falls exponentially from learningRate[0] to learningRate[1]; with 0.1
            // and 0.001 over 1000 iterations, step 500 uses 0.1*exp(0.5*ln 0.01) = 0.01.
            float logRateRatio = (float)Math.Log(AIParams.learningRate[1] / AIParams.learningRate[0]);
            float learningRate = AIParams.learningRate[0] * (float)Math.Exp(i * logRateRatio / AIParams.numIterations);

            // subAIs.Count is the index the next SaveWeightsToSubAI will assign, so the first half
            // of the sub-AIs each train on their own contiguous slice of samples; with 1000
            // samples and 10 sub-AIs, index 2 draws from samples 400 to 600.
            int subAIIdx = subAIs.Count;
            int sampleIdx = 0;
            if (subAIIdx < EvoParams.numSubAIs / 2)
            {
                int samplesPerSubAI = samples.Count / (EvoParams.numSubAIs / 2);
                sampleIdx = TF.RandInt(subAIIdx * samplesPerSubAI, (subAIIdx + 1) * samplesPerSubAI);
            }
            else
                sampleIdx = TF.RandInt(0, samples.Count);


            // Runs the network forward on the sample, then trains it towards the outputs encoded
            // from the sample's recorded decision.
            float[] expectedOutputs = Bike.GetOutputsFromDecision(samples[sampleIdx]);
            net.Update(samples[sampleIdx].inputs);
            net.Learn(expectedOutputs, samples[sampleIdx].inputs, learningRate);
            return true;
        }
        /// <summary>
        /// Stores the trained network's weights as a new sub-AI whose id is its position, so ids
        /// run 0, 1, 2 in creation order.
        /// </summary>
        internal bool SaveWeightsToSubAI(object data, int i, int numIterations, StringBuilder stringBuilder)
        {
            NeuralNet net = (NeuralNet)data;
            SubAI subAI = new SubAI();
            subAI.weights = net.GetWeights(true, false);
            subAI.id = subAIs.Count;
            subAIs.Add(subAI);
            return true;
        }
        /// <summary>
        /// Writes the population twice: to the given name and to a copy with "_ori" before the
        /// extension, so "evo.bin" also produces "evo_ori.bin"; returns false.
        /// </summary>
        internal bool Save(object data, int i, int numIterations, StringBuilder stringBuilder)
        {
            string fileName = (string)data;
            Serialize(fileName, true);
            string fileName2 = fileName;
            string ext = Path.GetExtension(fileName2);
            fileName2 = fileName2.Replace(ext, "");
            fileName2 = string.Format("{0}{1}{2}", fileName2, "_ori", ext);
            Serialize(fileName2, true);
            return false;
        }
        /// <summary>
        /// Lets every bike choose its role again; the index parameter is reused as the loop
        /// counter, and false is returned.
        /// </summary>
        internal bool UpdateTypes(object data, int i, int numIterations, StringBuilder stringBuilder)
        {
            for (i = 0; i < bikes.Count; i++)
                bikes[i].UpdateType();
            return false;

        }
        #endregion // Initialization
    }
}
