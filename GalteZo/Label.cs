/*
 * Label is a Control that shows its text in a huge font, centred horizontally over its width.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using GalteZo.SkinnedModel;

namespace GalteZo
{
    internal class Label : Control
    {
        internal Label(GalteZo tf, string text)
        {
            this.tf = tf;
            background = tf.SafeLoad<Texture2D>("Textures/Interface/button_small");
            Text = text;
        }

        internal override void Draw()
        {
            // Half the measured text width, subtracted from the centre of Width, centres the
            // string.
            int stringOffset = (int)(tf.TextSize(stringBuilder, FontEnum.GunPlay_Huge).X / 2.0f);
            // Text is drawn outside the sprite batch, which is then restarted with default Begin
            // settings, so callers must have a batch open.
            tf.spriteBatch.End();
            tf.DrawText(stringBuilder, position + new Vector2(Width / 2 - stringOffset, 10.0f), 
                Color.White, FontEnum.GunPlay_Huge, Color.Black, 0, 1);
            tf.FlushText();
            tf.spriteBatch.Begin();
        }
    }
}
