// Writes blank placeholder content because the game's art is missing: every asset the game loads, as .xnb under the folder given.
using System;
using System.Collections.Generic;
using System.IO;

namespace ContentGenerator
{
    public static class Program
    {
        const string X = Xnb.X, G = Xnb.G, Game = Xnb.Game;

        public static void Main(string[] args)
        {
            string root = args[0];
            foreach (string name in new[] { "Particles", "CustomSprite", "Immediate", "bitmapfont", "DirtBike", "Terrain", "SkyBox", "models/default_0", "models/arrow_0" })
                Effect(root, name);

            foreach (string name in new[] { "Consolas9", "digital7_22", "digital7_33", "GunPlay22", "GunPlay32", "GunPlay72", "Eurostile14", "Eurostile22", "Eurostile33" })
                Font(root, name, int.Parse(name.Substring(name.TrimEnd("0123456789".ToCharArray()).Length)));

            // Menu backgrounds are dark so that the text drawn over them stays readable; everything else is white unless named here.
            // screen2 is the frame the choose-track, bike and biker menus draw over their 3D view and track pictures: see-through.
            uint dark = 0xFF3C2828, button = 0xFF6E5A5A;
            Dictionary<string, uint> colours = new Dictionary<string, uint>
            {
                ["screen1"] = dark, ["screen2"] = 0, ["options"] = dark, ["credits"] = dark, ["warning"] = dark, ["drasalor"] = dark,
                ["bike_background"] = dark, ["loading"] = dark, ["button_small"] = button, ["button_large"] = button, ["button_verysmall"] = button,
                ["mxhd"] = 0xFF0080FF, ["locked"] = 0xFF0000C0, ["sky"] = 0xFFEBCE87, ["ground"] = 0xFF2D5A8B, ["wood"] = 0xFF136985,
                ["c_red"] = 0xFF0000FF, ["c_yellow"] = 0xFF00FFFF, ["c_blue"] = 0xFFFF0000, ["c_green"] = 0xFF00FF00, ["c_orange_0"] = 0xFF0080FF,
                ["b_red_0"] = 0xFF0000FF, ["b_yellow_0"] = 0xFF00FFFF, ["b_blue_0"] = 0xFFFF0000, ["b_green_0"] = 0xFF00FF00, ["b_orange_0"] = 0xFF0080FF,
            };
            // Interface pictures keep the sizes the menus are laid out for (1280x720 screen).
            var screen = (1280, 720);
            var sizes = new Dictionary<string, (int X, int Y)>
            {
                ["screen1"] = screen, ["screen2"] = screen, ["options"] = screen, ["credits"] = screen, ["warning"] = screen, ["drasalor"] = screen,
                ["bike_background"] = screen, ["loading"] = screen, ["button_large"] = (420, 64), ["button_small"] = (320, 64),
                ["button_verysmall"] = (200, 48), ["mxhd"] = (864, 160), ["left_arrow"] = (24, 24), ["right_arrow"] = (24, 24),
                ["locked"] = (270, 180), ["speed"] = (380, 100), ["1st"] = (256, 128), ["2nd"] = (256, 128),
                ["3rd"] = (256, 128), ["4th"] = (256, 128), ["go"] = (256, 256), ["1"] = (256, 256),
                ["2"] = (256, 256), ["3"] = (256, 256),
            };
            foreach (string track in new[] { "countryside", "oasis", "kheops", "rodeo", "saguaro" })
                sizes[track] = (270, 180);
            List<string> textures = new List<string> { "AlphaMap", "Arrow", "respire_hf", "detail", "detail.jpg", "Particle", "ground", "sky", "wood" };
            textures = textures.ConvertAll(t => "Textures/" + t);
            foreach (string t in new[] { "options", "screen1", "mxhd", "screen2", "bike_background", "Locked", "button_small", "button_large", "Left_arrow", "right_arrow",
                "button_verysmall", "credits", "DrasaLor", "warning", "loading", "speed", "1st", "2nd", "3rd", "4th", "Go", "1", "2", "3" })
                textures.Add("Textures/Interface/" + t);
            foreach (string track in new[] { "CountrySide", "Oasis", "Kheops", "Rodeo", "Saguaro" })
                textures.Add("Textures/Captures/" + track);
            foreach (string t in new[] { "C_Red", "C_Yellow", "C_Blue", "C_Green", "C_Orange_0", "b_red_0", "b_wheel_0", "b_yellow_0", "b_blue_0", "b_green_0", "b_orange_0" })
                textures.Add("Models/" + t);
            foreach (string name in textures)
            {
                uint colour;
                if (!colours.TryGetValue(Path.GetFileName(name).ToLowerInvariant(), out colour))
                    colour = 0xFFFFFFFF;
                (int X, int Y) size;
                if (!sizes.TryGetValue(Path.GetFileName(name).ToLowerInvariant(), out size))
                    size = (4, 4);
                Texture(root, name, size.X, size.Y, Fill(size.X, size.Y, colour));
            }
            Cube(root, "Textures/SkyBoxes/Snow", 0xFFEBCE87);

            List<string> sounds = new List<string> { "Interface/MultiChoice_ChangeValue_Small", "Interface/MultiChoice_ChangeValue_Small2", "Interface/MultiChoice_ChangeValue_Big",
                "Interface/Menu_ChangeFocus", "Interface/MXHD_Logo", "Voice/CheckPoint ! A", "Voice/Make your choice A", "Voice/Make your choice B", "Voice/Select your bike A",
                "Voice/Select your track A", "Voice/Congratulations B", "Voice/Go", "Voice/1", "Voice/2", "Voice/3" };
            foreach (string name in new[] { "Red", "Yellow", "Blue", "Green", "Orange", "Oasis", "Kheops", "CountrySide", "Rodeo", "Saguaro" })
                sounds.Add("Voice/" + name + " A");
            for (char letter = 'A'; letter <= 'H'; letter++)
                sounds.Add("Voice/Argh ! " + letter);
            for (char letter = 'A'; letter <= 'C'; letter++)
                sounds.Add("Voice/Gentlemen this is your final lap " + letter);
            for (int rank = 1; rank <= 4; rank++)
                sounds.Add("Voice/You placed " + rank + " A");
            for (int rank = 1; rank <= 4; rank++)
                sounds.Add("Voice/You placed " + rank + " B");
            foreach (string name in sounds)
                SoundEffect(root, "Sound/" + name);
            foreach (string name in new[] { "LowRev4", "LowAccFast", "HighAcc2", "HighAcc3", "HighAcc4", "HighAcc5", "MedCruise" })
                EngineSound(root, "Sound/" + name);
            foreach (string name in new[] { "Dirty lifestyle", "Motocrosser" })
                Song(root, "Sound/Music/" + name);

            Models.Write(root);

            // Written last: the build takes this file's date as the date of the whole content.
            using (Stream ogg = typeof(Program).Assembly.GetManifestResourceStream("silence.ogg"), file = File.Create(Path.Combine(root, "silence.ogg")))
                ogg.CopyTo(file);
        }

