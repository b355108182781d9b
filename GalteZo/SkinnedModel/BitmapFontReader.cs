/*
 * Builds a BitmapFont from compiled content by reading start, end, width and height, then the
 * texture as an external reference, then the glyph rectangles. The writer must use the same order,
 * and tag stays null.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace GalteZo.SkinnedModel
{
    public class BitmapFontReader : ContentTypeReader<BitmapFont>
    {
        protected override BitmapFont Read(ContentReader input, BitmapFont existingInstance)
        {
            BitmapFont bitmapFont = new BitmapFont();
            bitmapFont.start = input.ReadObject<int>();
            bitmapFont.end = input.ReadObject<int>();
            bitmapFont.width = input.ReadObject<int>();
            bitmapFont.height = input.ReadObject<int>();
            bitmapFont.texture = input.ReadExternalReference<Texture2D>();
            // The first rectangle belongs to character code start, because the indexer subtracts
            // start.
            bitmapFont.characters = input.ReadObject<List<Microsoft.Xna.Framework.Rectangle>>();

            return bitmapFont;
        }
    }
}
