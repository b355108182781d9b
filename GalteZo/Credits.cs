/*
 * A credits screen that draws a full-screen credits texture and one OK button. Pressing OK, B or
 * Back sets exit. After that, no more input is handled, and tf.Recreate switches to a new Options
 * menu once AllMenuSoundsPlayed is true. Until then, every update just checks again.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GalteZo
{
    class Credits : Menu
    {
        Texture2D background;
        bool exit = false;

        internal override void Load(int numUpdateThreads)
        {
            base.Load(numUpdateThreads);
            this.background = tf.SafeLoad<Texture2D>("Textures/Interface/credits");

            buttons.Add(new Button(tf, "OK", delegate() { exit = true; }, false));

            // Buttons are stacked downward from y = 600, 80 pixels apart, and centred on
            // RenderWindowWidth. button.Width / 2 uses integer division.
            int y = 600;
            foreach (Button button in buttons)
            {
                button.Position = new Vector2(RenderWindowWidth / 2.0f - button.Width / 2, y);
                y += 80;
            }
        }
        /// <summary>
        /// Nothing needs releasing here.
        /// </summary>
        internal override void Unload()
        {

        }

        internal override void DrawB()
        {
            this.tf.spriteBatch.Draw(background, new Vector2(0, 0), Color.White);

            foreach (Button button in buttons)
                button.Draw();
        }
        internal override bool UpdateControls(float deltaTime)
        {
            if (!exit)
            {
                GamePadState2 gamePad = GamePadState2.Empty;

                
                if (tf.HasFocus)
                    gamePad = tf.GamePad2.GetState();

                if (gamePad.IsButtonJustPressed(Buttons2.B) || gamePad.IsButtonJustPressed(Buttons2.Back))
                    exit = true;

                // When B or Back set exit in this same update, the base button handling is
                // skipped, so OK cannot also fire in that frame.
                if (!exit)
                {
                    base.UpdateControls(deltaTime);
                }

            }
            else{
                    if(AllMenuSoundsPlayed)
                        tf.Recreate(new Options());
            }
            // Returns true on every path, whether or not input was handled.
            return true;
        }
    }
}
