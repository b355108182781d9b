// One .xnb file as MonoGame 3.8.3 reads it (blank placeholder content: the game's art is missing).
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Text;

namespace ContentGenerator
{
    sealed class Xnb
    {
        internal const string X = "Microsoft.Xna.Framework.Content.", G = "GalteZo.SkinnedModel.", Game = ", MXHD";

        private readonly List<string> readers;
        private readonly MemoryStream main = new MemoryStream(), shared = new MemoryStream();
        private int numShared;
        internal readonly BinaryWriter W;

        internal Xnb(params string[] readers)
        {
            this.readers = new List<string>(readers);
            W = new BinaryWriter(main);
        }

        // An object read by ReadObject: the 1-based index of its reader, then its payload.
        internal BinaryWriter Obj(string reader)
        {
            int i = readers.IndexOf(reader);
            if (i < 0)
                throw new ArgumentException("reader not listed: " + reader);
            W.Write7BitEncodedInt(i + 1);
            return W;
        }

        internal void Int(int v) { Obj(X + "Int32Reader").Write(v); }
        internal void Bool(bool v) { Obj(X + "BooleanReader").Write(v); }
        internal void Str(string v) { Obj(X + "StringReader").Write(v); }
        internal void Time(double seconds) { Obj(X + "TimeSpanReader").Write(TimeSpan.FromSeconds(seconds).Ticks); }
        internal void Vec(Vector3 v) { Obj(X + "Vector3Reader"); Raw(W, v); }
        internal void Mat(Matrix4x4 m) { Obj(X + "MatrixReader"); Raw(W, m); }

        internal static void Raw(BinaryWriter w, Vector3 v) { w.Write(v.X); w.Write(v.Y); w.Write(v.Z); }

        internal static void Raw(BinaryWriter w, Matrix4x4 m)
        {
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    w.Write(m[r, c]);
        }

        // A reference to a shared resource; its payload goes after the primary object.
        internal void Share(string reader, Action<BinaryWriter> payload)
        {
            W.Write7BitEncodedInt(++numShared);
            BinaryWriter w = new BinaryWriter(shared);
            w.Write7BitEncodedInt(readers.IndexOf(reader) + 1);
            payload(w);
        }

        // Asset names are written in lower case (ContentManager2 asks for them so).
        internal void Save(string root, string asset)
        {
            string path = Path.Combine(root, asset.ToLowerInvariant() + ".xnb");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            MemoryStream body = new MemoryStream();
            BinaryWriter b = new BinaryWriter(body);
            b.Write7BitEncodedInt(readers.Count);
            foreach (string reader in readers)
            {
                b.Write(reader);
                b.Write(0);
            }
            b.Write7BitEncodedInt(numShared);
            b.Write(main.ToArray());
            b.Write(shared.ToArray());
            using (BinaryWriter f = new BinaryWriter(File.Create(path)))
            {
                f.Write(Encoding.ASCII.GetBytes("XNBd"));
                f.Write((byte)5);
                f.Write((byte)0);
                f.Write((int)body.Length + 10);
                f.Write(body.ToArray());
            }
        }
    }
}
