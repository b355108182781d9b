/*
 * Builds the main menu screen: Load adds three buttons whose click handlers only set a flag or
 * call Exit, and UpdateControls acts on those flags. Once PLAY or OPTIONS has set its flag, input
 * stops reaching the base menu. The screen is then replaced by the track choice or the options
 * only after AllMenuSoundsPlayed becomes true.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GalteZo
{
    // The main menu: to the track choice, to the options, or out of the game.
    class Title2 : Menu
    {
        Texture2D background;
        Texture2D mxhd;

        bool play = false;
        bool options = false;

        internal override void Load(int numUpdateThreads)
        {
            base.Load(numUpdateThreads);

            background = tf.SafeLoad<Texture2D>("Textures/Interface/screen1");
            mxhd = tf.SafeLoad<Texture2D>("Textures/Interface/mxhd");

            buttons.Add(new Button(tf, "PLAY", delegate { play = true; }, false));
            buttons.Add(new Button(tf, "OPTIONS", delegate { options = true; }, false));
            buttons.Add(new Button(tf, "EXIT", delegate { tf.Exit(); }, false));

            // Each button is centred horizontally, and the buttons stack downward in 80-pixel
            // steps: PLAY at 440, OPTIONS at 520, EXIT at 600.
            int y = 440;
            foreach (Button button in buttons)
            {
                button.Position = new Vector2(RenderWindowWidth / 2 - button.Width / 2, y);
                y += 80;
            }
        }

        internal override void Unload()
        {
        }

        internal override void DrawB()
        {
            tf.spriteBatch.Draw(background, new Vector2(0, 0), null, Color.White);
            // The logo is centred as if it were 864 pixels wide; for example, a 1280-wide window
            // puts it at x = 208.
            tf.spriteBatch.Draw(mxhd, new Vector2((RenderWindowWidth - 864) / 2, 200), Color.White);
            foreach (Button button in buttons)
            {
                button.Draw();
            }
        }

        internal override bool UpdateControls(float deltaTime)
        {
            // While either flag is set, base.UpdateControls is skipped, so further presses are
            // ignored until the new screen is created.
            if (play)
            {
                if (AllMenuSoundsPlayed)
                    tf.Recreate(new ChooseTrack());
            }
            else if (options)
            {
                if (AllMenuSoundsPlayed)
                    tf.Recreate(new Options());
            }
            else
            {
                base.UpdateControls(deltaTime);
            }
            return true;
        }
    }
}
