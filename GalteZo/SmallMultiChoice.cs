/*
 * A compact MultiChoice that keeps the inherited input handling but draws on a very small
 * background placed 200 pixels right of position. The label is right-aligned to end at x + 180 in
 * GunPlay_Big. The selected choice is centred on the background in GunPlay_Small, with arrows on
 * both sides when focused.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Storage;

namespace GalteZo
{
    class SmallMultiChoice : MultiChoice
    {
        internal SmallMultiChoice(GalteZo tf, string text, Choice[] choices, ChoiceAction choiceAction, int index, bool cycle)
            : base(tf, text, choices, choiceAction, index, cycle)
        {
            // Replaces whichever small or large background the base constructors chose.
            this.background = tf.SafeLoad<Texture2D>("Textures/Interface/button_verysmall");
        }
        internal override void Draw()
        {
            // With factor 0.5, the choice is centred at position.X + 200 + Width / 2, so x is half
            // its width in the small font.
            int x = (int)(tf.TextSize(choices[index].stringBuilder, FontEnum.GunPlay_Small).X / 2.0f);
            float factor = 0.5f;

            if (HasFocus)
            {
                tf.spriteBatch.Draw(background, new Rectangle((int)position.X + 200, (int)position.Y, Width, Height), Color.White);
                tf.spriteBatch.Draw(background, new Rectangle((int)position.X + 200, (int)position.Y, Width, Height), new Color(1, 1, 1, (float)(0.5 * Math.Cos(time * 10.0f) + 0.5f)));
                tf.spriteBatch.Draw(left_arrow, new Rectangle((int)position.X + 200 + (int)(Width * factor) - x - left_arrow.Width - 10, (int)position.Y + 22, left_arrow.Width, left_arrow.Height), Color.White);
                tf.spriteBatch.Draw(right_arrow, new Rectangle((int)position.X + 200 + (int)(Width * factor) + x + 10, (int)position.Y + 22, right_arrow.Width, right_arrow.Height), Color.White);
            }
            else
            {
                tf.spriteBatch.Draw(background, new Rectangle((int)position.X + 200, (int)position.Y, Width, Height), Color.White);
            }

            tf.spriteBatch.End();
            // The label ends at 180, leaving a 20-pixel gap before the background. A 150-pixel
            // label starts 30 pixels from position.X.
            tf.DrawText(stringBuilder, position + new Vector2((int)(180 - tf.TextSize(stringBuilder, FontEnum.GunPlay_Big).X), 15), Color.White, FontEnum.GunPlay_Big, Color.Black, 0, 1);
            tf.FlushText();
            // Drawn 7 pixels lower than the label, at 22, to fit the smaller font, and flushed
            // separately.
            tf.DrawText(choices[index].stringBuilder, position + new Vector2(200 + (int)(Width * factor) - x, 22), Color.Black, FontEnum.GunPlay_Small, Color.Black, 0, 0);
            tf.FlushText();
            tf.spriteBatch.Begin();
        }
    }
}
