/*
 * Runs one race, with the bikes split across several physics scenes that the update threads step
 * in parallel. Load reads the track and builds the scenes, bikes, terrain and camera, and Unload
 * tears them down. Each update thread steps its own share of scenes, and thread 0 also runs the
 * countdown. Join then runs on the main thread while the update threads are idle and does the work
 * that spans scenes: trans-scene geoms, sound, ranking and AI reports. DrawB shows either the race
 * view with its map and countdown, or the results table once the player's bike has them. In the
 * track editor, Click and GetPointerPos cast rays from the mouse into the selection spaces and the
 * terrain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using GalteZo.SkinnedModel;
using Ode;

namespace GalteZo
{
    // The scene that runs a race: physics scenes with their bikes, the track, the camera, the HUD and the results.
    public class RaceScene : Menu
    {
        /// <summary>
        /// The same value is also given to each bike as TimeBeforeRestart in Load.
        /// </summary>
        const float COUNTDOWN = 3;      // seconds from "3" to "GO"

        internal string TrackName;
        /// <summary>
        /// Sorted in Join by CompareRanks; the bike at index i gets currentRank i + 1.
        /// </summary>
        internal List<Bike> sortedBikes = new List<Bike>();
        /// <summary>
        /// Update thread t steps scenes t, t + numUpdateThreads and so on, so each scene has
        /// exactly one thread.
        /// </summary>
        internal List<PhysicsScene> physicsScenes = new List<PhysicsScene>();
        /// <summary>
        /// Becomes true when the countdown reaches "GO" and is reset in Load.
        /// </summary>
        internal bool Go;

        /// <summary>
        /// Cleared in Load and shown under the results table by DrawResults.
        /// </summary>
        internal StringBuilder localBestLap = new StringBuilder();
        internal StringBuilder localBestTotal = new StringBuilder();
        internal StringBuilder localBestTotalTitle = new StringBuilder();

        internal Texture2D speedTexture;
        internal Texture2D[] rankTexture = new Texture2D[4];
        internal Texture2D logoTexture;
        Texture2D loadingTexture;
        Texture2D[] countdownTextures = new Texture2D[4];
        SoundEffect[] countdownVoices = new SoundEffect[4];

        // Track editor: selection geoms (handles, meshes) and the segment meshes.
        Space selectionSpace;
        internal Space selectionSpaceWireFrame;
        internal ThreadVariables ThreadVariables = new ThreadVariables();
        /// <summary>
        /// A contact buffer of 16 entries shared by Click and GetPointerPos. In Click, the second
        /// space writes its contacts after the first space's count.
        /// </summary>
        ContactGeomList contacts = new ContactGeomList(16);

        int numUpdateThreads;
        int numBikesPerPhysicsScene;
        int numBikesInTotal;
        Bike.ControlType controlType;

        float countdownTime;
        /// <summary>
        /// Load sets it to -1, so the first update sees a change to step 0 and plays "3".
        /// </summary>
        int countdownStep;              // 0 "3", 1 "2", 2 "1", 3 "GO", 4 over
        int numFinished;
        /// <summary>
        /// The tf.iteration last reported; Join reports and saves the AI only when this value
        /// differs.
        /// </summary>
        int reportedIteration;
        /// <summary>
        /// Set by UpdateControls and applied in Join, so the camera's target changes only while no
        /// update thread runs.
        /// </summary>
        Bike nextTargetBike;

        static readonly StringBuilder[] resultTitles = {
            new StringBuilder("Pos"), new StringBuilder("Name"), new StringBuilder("Bike"), new StringBuilder("Tricks"),
            new StringBuilder("Crashes"), new StringBuilder("Best Lap"), new StringBuilder("Total") };
        /// <summary>
        /// The X of each results column. Every title except Name is centred on its X, and Name
        /// starts at it.
        /// </summary>
        static readonly float[] resultTitlesPos = { 130, 300, 470, 640, 810, 980, 1150 };
        static readonly StringBuilder localBestLapTitle = new StringBuilder("Local BestLap");
        static readonly StringBuilder pressA = new StringBuilder("Press A to continue");

        internal RaceScene(string trackName, object unused, int numPlayers, int numBikesPerPhysicsScene, int numBikesInTotal, Bike.ControlType controlType)
        {
            TrackName = trackName;
            this.numBikesPerPhysicsScene = numBikesPerPhysicsScene;
            this.numBikesInTotal = numBikesInTotal;
            this.controlType = controlType;
        }

        internal override void Initialize()
        {
            InitializeMatricesAndLights();
            camera = new Camera(tf);
        }

        internal override Matrix Projection
        {
            // A 45 degree field of view, with the aspect ratio taken from the viewport, near plane
            // 10 and far plane tf.FarClip.
            get { return Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(45), tf.ViewportSize.X / tf.ViewportSize.Y, 10.0f, (float)tf.FarClip); }
        }

        internal override bool DrawIntroScreen(float progress, StringBuilder stringBuilder)
        {
            // Loaded on the first call only and kept for the following frames of the loading
            // screen.
            if (loadingTexture == null)
                loadingTexture = tf.SafeLoad<Texture2D>("Textures/Interface/loading");

            tf.GraphicsDevice.Clear(Color.Black);
            tf.spriteBatch.Begin();
            tf.spriteBatch.Draw(loadingTexture, new Vector2(0, 0), Color.White);
            if (progress > 0)
                tf.spriteBatch.Draw(tf.whiteTexture, new Rectangle(240, 650, (int)(8 * Math.Min(progress, 100)), 10), Color.White);
            tf.spriteBatch.End();
            if (stringBuilder != null)
            {
                tf.DrawText(stringBuilder, new Vector2(240, 620), Color.White, FontEnum.Small);
                tf.FlushText();
            }
            return true;
        }

        internal override void Load(int numUpdateThreads)
        {
            // Everything a previous race left behind is reset here so that a reloaded scene starts
            // the countdown and ranking afresh.
            this.numUpdateThreads = numUpdateThreads;
            Go = false;
            countdownTime = 0;
            countdownStep = -1;
            numFinished = 0;
            nextTargetBike = null;
            localBestLap.Length = 0;
            localBestTotal.Length = 0;
            localBestTotalTitle.Length = 0;

            speedTexture = tf.SafeLoad<Texture2D>("Textures/Interface/speed");
            rankTexture[0] = tf.SafeLoad<Texture2D>("Textures/Interface/1st");
            rankTexture[1] = tf.SafeLoad<Texture2D>("Textures/Interface/2nd");
            rankTexture[2] = tf.SafeLoad<Texture2D>("Textures/Interface/3rd");
            rankTexture[3] = tf.SafeLoad<Texture2D>("Textures/Interface/4th");
            string[] countdownNames = { "3", "2", "1", "Go" };
            for (int i = 0; i < 4; i++)
            {
                countdownTextures[i] = tf.SafeLoad<Texture2D>("Textures/Interface/" + countdownNames[i]);
                countdownVoices[i] = tf.SafeLoad<SoundEffect>("Sound/Voice/" + countdownNames[i]);
            }

            if (tf.RunningInTrackEditor)
            {
                selectionSpace = new SimpleSpace(null);
                selectionSpaceWireFrame = new SimpleSpace(null);
            }

            // The physics scenes create the bikes.
            int numPhysicsScenes = (numBikesInTotal + numBikesPerPhysicsScene - 1) / numBikesPerPhysicsScene;
            for (int i = 0; i < numPhysicsScenes; i++)
                physicsScenes.Add(new PhysicsScene(this, i, numBikesPerPhysicsScene, numBikesInTotal, controlType));
            // Load counts as already reported, so Join waits for the iteration to change before it
            // saves the AI.
            reportedIteration = tf.iteration;

            tf.dirtBike = new DirtBike(tf, this);
            tf.arrow = new Mesh(tf, "models/other/arrow", null);
            tf.skyBox = new SkyBox(tf);

            using Stream trackStream = new FileStream(Path.Combine(AppContext.BaseDirectory, "tracks", TrackName + ".tra"), FileMode.Open, FileAccess.Read);
            tf.dirtBike.ReadFromStream(trackStream);
            tf.dirtBike.CreateTerrain();

            // This loop runs after every physics scene has been built, so tf.bikes holds every
            // bike and Init gets each bike's index and the total.
            for (int i = 0; i < tf.bikes.Count; i++)
            {
                Bike bike = tf.bikes[i];
                bike.Init(i, tf.bikes.Count);
                bike.DirtBike = tf.dirtBike;
                bike.TimeBeforeRestart = COUNTDOWN;
                bike.CreateTransSceneGeoms();
            }

            // Start behind the player's bike, then follow it.
            Matrix start = tf.bikes[0].GetCameraTargetA().PhysicsTransform;
            // The camera is placed 700 units against the target's Down axis and 300 units up Z,
            // looking at the target with Z up.
            camera.View = Matrix.CreateLookAt(start.Translation - start.Down * 700 + Vector3.UnitZ * 300, start.Translation, Vector3.UnitZ);
            camera.TargetBike = tf.bikes[0];
            camera.CreatePhysics();
        }

        internal override void Unload()
        {
            // Each bike is destroyed before the lists are cleared, so a later Load starts with
            // empty lists.
            foreach (Bike bike in tf.bikes)
                bike.Destroy();
            tf.bikes.Clear();
            sortedBikes.Clear();
            tf.samples.Clear();
            physicsScenes.Clear();
        }

        internal override void Update(float deltaTime, int threadId)
        {
            // While paused, no physics scene steps and the countdown does not advance; only thread
            // 0 keeps the controls and the camera responsive.
            if (tf.paused)
            {
                if (threadId == 0)
                {
                    tf.UpdateControls(deltaTime);
                    camera.Update(deltaTime);
                }
                return;
            }

            for (int i = threadId; i < physicsScenes.Count; i += numUpdateThreads)
                physicsScenes[i].Update(deltaTime);

            if (threadId == 0)
            {
                UpdateSoundMenus(deltaTime, threadId);

                // The whole number of seconds, capped at 4. Time 0.5 gives "3", 2.5 gives "1", 3.2
                // gives "GO" and sets Go, and 4 or more gives 4, which hides the image. Each voice
                // plays once, on the step change.
                int step = Math.Min((int)countdownTime, 4);
                if (step != countdownStep)
                {
                    countdownStep = step;
                    if (step < 4)
                        countdownVoices[step].Play(tf.userChoice.VolumeVoice, 0, 0);
                    if (step == 3)
                        Go = true;
                }
                // The time advances after the step is read, so the first frame shows "3".
                countdownTime += deltaTime;
            }
        }

        internal override bool UpdateControls(float deltaTime)
        {
            // Without focus the state stays Empty, so no button counts as pressed.
            GamePadState2 padState = GamePadState2.Empty;
            if (tf.HasFocus)
                padState = tf.GamePad2.GetState();

            if (tf.bikes[0].DisplayRaceResults && padState.IsButtonJustPressed(Buttons2.A))
                tf.Recreate(new Title2());

            if (tf.RenderOnlyOneBike && padState.IsButtonJustPressed(Buttons2.RightShoulder))
                nextTargetBike = tf.bikes[(tf.bikes.IndexOf(camera.TargetBike) + 1) % tf.bikes.Count];

            return false;
        }

        internal override void Start()
        {
            // Start leaves the race only once the results are shown, while Back leaves at any
            // time.
            if (tf.bikes[0].DisplayRaceResults)
                tf.Recreate(new Title2());
        }

        internal override void Back()
        {
            tf.Recreate(new Title2());
        }

        // Main thread, update threads idle: work that crosses physics scenes.
        internal override void Join()
        {
            if (nextTargetBike != null)
            {
                camera.TargetBike = nextTargetBike;
                nextTargetBike = null;
            }

            // Trans-scene geoms and sound touch more than one physics scene, so they run here
            // while the update threads are idle.
            foreach (Bike bike in tf.bikes)
            {
                bike.UpdateTransSceneGeoms();
                bike.UpdateSound();
            }
            camera.TargetBike.UpdateArrow();

            // List.Sort is unstable, so CompareRanks settles ties with the previous currentRank,
            // and equal bikes keep the order they had.
            sortedBikes.Sort(CompareRanks);
            for (int i = 0; i < sortedBikes.Count; i++)
                sortedBikes[i].currentRank = i + 1;

            if (tf.userChoice.selectedActivity == Activity.OptimizeAI && tf.iteration != reportedIteration)
            {
                reportedIteration = tf.iteration;
                tf.Report();
                // The path is relative to the current directory, which the program sets to the
                // executable's directory.
                tf.Serialize("AI/AI_" + TrackName + ".NN", true);
            }
        }

        // Finished bikes by arrival, then the others by distance travelled.
        internal static int CompareRanks(Bike a, Bike b)
        {
            if (a.RaceIsFinished != b.RaceIsFinished)
                return a.RaceIsFinished ? -1 : 1;
            if (a.RaceIsFinished)
                return a.finalRank.CompareTo(b.finalRank);
            int byDistance = b.DistanceTravelled.CompareTo(a.DistanceTravelled);
            return byDistance != 0 ? byDistance : a.currentRank.CompareTo(b.currentRank);
        }

        // Called by a bike crossing the finish line, from any update thread.
        internal int GetRank(Bike bike)
        {
            // The increment is atomic, so bikes finishing on different threads at once still get
            // distinct ranks 1, 2, 3 and so on; Load resets the count to 0.
            return Interlocked.Increment(ref numFinished);
        }

        internal override void DrawB()
        {
            // The sprite batch is begun on entry and must be begun again on exit, in Immediate
            // AlphaBlend mode, on both paths.
            if (tf.bikes[0].DisplayRaceResults)
            {
                DrawResults();
                return;
            }

            Bike target = camera.TargetBike;
            target.Draw();

            tf.spriteBatch.End();
            // The map is drawn with the custom batch between ending and restarting the shared one,
            // because two batches cannot be open on one device at once.
            tf.customSpriteBatch.Begin(SpriteSortMode.Immediate, TF.AlphaBlend);
            target.DrawMap();
            foreach (Bike bike in tf.bikes)
                bike.DrawOnMap(target);
            tf.customSpriteBatch.End();
            tf.spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);

            if (countdownStep >= 0 && countdownStep < 4)
            {
                Texture2D texture = countdownTextures[countdownStep];
                // Centres the texture on the point (640, 360).
                tf.spriteBatch.Draw(texture, new Vector2(640 - texture.Width / 2, 360 - texture.Height / 2), Color.White);
            }
            if (logoTexture != null)
                tf.spriteBatch.Draw(logoTexture, new Vector2(60, 660 - logoTexture.Height), Color.White);
        }

        void DrawResults()
        {
            // The text is drawn by a separate writer, so the shared batch is closed first and
            // reopened at the end.
            tf.spriteBatch.End();
            for (int i = 0; i < resultTitles.Length; i++)
            {
                float x = resultTitlesPos[i];
                if (i != 1)
                    x -= tf.TextSize(resultTitles[i], FontEnum.Eurostile_Medium).X / 2;
                tf.DrawText(resultTitles[i], new Vector2(x, 150), new Color(237, 28, 36), FontEnum.Eurostile_Medium, Color.White, 1, 0);
            }
            float y = 200;
            // Only finished bikes are listed, in rank order, one row every 40 pixels from y 200.
            foreach (Bike bike in sortedBikes)
            {
                if (bike.RaceIsFinished)
                {
                    bike.DrawRaceResult(y);
                    y += 40;
                }
            }
            tf.DrawText(localBestLapTitle, new Vector2(130, 480), Color.White, FontEnum.Eurostile_Medium);
            tf.DrawText(localBestLap, new Vector2(640, 480), Color.White, FontEnum.Eurostile_Medium);
            tf.DrawText(localBestTotalTitle, new Vector2(130, 520), Color.White, FontEnum.Eurostile_Medium);
            tf.DrawText(localBestTotal, new Vector2(640, 520), Color.White, FontEnum.Eurostile_Medium);
            tf.DrawText(pressA, new Vector2(640 - tf.TextSize(pressA, FontEnum.Eurostile_Medium).X / 2, 600), Color.White, FontEnum.Eurostile_Medium);
            tf.FlushText();
            tf.spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);
        }

        internal void DrawName(StringBuilder name, Vector2 position, bool centred)
        {
            // The name is centred by moving its left edge back by half its measured width.
            if (centred)
                position.X -= tf.TextSize(name, FontEnum.Eurostile_Medium).X / 2;
            tf.DrawText(name, position, Color.White, FontEnum.Eurostile_Medium, Color.Black, 1, 0);
        }

        // One body-less box in every other physics scene, moved by the owner's bike each step.
        internal List<Geom> CreateTransSceneGeoms(PhysicsScene owner, Vector3 lengths)
        {
            List<Geom> geoms = new List<Geom>();
            foreach (PhysicsScene ps in physicsScenes)
                if (ps != owner)
                    geoms.Add(new Ode.Box(ps.space, lengths));
            return geoms;
        }

        internal void CreateGeoms(Mesh mesh)
        {
            foreach (PhysicsScene ps in physicsScenes)
                ps.CreateGeoms(mesh);
            // selectionSpace exists only in the track editor, so selection geoms are made there
            // alone.
            if (selectionSpace != null)
                mesh.CreateSelectionGeoms(selectionSpace, ThreadVariables);
        }

        internal void CreateTerrain(float[][] heights, float length)
        {
            // Every scene and the camera receive the same heights, which is why Terrain can read
            // the terrain from scene 0.
            foreach (PhysicsScene ps in physicsScenes)
                ps.CreateTerrain(heights, length);
            camera.CreateTerrain(heights, length);
        }

        internal Ode.Box CreateSelectionGeom(Vector3 lengths)
        {
            // Creates a box in the editor's selection space, which exists only in the track
            // editor.
            return new Ode.Box(selectionSpace, lengths);
        }

        public Ode.TerrainTrackAndPerimeterZ Terrain
        {
            get { return physicsScenes[0].terrain; }
        }

        // Track editor: what lies under the mouse (a Segment, a Handle or a Frame), or null.
        public object Click()
        {
            Ode.Ray ray = PointerRay();
            // Both counts share the contacts buffer: the wireframe space writes from index num,
            // after the first space's results.
            int num = Geom.CollideSpaceGeom(selectionSpace, ray, Geom.CollisionFlags.None, contacts, 0, ThreadVariables);
            num += Geom.CollideSpaceGeom(selectionSpaceWireFrame, ray, Geom.CollisionFlags.None, contacts, num, ThreadVariables);
            ray.Destroy();

            object nearest = null;
            float distance = float.MaxValue;
            for (int i = 0; i < num; i++)
            {
                ContactGeom contact = contacts[i];
                // For a ray contact, depth is the distance from the ray's start, so the smallest
                // depth is the hit closest to the camera.
                if (contact.depth < distance)
                {
                    distance = contact.depth;
                    // The returned object is the Data of whichever geom in the contact is not the
                    // ray.
                    nearest = (contact.g1 == ray ? contact.g2 : contact.g1).Data;
                }
            }
            return nearest;
        }

        // Track editor: the terrain point under the mouse.
        public bool GetPointerPos(ref Vector3 pos)
        {
            Ode.Ray ray = PointerRay();
            int num = Terrain.CollideRayThis(ray, Geom.CollisionFlags.None, contacts, 0);
            ray.Destroy();
            // pos is left untouched when the ray hits no terrain.
            if (num == 0)
                return false;
            pos = (Vector3)contacts[0].pos;
            return true;
        }

        Ode.Ray PointerRay()
        {
            MouseState2 mouse = tf.Mouse2.GetState();
            // The mouse position is scaled to 0..1 by the viewport size, then projected back into
            // the world at depths 0 and 1.
            Vector2 screen = new Vector2(mouse.X, mouse.Y) / tf.ViewportSize;
            Vector3 near = camera.ScreenToWorld(new Vector3(screen, 0));
            Vector3 far = camera.ScreenToWorld(new Vector3(screen, 1));
            // The ray is created without a space and spans from the near point to the far point.
            // The caller must Destroy it, as Click and GetPointerPos do.
            Ode.Ray ray = new Ode.Ray(null, (far - near).Length());
            ray.Pos = near;
            ray.Dir = far - near;
            return ray;
        }
    }
}
