/*
 * Timed splash screen that plays looping music and shows a full-viewport image while content
 * preloading continues. On update thread 0 it calls Preload once per frame until its counter
 * reaches the ContentManager2 preload total, and from then on calls tf.UpdateControls instead.
 * UpdateControls replaces the scene with Title1 when Start is pressed or once more than five
 * seconds have accumulated.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.GamerServices;

namespace GalteZo
{
    class Publisher : Scene
    {
        const float WAITTIME = 5.0f;

        internal Texture2D background;
        float time;

        /// <summary>
        /// Starts at 120, the number of Preload calls Warning makes before it stops preloading.
        /// </summary>
        int loading = 120;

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
            background = tf.SafeLoad<Texture2D>(@"Textures/Interface/DrasaLor");
            // Music starts here on repeat, at the user's chosen music volume.
            MediaPlayer.Play(tf.SafeLoad<Song>(@"Sound/Music/Dirty lifestyle"));
            MediaPlayer.IsRepeating = true;
            MediaPlayer.Volume = tf.userChoice.VolumeMusic;
        }

        internal override void Unload()
        {
        }

        internal override void Update(float deltaTime, int threadId)
        {
            if (threadId == 0)
            {
                // The cast requires tf.Content to be a ContentManager2. Each frame makes one
                // Preload call until loading reaches NumAssetsToPreload.
                if (loading < ((ContentManager2)tf.Content).NumAssetsToPreload)
                    ((ContentManager2)tf.Content).Preload();
                else
                    tf.UpdateControls(deltaTime);

                // time also grows on preload frames, so the five-second limit may already be
                // passed when input handling begins.
                time += deltaTime;
                loading++;
            }
        }

        internal override void DrawA()
        {
        }

        internal override void DrawB()
        {
            int width = (int)tf.ViewportSize.X;
            int height = (int)tf.ViewportSize.Y;
            // Stretched over the whole viewport, unlike Warning's draw at native size.
            tf.spriteBatch.Draw(background, new Rectangle(0, 0, width, height), null, Color.White);
        }

        internal override bool UpdateControls(float deltaTime)
        {
            GamePadState2 padState = GamePadState2.Empty;

            if (tf.HasFocus)
                padState = tf.GamePad2.GetState();

            if (padState.IsButtonJustPressed(Buttons2.Start) || time > WAITTIME)
                tf.Recreate(new Title1());

            return false;
        }

        internal override void Join()
        {
        }
    }
}
