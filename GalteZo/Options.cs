/*
 * Options menu with three buttons that lead to sound options, credits or the title screen. Each
 * button's callback only sets a flag; UpdateControls then waits until the queued voice clip has
 * finished before replacing the scene through tf.Recreate. While no flag is set, B or Back choose
 * the exit path and all other input goes to the base menu navigation.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;

namespace GalteZo
{
    class Options : Menu
    {
        Texture2D background;

        bool soundOptions = false;
        bool credits = false;
        bool exit = false;

        #region Public Functions

        internal override void Load(int numUpdateThreads)
        {
            base.Load(numUpdateThreads);

            background = tf.SafeLoad<Texture2D>(@"Textures/Interface/screen1");

            title = new Label(tf, "OPTIONS");

            // The delegates only set flags, so the scene change happens later in UpdateControls,
            // once the voice clip has ended.
            buttons.Add(new Button(tf, "SOUND OPTIONS", delegate { soundOptions = true; }, false));
            buttons.Add(new Button(tf, "CREDITS", delegate { credits = true; }, false));
            buttons.Add(new Button(tf, "BACK TO TITLE", delegate { exit = true; }, false));

            // Items are centered on x 640, half of RenderWindowWidth: the title sits at y 100 and
            // the buttons at 300, 380 and 460.
            int y = 100;
            title.Position = new Vector2(640 - title.Width / 2, y);
            y += 200;
            foreach (Button button in buttons)
            {
                button.Position = new Vector2(640 - button.Width / 2, y);
                y += 80;
            }

            // Queued into an empty list, so the clip starts at once.
            AddMenuSound(new MenuSound(tf.SafeLoad<Microsoft.Xna.Framework.Audio.SoundEffect>(@"Sound/Voice/Make your choice A"), tf.userChoice.VolumeVoice));
        }

        internal override void Unload()
        {
        }

        internal override void DrawB()
        {
            tf.spriteBatch.Draw(background, new Vector2(0, 0), null, Color.White);

            title.Draw();
            foreach (Button button in buttons)
            {
                button.Draw();
            }
        }

        internal override bool UpdateControls(float deltaTime)
        {
            // Once a choice is made, navigation stops and the scene stays until
            // AllMenuSoundsPlayed is true.
            if (soundOptions)
            {
                if (AllMenuSoundsPlayed)
                    tf.Recreate(new SoundOptions());
            }
            else if (credits)
            {
                if (AllMenuSoundsPlayed)
                    tf.Recreate(new Credits());
            }
            else if (exit)
            {
                if (AllMenuSoundsPlayed)
                    tf.Recreate(new Title2());
            }
            else
            {
                GamePadState2 padState = GamePadState2.Empty;

                if (tf.HasFocus)
                    padState = tf.GamePad2.GetState();

                // B and Back act like BACK TO TITLE without going through the buttons.
                if (padState.IsButtonJustPressed(Buttons2.B) ||
                    padState.IsButtonJustPressed(Buttons2.Back))
                {
                    exit = true;
                }
                else
                {
                    base.UpdateControls(deltaTime);
                }
            }

            // Returns true in every branch, whereas the base menu passes on the focused button's
            // result.
            return true;
        }

        #endregion
    }
}
