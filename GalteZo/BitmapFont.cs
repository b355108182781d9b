/*
 * Holds a fixed-size glyph atlas: a texture plus one source rectangle per character code, counted
 * upward from start and looked up through the indexer. BitmapFontReader fills every field except
 * tag, while the full constructor sets every field except texture.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace GalteZo
{
    public class BitmapFont
    {
        public int width;
        public int height;
        public int start;
        public int end;
        public Object tag;
        public Texture2D texture;

        public List<Rectangle> characters;

        public BitmapFont()
        {
        }

        public BitmapFont(int width, int height, int start, int end, Object tag, List<Rectangle> characters)
        {
            this.width = width;
            this.height = height;
            this.start = start;
            this.end = end;
            this.tag = tag;
            this.characters = characters;
        }

        /// <summary>
        /// Finds a glyph by its offset from start. For example, with start 32, 'A' (65) reads
        /// characters[33]. A code below start or past the list's end throws.
        /// </summary>
        public Rectangle this[char c]
        {
            get
            {
                return characters[c - start];
            }
        }

        public int LineSpacing
        {
            get
            {
                // Line height is the 'A' glyph's height plus one pixel, so the font must contain
                // 'A'.
                return this['A'].Height + 1;
            }
        }

        public int CharacterSpacing
        {
            get
            {
                return 0;
            }
        }
    }
}
