/*
 * Abstract base for scenes. It declares the load, update, draw and join steps that subclasses must
 * supply, and it provides a default 3D setup: lights, a camera, textured ground and sky, and a 3 ×
 * 3 grid of small coloured pyramids. UpZ chooses between the Z-up and Y-up forms of each of these.
 * LoadTextures must run before InitBackground, and InitBackground before DrawBackground, because
 * each uses fields the previous one fills. The default UpdateControls turns a B press, Space or a
 * tap into a ThrowBall call, which does nothing unless overridden.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GalteZo.DS;
using System.Text;
using Microsoft.Xna.Framework.Input;

namespace GalteZo
{
    public abstract class Scene
    {
        internal GalteZo tf;
        internal Camera camera;

        // Ground and Sky shape
        protected FlatGroundY groundShape;
        protected SkyY skyShape;
        /// <summary>
        /// Marker grid indexed [i + 1, j + 1] for offsets i and j from -1 to 1.
        /// </summary>
        protected Shape[,] Pyramid = new Shape[3, 3];

        protected Texture2D groundTexture;
        protected Texture2D skyTexture;
        protected Texture2D woodTexture;

        #region Virtual Functions

        internal abstract void Load(int numUpdateThreads);

        internal abstract void Unload();

        internal abstract void Update(float deltaTime, int threadId);

        internal abstract void DrawA();

        internal abstract void DrawB();

        internal abstract void Join();

        /// <summary>
        /// Draws the intro screen.
        /// </summary>
        /// <param name="progress">The progress (by 0.0f to 1.0f).</param>
        /// <param name="stringBuilder">The string builder.</param>
        /// <returns>Return, true if you want to skip default loading procedurs.
        /// Return, false if you want to execute default loading procedurs.</returns>
        internal virtual bool DrawIntroScreen(float progress, StringBuilder stringBuilder)
        {
            return false;
        }

        /// <summary>
        /// Looks along a horizontal axis at height 6, from 15 units out toward 13: along -Y for
        /// Z-up and along +Z for Y-up. The Y-up values are the Z-up ones with (x, y, z) mapped to
        /// (x, z, -y); for example the eye (0, 15, 6) becomes (0, 6, -15).
        /// </summary>
        internal virtual void SetupCamera()
        {
            Vector3 eye;
            Vector3 target;

            if (UpZ)
            {
                eye = new Vector3(0.0f, 15.0f, 6.0f);
                target = new Vector3(0.0f, 13.0f, 6.0f);
            }
            else
            {
                eye = new Vector3(0.0f, 6.0f, -15.0f);
                target = new Vector3(0.0f, 6.0f, -13.0f);
            }

            SetViewpoint(eye, target);
            SetViewpoint(eye, target);
        }

        internal virtual Matrix Projection
        {
            // Default 66-degree field of view with near plane 0.1 and far plane 1000; the menu and
            // splash scenes override it.
            get { return Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(66), tf.ViewportSize.X / tf.ViewportSize.Y, 0.1f, 1000.0f); }
        }

        internal virtual void Initialize()
        {

            InitializeMatricesAndLights();
            // The camera must exist before SetupCamera, which writes camera.View through
            // SetViewpoint.
            camera = new Camera(tf);
            SetupCamera();
            tf.backgroundColor = new Color(117, 115, 115);
            camera.manualSpeed = 1.0f;


            camera.Mode = CameraMode.Manual;
        }

        protected void InitializeMatricesAndLights()
        {
            tf.basicEffect.World = Matrix.Identity;
            tf.AmbientLightColor = new Vector3(0.25f, 0.25f, 0.25f);
            tf.DirectionalLightDiffuseColor = Vector3.One;
            // Both directions describe the same light under the (x, y, z) to (x, z, -y) mapping:
            // (1, 0.4, -1) becomes (1, -1, -0.4).
            tf.DirectionalLightDirection = UpZ ?
                Vector3.Normalize(new Vector3(1, 0.4f, -1)) : Vector3.Normalize(new Vector3(1, -1, -0.4f));
            tf.DirectionalLightSpecularColor = Vector3.Zero;
        }

        protected void SetViewpointHPR(Vector3 xyz, Vector3 hpr)
        {

            // Angles arrive in degrees and are converted to radians. hpr.X feeds the Z rotation,
            // hpr.Y the Y rotation and hpr.Z the X rotation.
            hpr *= (float)Math.PI / 180.0f;

            Matrix m = Matrix.Identity;
            // Each step premultiplies, so with XNA's row vectors a point is first translated by
            // -xyz, then given the optional Y-up X turn, then turned by -hpr.X about Z, hpr.Y
            // about Y and hpr.Z about X, and last by the fixed Y and Z quarter turns.
            m = Matrix.CreateRotationZ(MathHelper.ToRadians(90)) * m;
            m = Matrix.CreateRotationY(MathHelper.ToRadians(90)) * m;
            m = Matrix.CreateRotationX(hpr.Z) * m;
            m = Matrix.CreateRotationY(hpr.Y) * m;
            m = Matrix.CreateRotationZ(-hpr.X) * m;
            if (!UpZ)
                m = Matrix.CreateRotationX(MathHelper.ToRadians(90)) * m;

            // Translation
            m = Matrix.CreateTranslation(-xyz) * m;

            camera.View = m;
        }

        protected void SetViewpoint(Vector3 eye, Vector3 target)
        {
            camera.View = Matrix.CreateLookAt(eye, target, tf.UpWorld);
        }

        protected void LoadTextures()
        {
            groundTexture = tf.SafeLoad<Texture2D>(@"textures/ground");
            skyTexture = tf.SafeLoad<Texture2D>(@"textures/sky");
            woodTexture = tf.SafeLoad<Texture2D>(@"textures/wood");
        }

        /// <summary>
        /// Initializes the background.
        /// </summary>
        protected void InitBackground()
        {
            // The Z-up shapes are stored in Y-typed fields, so SkyZ and FlatGroundZ must convert
            // to SkyY and FlatGroundY. The textures are copied from fields that LoadTextures
            // fills, so it has to run first.
            skyShape = UpZ ?
                new SkyZ(tf.GraphicsDevice, tf.basicEffect, new Vector2(100.0f, 100.0f), new Vector2(250.0f, 250.0f), new Vector2(0.5f)) :
                new SkyY(tf.GraphicsDevice, tf.basicEffect, new Vector2(100.0f, 100.0f), new Vector2(250.0f, 250.0f), new Vector2(0.5f));
            skyShape.texture = skyTexture;

            groundShape =  UpZ ?
                new FlatGroundZ(tf.GraphicsDevice, tf.basicEffect, new Vector2(100.0f, 100.0f), new Vector2(100.0f, 100.0f), new Vector2(0.5f)) :
                new FlatGroundY(tf.GraphicsDevice, tf.basicEffect, new Vector2(100.0f, 100.0f), new Vector2(100.0f, 100.0f), new Vector2(0.5f));
            groundShape.texture = groundTexture;

            // Pyramids sit at integer offsets -1..1 on the ground plane: (i, j, 0) for Z-up and
            // (i, 0, j) for Y-up. The one at i 1 is red, and the one at j 1 is green for Z-up or
            // blue for Y-up, marking +X and the second ground axis; the other seven are yellow.
            for (int i = -1; i <= 1; i++)
            {
                for (int j = -1; j <= 1; j++)
                {
                    if (UpZ)
                    {
                        Pyramid[i + 1, j + 1] = new PyramidZ(tf.GraphicsDevice, tf.basicEffect, 0.03f);

                        if (i == 1 && j == 0)
                            Pyramid[i + 1, j + 1].color = new Vector3(1, 0, 0);
                        else if (i == 0 && j == 1)
                            Pyramid[i + 1, j + 1].color = new Vector3(0, 1, 0);
                        else
                            Pyramid[i + 1, j + 1].color = new Vector3(1, 1, 0);

                        Pyramid[i + 1, j + 1].transform.Translation = new Vector3(i, j, 0);
                    }
                    else
                    {
                        Pyramid[i + 1, j + 1] = new PyramidY(tf.GraphicsDevice, tf.basicEffect, 0.03f);

                        if (i == 1 && j == 0)
                            Pyramid[i + 1, j + 1].color = new Vector3(1, 0, 0);
                        else if (i == 0 && j == 1)
                            Pyramid[i + 1, j + 1].color = new Vector3(0, 0, 1);
                        else
                            Pyramid[i + 1, j + 1].color = new Vector3(1, 1, 0);

                        Pyramid[i + 1, j + 1].transform.Translation = new Vector3(i, 0, j);
                    }
                }
            }
        }

        /// <summary>
        /// Draws the background.
        /// </summary>
        protected void DrawBackground()
        {
            // Render states are set once, before the ground, the sky and the pyramids are drawn.
            tf.SetupRenderStates();

            // Draw the ground.
            groundShape.SetupLighting();
            groundShape.Draw();

            // The sky is moved to the camera position on every draw, so it stays centered on the
            // viewer.
            skyShape.CameraPosition = camera.Transform.Translation;
            skyShape.SetupLighting();
            skyShape.Draw();

            for (int i = -1; i <= 1; i++)
            {
                for (int j = -1; j <= 1; j++)
                {
                    Pyramid[i + 1, j + 1].SetupLighting();
                    Pyramid[i + 1, j + 1].Draw();
                }
            }
        }

        /// <summary>
        /// Updates the controls.
        /// </summary>
        /// <param name="deltaTime">The delta time.</param>
        internal virtual bool UpdateControls(float deltaTime)
        {
            // Without focus the Empty states are kept, and no new press is read from the devices.
            GamePadState2 padState = GamePadState2.Empty;
            KeyboardState2 keyState = KeyboardState2.Empty; ;
            if (tf.HasFocus)
            {
                padState = tf.GamePad2.GetState();
                keyState = tf.Keyboard2.GetState();
            }

            // To throw a ball.
            if (padState.IsButtonJustPressed(Buttons2.B) || keyState.IsKeyJustPressed(Keys.Space))
            {
                // B or Space throws at the viewport center and a tap throws at the touch point;
                // both can fire in the same call.
                ThrowBall(new Vector2(tf.ViewportSize.X / 2, tf.ViewportSize.Y / 2));
            }
            if (tf.TouchPanel2.JustTapped)
            {
                ThrowBall(new Vector2(tf.TouchPanel2.Position.X, tf.TouchPanel2.Position.Y));
            }

            return false;
        }

        internal virtual void Start()
        {
        }

        internal virtual void Back()
        {
        }

        internal virtual void ThrowBall(Vector2 position)
        {
        }

        /// <summary>
        /// Z-up by default. A subclass that returns false switches the lights, camera, sky, ground,
        /// pyramids and the HPR viewpoint to their Y-up forms.
        /// </summary>
        internal virtual bool UpZ
        {
            get { return true; }
        }

        #endregion

         public virtual void Init()
         {
         }
    }
}
