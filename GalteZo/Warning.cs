/*
 * Splash scene in the chain Warning, Publisher, Title1: a still warning image shown at native size
 * while preloading runs. On update thread 0 it calls Preload for the first 120 frames and calls
 * tf.UpdateControls after that. UpdateControls moves to Publisher when Start is pressed or once
 * more than five seconds have passed.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;

namespace GalteZo
{
    class Warning : Scene
    {
        const float WAITTIME = 5.0f;

        internal Texture2D background;
        float time;

        /// <summary>
        /// Counts update frames from 0; frames 0 through 119 each make one Preload call.
        /// </summary>
        int loading;

        internal override Matrix Projection
        {
            get { return Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(45), tf.ViewportSize.X / tf.ViewportSize.Y, 10.0f, 10000.0f); }
        }

        internal override void Initialize()
        {
            camera = new Camera(tf);

            tf.basicEffect.View = Matrix.CreateLookAt(new Vector3(0, -200, 0), Vector3.Zero, Vector3.UnitZ);
            camera.Transform = Matrix.Invert(tf.basicEffect.View);
        }

        internal override void Load(int numUpdateThreads)
        {
            background = tf.SafeLoad<Texture2D>(@"Textures/Interface/warning");
        }

        internal override void Unload()
        {
        }

        internal override void Update(float deltaTime, int threadId)
        {
            if (threadId == 0)
            {
                if (loading < 120)
                    ((ContentManager2)tf.Content).Preload();
                else
                    tf.UpdateControls(deltaTime);

                // time includes the preload frames; at 60 updates per second, the 120 preload
                // frames alone take two seconds.
                time += deltaTime;
                loading++;
            }
        }

        internal override void DrawA()
        {
        }

        internal override void DrawB()
        {
            // Drawn at the top-left corner at native size, not stretched to the viewport.
            tf.spriteBatch.Draw(background, new Vector2(0, 0), null, Color.White);
        }

        internal override bool UpdateControls(float deltaTime)
        {
            GamePadState2 padState = GamePadState2.Empty;

            if (tf.HasFocus)
                padState = tf.GamePad2.GetState();

            // The strict comparison switches scenes on the first update after time exceeds five
            // seconds.
            if (padState.IsButtonJustPressed(Buttons2.Start) || time > WAITTIME)
                tf.Recreate(new Publisher());

            return false;
        }

        internal override void Join()
        {
        }
    }
}