        internal static byte[] Fill(int width, int height, uint abgr)
        {
            byte[] pixels = new byte[width * height * 4];
            for (int i = 0; i < pixels.Length; i += 4)
                BitConverter.TryWriteBytes(new Span<byte>(pixels, i, 4), abgr);
            return pixels;
        }

        // SurfaceFormat.Color (bytes R, G, B, A), one mip level.
        static void Texture(string root, string name, int width, int height, byte[] pixels)
        {
            Xnb xnb = new Xnb(X + "Texture2DReader");
            BinaryWriter w = xnb.Obj(X + "Texture2DReader");
            w.Write(0);
            w.Write(width);
            w.Write(height);
            w.Write(1);
            w.Write(pixels.Length);
            w.Write(pixels);
            xnb.Save(root, name);
        }

        static void Cube(string root, string name, uint abgr)
        {
            Xnb xnb = new Xnb(X + "TextureCubeReader");
            BinaryWriter w = xnb.Obj(X + "TextureCubeReader");
            w.Write(0);
            w.Write(4);
            w.Write(1);
            for (int face = 0; face < 6; face++)
            {
                w.Write(4 * 4 * 4);
                w.Write(Fill(4, 4, abgr));
            }
            xnb.Save(root, name);
        }

        // A BitmapFont whose glyphs are plain boxes on a page of two cells: the box, and an empty cell for the space.
        static void Font(string root, string name, int points)
        {
            int height = points * 4 / 3 + 2, width = height * 11 / 20 + 1;
            byte[] page = new byte[2 * width * height * 4];
            for (int y = height / 4; y < height - 1; y++)
                for (int x = 1; x < width - 1; x++)
                    BitConverter.TryWriteBytes(new Span<byte>(page, (y * 2 * width + x) * 4, 4), 0xFFFFFFFF);
            Texture(root, "Fonts/" + name + "_0", 2 * width, height, page);

            Xnb xnb = new Xnb(G + "BitmapFontReader" + Game, X + "Int32Reader", X + "ListReader`1[[Microsoft.Xna.Framework.Rectangle, MonoGame.Framework]]", X + "RectangleReader");
            xnb.Obj(G + "BitmapFontReader" + Game);
            xnb.Int(0);
            xnb.Int(255);
            xnb.Int(width);
            xnb.Int(height);
            xnb.W.Write(name.ToLowerInvariant() + "_0");
            BinaryWriter w = xnb.Obj(X + "ListReader`1[[Microsoft.Xna.Framework.Rectangle, MonoGame.Framework]]");
            w.Write(256);
            for (int c = 0; c < 256; c++)
            {
                w.Write(c == ' ' ? width : 0);
                w.Write(0);
                w.Write(width);
                w.Write(height);
            }
            xnb.Save(root, "Fonts/" + name);
        }

