/*
 * A menu button that runs its ButtonAction when A or Start is newly pressed on the gamepad, and
 * draws itself with a small or large background texture. Input is read only while tf.HasFocus is
 * true. UpdateControls returns whether the action ran. Draw expects an open sprite batch: it ends
 * the batch to draw the centred label through tf's text path, flushes it, and begins the batch
 * again. The focused look layers a pulsing copy of the background and a right arrow beside the
 * label.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;

namespace GalteZo
{
    class Button : Control
    {
        protected Texture2D left_arrow;
        protected Texture2D right_arrow;
        internal bool HasFocus = false;
        

        ButtonAction buttonAction;

        internal Button(GalteZo tf, string text, ButtonAction buttonAction, bool large)
        {
            if (!large)
                this.background = tf.SafeLoad<Texture2D>("Textures/Interface/button_small");
            else
                this.background = tf.SafeLoad<Texture2D>("Textures/Interface/button_large");
            this.tf = tf;
            this.buttonAction = buttonAction;
            this.left_arrow = tf.SafeLoad<Texture2D>("Textures/Interface/Left_arrow");
            this.right_arrow = tf.SafeLoad<Texture2D>("Textures/Interface/right_arrow");
            Text = text;
        }
        internal virtual bool UpdateControls(float deltaTime)
        {
            // Starting from GamePadState2.Empty and reading the real pad only under tf.HasFocus
            // means input is taken only in that state.
            GamePadState2 gamePad = GamePadState2.Empty;
            if (tf.HasFocus)
                gamePad = tf.GamePad2.GetState();

            if (gamePad.IsButtonJustPressed(Buttons2.A) || gamePad.IsButtonJustPressed(Buttons2.Start))
            {
                buttonAction();
                // True tells the caller that the action ran this update; every other path returns
                // false.
                return true;
            }
            return false;
        }
        internal override void Draw()
        {
            // x is half the label's pixel width in GunPlay_Big, so the label starts at Width / 2 -
            // x and sits centred. For Width 300 and a 120-pixel label, x is 60 and the text starts
            // 90 pixels in.
            int x = (int)(tf.TextSize(stringBuilder, FontEnum.GunPlay_Big).X / 2.0f);

            if (HasFocus)
            {
                tf.spriteBatch.Draw(background, new Rectangle((int)position.X, (int)position.Y, Width, Height), Color.White);
                // The overlay alpha is 0.5 * cos(10 * time) + 0.5, so it swings between 0 and 1
                // with a period of 2π/10, about 0.63 units of time, which makes the focused button
                // pulse.
                tf.spriteBatch.Draw(background, new Rectangle((int)position.X, (int)position.Y, Width, Height), new Color(1, 1, 1, (float)(0.5 * Math.Cos(time * 10.0f) + 0.5f)));
                // The arrow's right edge sits 10 pixels left of the label's left edge (Width / 2 -
                // x), 21 pixels below the top.
                tf.spriteBatch.Draw(right_arrow, new Rectangle((int)position.X + Width / 2 - x - right_arrow.Width - 10, (int)position.Y + 21, right_arrow.Width, right_arrow.Height), Color.White);
            }
            else
            {
                tf.spriteBatch.Draw(background, new Rectangle((int)position.X, (int)position.Y, Width, Height), Color.White);
            }

            // The batch is ended before the text is drawn and begun again afterwards, because
            // DrawText and FlushText render outside it. Begin is called without arguments, so any
            // settings the caller used for its own Begin are not restored.
            tf.spriteBatch.End();
            tf.DrawText(stringBuilder, position + new Vector2(Width / 2 - x, 15), Color.Black, FontEnum.GunPlay_Big, Color.Black, 0, 0);
            tf.FlushText();
            tf.spriteBatch.Begin();
        }
    }
}
