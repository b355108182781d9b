/*
 * Draws text and measures it using glyph rectangles from a BitmapFont's texture. DrawText opens a
 * deferred sprite batch on its first call and keeps it open across later calls. Each call queues
 * the shadow pass, then the outline passes, then the text pass, so the text ends up on top. Flush
 * ends the batch, which draws everything queued, and lets the next DrawText open a new one.
 * TextSize and DrawGlyphs step through lines and characters the same way, so a measured size
 * matches what gets drawn.
 */
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GalteZo
{
    // Draws text from the pages of a BitmapFont, batching one textured quad per glyph.
    public class BitmapFontWriter
    {
        private SpriteBatch spriteBatch;
        private bool begun;

        public BitmapFontWriter(GalteZo tf, GraphicsDevice graphicsDevice)
        {
            spriteBatch = new SpriteBatch(graphicsDevice);
        }

        /// <summary>
        /// Width is the widest line, counting the spacing after each glyph, trailing one included.
        /// Height is the line count times LineSpacing. Example: glyphs 10 and 12 wide with spacing
        /// 2 give "ab" a width of 26; "ab\nc" is two lines high. Empty text gives (0, LineSpacing).
        /// </summary>
        public Vector2 TextSize(StringBuilder text, BitmapFont font)
        {
            float width = 0;
            float lineWidth = 0;
            int numLines = 1;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\n')
                {
                    lineWidth = 0;
                    numLines++;
                }
                else if (HasGlyph(font, c))
                {
                    // Characters outside the font's range are skipped and add no width, exactly as
                    // DrawGlyphs skips them.
                    lineWidth += font[c].Width + font.CharacterSpacing;
                    width = MathHelper.Max(width, lineWidth);
                }
            }
            return new Vector2(width, numLines * font.LineSpacing);
        }

        // Queues the glyphs: shadow, then outline, then the text itself; they are drawn at Flush.
        public void DrawText(StringBuilder text, BitmapFont font, Vector3 position, Color color, Color outlineColor, int shadow, int outline)
        {
            // The batch stays open across calls so that many strings are drawn together at Flush.
            if (!begun)
            {
                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
                begun = true;
            }
            if (shadow != 0)
            {
                DrawGlyphs(text, font, position, new Vector2(shadow, shadow), outlineColor);
            }
            if (outline != 0)
            {
                // With outline 2, dx and dy each take -2, 0 and 2. That gives eight copies around
                // the text, with the centre skipped because the final pass draws it.
                for (int dy = -outline; dy <= outline; dy += outline)
                {
                    for (int dx = -outline; dx <= outline; dx += outline)
                    {
                        if (dx != 0 || dy != 0)
                        {
                            DrawGlyphs(text, font, position, new Vector2(dx, dy), outlineColor);
                        }
                    }
                }
            }
            DrawGlyphs(text, font, position, Vector2.Zero, color);
        }

        private void DrawGlyphs(StringBuilder text, BitmapFont font, Vector3 position, Vector2 offset, Color color)
        {
            // Only X and Y place the glyphs; Z is passed to every glyph as its layer depth.
            Vector2 pos = new Vector2(position.X, position.Y) + offset;
            float lineStart = pos.X;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\n')
                {
                    // A newline returns to this pass's own start X, so the offset stays applied on
                    // every line.
                    pos.X = lineStart;
                    pos.Y += font.LineSpacing;
                }
                else if (HasGlyph(font, c))
                {
                    Rectangle r = font[c];
                    spriteBatch.Draw(font.texture, pos, r, color, 0, Vector2.Zero, 1, SpriteEffects.None, position.Z);
                    pos.X += r.Width + font.CharacterSpacing;
                }
            }
        }

        private static bool HasGlyph(BitmapFont font, char c)
        {
            // The subtraction in the second test never runs below start. Example: start 32 with 96
            // characters accepts codes 32 through 127.
            return c >= font.start && c - font.start < font.characters.Count;
        }

        public void Flush()
        {
            // Calling Flush when nothing has begun does nothing, so it can be called once per
            // frame unconditionally.
            if (begun)
            {
                spriteBatch.End();
                begun = false;
            }
        }
    }
}