        // 100 ms of silence, 16-bit mono PCM at 22050 Hz.
        static void SoundEffect(string root, string name)
        {
            Xnb xnb = new Xnb(X + "SoundEffectReader");
            BinaryWriter w = xnb.Obj(X + "SoundEffectReader");
            w.Write(18);
            w.Write((short)1);
            w.Write((short)1);
            w.Write(22050);
            w.Write(44100);
            w.Write((short)2);
            w.Write((short)16);
            w.Write((short)0);
            w.Write(4410);
            w.Write(new byte[4410]);
            w.Write(0);
            w.Write(2205);
            w.Write(100);
            xnb.Save(root, name);
        }

        // The game's own GalteZo.Sound (engine loops): 100 ms of silence, 22050 Hz mono 16-bit.
        static void EngineSound(string root, string name)
        {
            Xnb xnb = new Xnb(G + "WindowsSoundReader" + Game, X + "Int32Reader", X + "StringReader", X + "ArrayReader`1[[System.Byte]]", X + "ByteReader");
            xnb.Obj(G + "WindowsSoundReader" + Game);
            xnb.Int(22050);
            xnb.Int(1);
            xnb.Int(2);
            xnb.Str(Path.GetFileName(name));
            BinaryWriter w = xnb.Obj(X + "ArrayReader`1[[System.Byte]]");
            w.Write(4410);
            w.Write(new byte[4410]);
            xnb.Save(root, name);
        }

        // Every song is the shared silent silence.ogg at the root (songs sit two folders down, in sound/music).
        static void Song(string root, string name)
        {
            Xnb xnb = new Xnb(X + "SongReader", X + "Int32Reader");
            xnb.Obj(X + "SongReader").Write("../../silence.ogg");
            xnb.Int(1000);
            xnb.Save(root, name);
        }

        internal static void EffectPayload(BinaryWriter w, string name)
        {
            byte[] mgfx = Effects.Build(name);
            w.Write(mgfx.Length);
            w.Write(mgfx);
        }

        static void Effect(string root, string name)
        {
            Xnb xnb = new Xnb(X + "EffectReader");
            EffectPayload(xnb.Obj(X + "EffectReader"), name);
            xnb.Save(root, name);
        }
    }
}
