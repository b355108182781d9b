/*
 * Placeholder effects are built from ContentGenerator's Effects.Build and loaded on a real GL
 * device. Each test runs inside GraphicsThread.Run because MonoGame's GL calls must stay on one
 * thread. The first test checks every technique and sets every parameter the game sets, with its
 * type. It then renders DirtBike's TrackH into a float target and copies it through FlipH into a
 * second target, and reads the heights back. The second test draws one terrain cell under the
 * game's culling state and looks for it in a 4×4 target. Draw is the shared helper that lays out a
 * quad and applies the chosen technique.
 */
using System;
using System.Linq;
using ContentGenerator;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace MXHD.Tests
{
    // The placeholder effects on a real GL device (run under Xvfb): every technique and parameter the game uses, and DirtBike's heightfield passes.
    public class EffectTests
    {
        /// <summary>
        /// N is the side of each height target in texels, and L is the side of the square of world
        /// seen from above; with 800 across 8 texels, each texel covers 100.
        /// </summary>
        const int N = 8;
        const float L = 800;

        [Fact]
        public void Effects_load_with_the_games_names_and_the_height_passes_give_centimetres_with_row_y_at_world_y()
        {
            GraphicsThread.Run(LoadAndDrawHeights);
        }

        static void LoadAndDrawHeights()
        {
            using Game game = new Game();
            ((IGraphicsDeviceManager)new GraphicsDeviceManager(game)).CreateDevice();
            GraphicsDevice gd = game.GraphicsDevice;
            // Only the texture's type matters for the parameter checks, so its contents are never
            // set.
            Texture2D white = new Texture2D(gd, 1, 1);

            // Each base technique name is also expanded with _Skinned and _HardwareInstancing
            // suffixes, giving twelve names for models/default_0.
            string[] models = { "Basic", "Depth", "NoLighting", "GateOnMap" };
            foreach (var (asset, techniques) in new[] {
                ("Particles", new[] { "Particles" }), ("CustomSprite", new[] { "Terrain", "BakedGates", "Single" }), ("Immediate", new[] { "Immediate" }),
                ("bitmapfont", new string[0]), ("SkyBox", new[] { "SkyBox" }),
                ("DirtBike", new[] { "Scene", "TrackH", "PerimeterH", "Color", "SmoothHS", "TrackHS", "WrapH", "FlipH" }),
                ("Terrain", new[] { "Terrain", "Terrain_Debug", "Depth", "BakeShadowMap", "SkidMark" }),
                ("models/default_0", models.Concat(models.Select(t => t + "_Skinned")).Concat(models.Select(t => t + "_HardwareInstancing")).ToArray()) })
            {
                // Building DirtBike through the list, and again below, gives each use an Effect of
                // its own.
                Effect fx = new Effect(gd, Effects.Build(asset));
                Assert.All(techniques, t => Assert.NotNull(fx.Techniques[t]));
                // The values the game gives, with its types: a missing name is null, a wrong type or too few elements throws.
                EffectParameterCollection p = fx.Parameters;
                // Every asset in the list, bitmapfont included, must declare each name set below,
                // since SetValue on a missing (null) parameter throws.
                foreach (string name in "World View Projection ViewProjection WorldViewProj MatrixTransform".Split(' '))
                    p[name].SetValue(Matrix.Identity);
                // The array parameters are checked for length as well: two light matrices, 72
                // bones, and ten-entry particle tables.
                p["LightViewProjMatrix"].SetValue(new Matrix[2]);
                p["Bones"].SetValue(new Matrix[72]);
                foreach (string name in "ViewportSize WindowPos WindowSize TerrainLength HeightOffset Start NodeLength NodeLengthUV0 NodeLengthUV1".Split(' '))
                    p[name].SetValue(Vector2.One);
                foreach (string name in "AmbientLightColor Light1Direction Light1Color".Split(' '))
                    p[name].SetValue(Vector3.One);
                p["diffuseTable"].SetValue(new Vector4[10]);
                p["sizeTimeTable"].SetValue(new Vector4[10]);
                foreach (string name in "AlphaMultiplier ColorMultiplier HeightMapUnitHeight ShadowBias ShadowSmooth FilterWidth SkidMarkUnitLength SkidMarkUnitOffset".Split(' '))
                    p[name].SetValue(1f);
                // Scale, SkidMarkTextureSize and ShadowMapSize take ints, so a float parameter of
                // those names would fail here.
                p["Scale"].SetValue(1);
                p["SkidMarkTextureSize"].SetValue(2048);
                p["ShadowMapSize"].SetValue(new int[2]);
                foreach (string name in "particlesVelocityRotation ReceiveDynamicShadow ReceiveStaticShadow".Split(' '))
                    p[name].SetValue(true);
                foreach (string name in ("Texture TextureSingle ShadowTexture AlphaTexture DetailTexture ShadowMap0 ShadowMap1 TrackTextureH TrackTextureHS PerimeterTextureH " +
                    "PerimeterTextureHS tileTexture heightTexture0 heightTexture1 mainTexture0 mainTexture1 shadowTexture0 shadowTexture1 skidMarkInfo").Split(' '))
                    p[name].SetValue(white);
                p["skyBoxTexture"].SetValue(new TextureCube(gd, 1, false, SurfaceFormat.Color));
            }

            // As DirtBike.GenerateTexture: the terrain seen from above into Single targets, track drawn with TrackH, then FlipH, then read back.
            Effect dirtBike = new Effect(gd, Effects.Build("DirtBike"));
            // The camera sits L above the centre of the L×L square and looks straight down with Y
            // up. The orthographic box spans that square exactly, from near 1.6 to far 1600, so
            // target row y corresponds to world y.
            Vector3 lookAt = new Vector3(L / 2, L / 2, 0);
            dirtBike.Parameters["ViewProjection"].SetValue(Matrix.CreateLookAt(lookAt + new Vector3(0, 0, L), lookAt, Vector3.UnitY) *
                Matrix.CreateOrthographicOffCenter(-L / 2, L / 2, -L / 2, L / 2, 2 * L / 1000, 2 * L));
            RenderTarget2D[] targets = { new RenderTarget2D(gd, N, N, false, SurfaceFormat.Single, DepthFormat.None), new RenderTarget2D(gd, N, N, false, SurfaceFormat.Single, DepthFormat.None) };

            gd.SetRenderTarget(targets[0]);
            // A red of 102 is 102/255 = 0.4, which the single-float target stores as its value, so
            // 0.4 is the height expected wherever nothing is drawn.
            gd.Clear(ClearOptions.Target, new Color(102, 102, 102, 0), 0, 0);
            // A ramp z = x/4 + y/8 (cm) over the left half, opaque (vertex alpha 255).
            Draw(gd, dirtBike, "TrackH", 400, (x, y) => x / 4 + y / 8);
            gd.SetRenderTarget(targets[1]);
            // The first target becomes FlipH's input texture, and FlipH is drawn over the full
            // square into the second target.
            dirtBike.Parameters["TrackTextureHS"].SetValue(targets[0]);
            Draw(gd, dirtBike, "FlipH", L, (x, y) => 0);
            gd.SetRenderTarget(null);

            float[] hh = new float[N * N];
            targets[1].GetData(hh);
            // Node (x, y) lies at world (x, y) * 100: its height, and the clear value where nothing was drawn.
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                    Assert.Equal(x < 4 ? 25f * x + 12.5f * y : 0.4f, hh[x + y * N], 3);
        }

        [Fact]
        public void A_terrain_cell_wound_as_DirtBike_winds_it_is_seen_from_above_through_the_games_culling()
        {
            GraphicsThread.Run(() =>
            {
                using Game game = new Game();
                ((IGraphicsDeviceManager)new GraphicsDeviceManager(game)).CreateDevice();
                GraphicsDevice gd = game.GraphicsDevice;
                Texture2D white = new Texture2D(gd, 1, 1);
                // The texture is filled with white so that any pixel the cell covers reads back as
                // Color.White.
                white.SetData(new[] { Color.White });
                Effect fx = new Effect(gd, Effects.Build("Terrain"));
                // With the camera over (0.5, 0.5) and an orthographic span of −1 to 1, the unit
                // cell maps to the middle two of the four pixels on each axis.
                fx.Parameters["ViewProjection"].SetValue(Matrix.CreateLookAt(new Vector3(0.5f, 0.5f, 10), new Vector3(0.5f, 0.5f, 0), Vector3.UnitY) *
                    Matrix.CreateOrthographicOffCenter(-1, 1, -1, 1, 1, 20));
                fx.Parameters["NodeLength"].SetValue(Vector2.One);
                fx.Parameters["TerrainLength"].SetValue(Vector2.One);
                fx.Parameters["mainTexture0"].SetValue(white);
                fx.Parameters["mainTexture1"].SetValue(white);
                RenderTarget2D target = new RenderTarget2D(gd, 4, 4);
                gd.SetRenderTarget(target);
                gd.Clear(Color.Black);
                // The cell is drawn under the culling state the game uses, so a cell wound the
                // other way would be dropped and the pixel would stay black.
                gd.RasterizerState = RasterizerState.CullCounterClockwise;
                fx.CurrentTechnique = fx.Techniques["Terrain"];
                fx.CurrentTechnique.Passes[0].Apply();
                // DirtBike.CreateBuffers' two triangles of the cell (1, 1) of a grid two vertices wide.
                VertexPosition[] v = { new VertexPosition(new Vector3(0, 0, 0)), new VertexPosition(new Vector3(1, 0, 0)),
                    new VertexPosition(new Vector3(0, 1, 0)), new VertexPosition(new Vector3(1, 1, 0)) };
                gd.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, v, 0, 4, new short[] { 1, 3, 2, 2, 0, 1 }, 0, 2);
                gd.SetRenderTarget(null);
                Color[] pixels = new Color[16];
                target.GetData(pixels);
                // Index 5 is row 1, column 1 of the 4×4 target, which lies inside the middle 2×2
                // block covered by the cell whichever way rows are stored.
                Assert.Equal(Color.White, pixels[5]);
            });
        }

        /// <summary>
        /// The quad spans x from 0 to width and y from 0 to L. Its corner heights come from z, and
        /// a linear z is reproduced exactly by the interpolation across both triangles.
        /// </summary>
        static void Draw(GraphicsDevice gd, Effect fx, string technique, float width, Func<float, float, float> z)
        {
            // The vertex colour is opaque black, so under AlphaBlend the drawn value replaces the
            // cleared one instead of mixing with it.
            Color color = new Color((byte)0, (byte)0, (byte)0, (byte)255);
            VertexPositionColor[] v = { new VertexPositionColor(new Vector3(0, 0, z(0, 0)), color), new VertexPositionColor(new Vector3(width, 0, z(width, 0)), color),
                new VertexPositionColor(new Vector3(0, L, z(0, L)), color), new VertexPositionColor(new Vector3(width, L, z(width, L)), color) };
            fx.CurrentTechnique = fx.Techniques[technique];
            gd.BlendState = BlendState.AlphaBlend;
            // Culling is turned off so the quad's winding cannot hide it.
            gd.RasterizerState = RasterizerState.CullNone;
            fx.CurrentTechnique.Passes[0].Apply();
            gd.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, v, 0, 4, new short[] { 0, 2, 1, 1, 2, 3 }, 0, 2);
        }
    }
}
