// Placeholder models (the game's art is missing): bike and rider skeletons drawn as one box per frame, animations, track objects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;

namespace ContentGenerator
{
    static class Models
    {
        const string X = Xnb.X, G = Xnb.G, Game = Xnb.Game;

        // A frame: world transform in the rest pose (cm, Z up, the bike faces +Y), and its shape's centre and lengths in the frame's own axes.
        sealed class Bone
        {
            internal string name;
            internal int parent;
            internal Matrix4x4 absolute, local;
            internal Vector3 center, lengths;
        }

        static readonly string[] readers =
        {
            X + "ModelReader", X + "StringReader", X + "Int32Reader", X + "BooleanReader", X + "Vector3Reader", X + "ColorReader", X + "MatrixReader",
            X + "TimeSpanReader", X + "VertexBufferReader", X + "VertexDeclarationReader", X + "IndexBufferReader", X + "EffectMaterialReader",
            X + "DictionaryReader`2[[System.String],[System.Object]]", X + "ExternalReferenceReader",
            G + "ModelInfoReader" + Game, X + "ListReader`1[[Microsoft.Xna.Framework.Matrix, MonoGame.Framework]]", X + "ListReader`1[[System.Int32]]",
            X + "ListReader`1[[GalteZo.SkinnedModel.FrameInfo, MXHD]]", G + "FrameInfoReader" + Game,
            G + "AnimationReader" + Game, X + "ListReader`1[[GalteZo.SkinnedModel.BoneAnimation, MXHD]]", G + "BoneAnimationReader" + Game,
            X + "ListReader`1[[GalteZo.SkinnedModel.Keyframe, MXHD]]", G + "KeyframeReader" + Game,
        };

        internal static void Write(string root)
        {
            List<Bone> bike = Bike(), rider = Rider();
            foreach (string colour in new[] { "Red", "Yellow", "Blue", "Green", "Orange" })
                Model(root, "Models/BikesAndBikers/B_" + colour, bike, true, "models/default_0", "Models/b_" + colour + "_0");
            Model(root, "Models/BikesAndBikers/C_Orange", rider, true, "models/default_0", "Models/C_Orange_0");
            Model(root, "Models/BikesAndBikers/C_Orange_Bot", rider, true, "models/default_0", "Models/C_Orange_0");

            foreach (string name in new[] { "pose0", "Left", "Right", "LeftStop", "RightStop", "stand", "barhop", "Barney", "fishwrap", "splitsX", "splits",
                "lazyboy", "skurfer", "twist", "Doublecancan2", "seatgrab", "superman", "tailgrab", "CliffHanger", "saranwrap", "saranwrap2" })
                Animation(root, "Models/Animations/" + name, rider);

            Model(root, "models/other/arrow", Box("arrow", 40, 80, 10), false, "models/arrow_0", "Textures/Arrow");
            Model(root, "models/other/pilon", Box("pilon", 30, 30, 50), false, "models/default_0", "Textures/wood");
            Model(root, "models/other/barrier", Box("barrier", 200, 20, 100), false, "models/default_0", "Textures/wood");
            Model(root, "models/other/plant", Box("plant", 80, 80, 100), false, "models/default_0", "Textures/wood");
            Model(root, "models/other/sapin", Box("sapin", 300, 300, 800), false, "models/default_0", "Textures/wood");
            Model(root, "models/other/tree2", Box("tree2", 400, 400, 700), false, "models/default_0", "Textures/wood");
            Model(root, "models/other/watertower", Box("watertower", 500, 500, 1500), false, "models/default_0", "Textures/wood");
        }

        static void Add(List<Bone> bones, string name, string parent, Matrix4x4 absolute, Vector3 center, Vector3 lengths)
        {
            int p = bones.FindIndex(b => b.name == parent);
            Matrix4x4 inverse;
            Matrix4x4.Invert(p < 0 ? Matrix4x4.Identity : bones[p].absolute, out inverse);
            bones.Add(new Bone { name = name, parent = p, absolute = absolute, local = absolute * inverse, center = center, lengths = lengths });
        }

        static Matrix4x4 At(float x, float y, float z) { return Matrix4x4.CreateTranslation(x, y, z); }

        // A limb frame at 'from' whose X axis runs to 'to' and whose Y axis is as near as can be to the world's X (the knee hinges about it).
        static Matrix4x4 Along(Vector3 from, Vector3 to)
        {
            Vector3 x = Vector3.Normalize(to - from);
            Vector3 y = Vector3.Normalize(Vector3.UnitX - Vector3.Dot(Vector3.UnitX, x) * x);
            Vector3 z = Vector3.Cross(x, y);
            return new Matrix4x4(x.X, x.Y, x.Z, 0, y.X, y.Y, y.Z, 0, z.X, z.Y, z.Z, 0, from.X, from.Y, from.Z, 1);
        }

        // Ground under the middle of the bike; wheels of radius 43 cm 145 cm apart, handlebar about 1 m high on a fork raked toward the front axle.
        static List<Bone> Bike()
        {
            Matrix4x4 rake = Matrix4x4.CreateRotationX(MathF.Atan2(24.5f, 59));
            List<Bone> b = new List<Bone>();
            // the bike's root 10 cm up, where Bike.Transform places it over the ground: the tyres touch the ground, the bike does not drop
            Add(b, "Dummy_Moto", null, At(0, 0, 10), Vector3.Zero, new Vector3(10));
            // the main frame's bone looks backward: the game takes its Down for the bike's front (Bike.Forward)
            Add(b, "Corps_moto", "Dummy_Moto", Matrix4x4.CreateRotationZ(MathF.PI) * At(0, 0, 75), new Vector3(0, 5, 0), new Vector3(25, 90, 50));
            Add(b, "Rear", "Corps_moto", At(0, -45, 80), new Vector3(0, -20, 14), new Vector3(20, 50, 10));
            Add(b, "FourcheAr", "Corps_moto", At(0, -18, 50), new Vector3(0, -27, -3), new Vector3(20, 60, 8));
            Add(b, "RoueAr", "FourcheAr", At(0, -72.5f, 43), Vector3.Zero, new Vector3(20, 86, 86));
            Add(b, "GuidonFourche", "Corps_moto", rake * At(0, 48, 102), new Vector3(0, 0, -15), new Vector3(80, 10, 30));
            Add(b, "Poign_eG", "GuidonFourche", At(-38, 48, 102), Vector3.Zero, new Vector3(10, 4, 4));
            Add(b, "Poign_eD", "GuidonFourche", At(38, 48, 102), Vector3.Zero, new Vector3(10, 4, 4));
            Add(b, "AmortisseursAv", "GuidonFourche", rake * At(0, 62.7f, 66.6f), new Vector3(0, 0, -12), new Vector3(22, 8, 30));
            Add(b, "RoueAv", "AmortisseursAv", At(0, 72.5f, 43), Vector3.Zero, new Vector3(20, 86, 86));
            return b;
        }

        // The rider stands on the foot pegs holding the grips; Dummy_Motard sits where the bike's Dummy_Moto is.
        static List<Bone> Rider()
        {
            List<Bone> b = new List<Bone>();
            Add(b, "Root", null, Matrix4x4.Identity, Vector3.Zero, new Vector3(10));
            Add(b, "Dummy_Motard", "Root", At(0, 0, 10), Vector3.Zero, new Vector3(10));
            Add(b, "Abdomen", "Dummy_Motard", At(0, -12, 126), new Vector3(0, 2, 4), new Vector3(30, 22, 22));
            Add(b, "Bassin", "Abdomen", At(0, -16, 118), new Vector3(0, 0, -4), new Vector3(34, 22, 20));
            foreach (string side in new[] { "G", "D" })
            {
                float s = side == "G" ? -1 : 1;
                Vector3 hip = new Vector3(12 * s, -16, 114), knee = new Vector3(20 * s, 12, 84), ankle = new Vector3(19 * s, -8, 45);
                Add(b, "Cuisse" + side, "Bassin", Along(hip, knee), new Vector3(21, 0, 0), new Vector3(42, 16, 16));
                Add(b, "Tibia" + side, "Cuisse" + side, Along(knee, ankle), new Vector3(22, 0, 0), new Vector3(44, 12, 12));
                Add(b, "Talon" + side, "Tibia" + side, At(ankle.X, ankle.Y, ankle.Z), new Vector3(0, -3, -2), new Vector3(8));
                Add(b, "Pied" + side, "Talon" + side, At(20 * s, 0, 37), new Vector3(0, 2, 0), new Vector3(7));
            }
            Add(b, "Torse", "Abdomen", At(0, -6, 136), new Vector3(0, 10, 10), new Vector3(38, 26, 34));
            Add(b, "Cou", "Torse", At(0, 14, 156), new Vector3(0, 1, 4), new Vector3(10));
            Add(b, "Tete", "Cou", At(0, 18, 163), new Vector3(0, 3, 11), new Vector3(22, 24, 26));
            foreach (string side in new[] { "G", "D" })
            {
                float s = side == "G" ? -1 : 1;
                Vector3 shoulder = new Vector3(19 * s, 14, 152), elbow = new Vector3(33 * s, 28, 131), hand = new Vector3(36 * s, 48, 103);
                Add(b, "Epaule" + side, "Torse", At(6 * s, 12, 152), new Vector3(7 * s, 0, 0), new Vector3(14, 10, 10));
                Add(b, "Bras" + side, "Epaule" + side, Along(shoulder, elbow), new Vector3(14, 0, 0), new Vector3(29, 10, 10));
                Add(b, "AvBras" + side, "Bras" + side, Along(elbow, hand), new Vector3(17, 0, 0), new Vector3(34, 9, 9));
                Add(b, "Doigt" + side, "AvBras" + side, At(hand.X, hand.Y, hand.Z), new Vector3(0, 3, 0), new Vector3(9));
            }
            return b;
        }

        // A track object: one frame and one box standing on the ground.
        static List<Bone> Box(string name, float x, float y, float z)
        {
            List<Bone> b = new List<Bone>();
            Add(b, name, null, Matrix4x4.Identity, new Vector3(0, 0, z / 2), new Vector3(x, y, z));
            return b;
        }

        static void Bones(Xnb xnb, List<Bone> bones)
        {
            BinaryWriter w = xnb.W;
            w.Write((uint)bones.Count);
            foreach (Bone bone in bones)
            {
                xnb.Str(bone.name);
                Xnb.Raw(w, bone.local);
            }
            for (int i = 0; i < bones.Count; i++)
            {
                w.Write((byte)(bones[i].parent + 1));
                List<int> children = new List<int>();
                for (int j = 0; j < bones.Count; j++)
                    if (bones[j].parent == i)
                        children.Add(j);
                w.Write((uint)children.Count);
                foreach (int child in children)
                    w.Write((byte)(child + 1));
            }
        }

        // One mesh (Tag = bone 0) of one part: a box per frame with a shape, skinned to that frame; its material is the effect with the texture.
        static void Model(string root, string name, List<Bone> bones, bool skinned, string effect, string texture)
        {
            MemoryStream vertices = new MemoryStream();
            BinaryWriter v = new BinaryWriter(vertices);
            List<ushort> indices = new List<ushort>();
            Vector3 min = new Vector3(float.MaxValue), max = new Vector3(float.MinValue);
            int numVertices = 0;
            for (int i = 0; i < bones.Count; i++)
            {
                if (bones[i].name == "Root" || bones[i].name.StartsWith("Dummy"))
                    continue;
                foreach (Vector3 n in new[] { Vector3.UnitX, -Vector3.UnitX, Vector3.UnitY, -Vector3.UnitY, Vector3.UnitZ, -Vector3.UnitZ })
                {
                    Vector3 u = new Vector3(n.Y, n.Z, n.X), t = Vector3.Cross(n, u);
                    foreach (int k in new[] { 0, 2, 1, 0, 3, 2 })
                        indices.Add((ushort)(numVertices + k));
                    for (int k = 0; k < 4; k++)
                    {
                        float su = k == 1 || k == 2 ? 1 : -1, st = k >= 2 ? 1 : -1;
                        Vector3 p = Vector3.Transform(bones[i].center + (n + su * u + st * t) * bones[i].lengths / 2, bones[i].absolute);
                        min = Vector3.Min(min, p);
                        max = Vector3.Max(max, p);
                        Xnb.Raw(v, p);
                        Xnb.Raw(v, Vector3.TransformNormal(n, bones[i].absolute));
                        v.Write(su / 2 + 0.5f);
                        v.Write(st / 2 + 0.5f);
                        if (skinned)
                        {
                            v.Write(new byte[] { (byte)i, 0, 0, 0 });
                            v.Write(1f);
                            v.Write(0f);
                            v.Write(0f);
                            v.Write(0f);
                        }
                        numVertices++;
                    }
                }
            }

            Xnb xnb = new Xnb(readers);
            BinaryWriter w = xnb.Obj(X + "ModelReader");
            Bones(xnb, bones);
            w.Write(1);
            xnb.Str(Path.GetFileName(name));
            w.Write((byte)1);
            Xnb.Raw(w, (min + max) / 2);
            w.Write((max - min).Length() / 2);
            xnb.Int(0);
            w.Write(1);
            w.Write(0);
            w.Write(numVertices);
            w.Write(0);
            w.Write(indices.Count / 3);
            w.Write7BitEncodedInt(0);
            xnb.Share(X + "VertexBufferReader", b =>
            {
                int[][] elements = { new[] { 0, 2, 0 }, new[] { 12, 2, 3 }, new[] { 24, 1, 2 }, new[] { 32, 5, 6 }, new[] { 36, 3, 7 } };
                int count = skinned ? 5 : 3;
                b.Write(skinned ? 52 : 32);
                b.Write(count);
                for (int e = 0; e < count; e++)
                {
                    b.Write(elements[e][0]);
                    b.Write(elements[e][1]);
                    b.Write(elements[e][2]);
                    b.Write(0);
                }
                b.Write((uint)numVertices);
                b.Write(vertices.ToArray());
            });
            xnb.Share(X + "IndexBufferReader", b =>
            {
                b.Write(true);
                b.Write(indices.Count * 2);
                foreach (ushort index in indices)
                    b.Write(index);
            });
            // The material's effect and texture are other assets, named relative to the model's folder (two below the root).
            xnb.Share(X + "EffectMaterialReader", b =>
            {
                b.Write("../../" + effect);
                b.Write7BitEncodedInt(Array.IndexOf(readers, X + "DictionaryReader`2[[System.String],[System.Object]]") + 1);
                b.Write(1);
                b.Write7BitEncodedInt(Array.IndexOf(readers, X + "StringReader") + 1);
                b.Write("Texture");
                b.Write7BitEncodedInt(Array.IndexOf(readers, X + "ExternalReferenceReader") + 1);
                b.Write("../../" + texture);
            });
            w.Write((byte)1);

            xnb.Obj(G + "ModelInfoReader" + Game);
            xnb.Obj(X + "ListReader`1[[Microsoft.Xna.Framework.Matrix, MonoGame.Framework]]").Write(bones.Count);
            bones.ForEach(bone => Xnb.Raw(w, bone.local));
            xnb.Obj(X + "ListReader`1[[Microsoft.Xna.Framework.Matrix, MonoGame.Framework]]").Write(bones.Count);
            bones.ForEach(bone => Xnb.Raw(w, bone.absolute));
            xnb.Obj(X + "ListReader`1[[System.Int32]]").Write(bones.Count);
            bones.ForEach(bone => w.Write(bone.parent));
            xnb.Obj(X + "ListReader`1[[GalteZo.SkinnedModel.FrameInfo, MXHD]]").Write(bones.Count);
            for (int i = 0; i < bones.Count; i++)
            {
                xnb.Obj(G + "FrameInfoReader" + Game);
                xnb.Bool(false);
                for (int type = 0; type < 4; type++)
                {
                    xnb.Vec(bones[i].center);
                    xnb.Vec(bones[i].lengths);
                }
                xnb.Str(bones[i].name);
                xnb.Int(i);
                xnb.Bool(false);
            }
            xnb.Bool(skinned);
            xnb.Bool(false);
            xnb.Obj(X + "ColorReader").Write(0xFFFFFFFF);
            xnb.Save(root, name);
        }

        // An animation of the rider: every frame keeps its rest pose, with keyframes at 0 and 1 s. The root's keyframes are mirrored
        // in Z because AddAnimation mirrors bone 0 before building the poses.
        static void Animation(string root, string name, List<Bone> rider)
        {
            Xnb xnb = new Xnb(readers);
            BinaryWriter w = xnb.Obj(X + "ModelReader");
            w.Write(1u);
            xnb.Str("root");
            Xnb.Raw(w, Matrix4x4.Identity);
            w.Write((byte)0);
            w.Write(0u);
            w.Write(0);
            w.Write((byte)1);

            xnb.Obj(G + "AnimationReader" + Game);
            xnb.Time(1);
            xnb.Obj(X + "ListReader`1[[GalteZo.SkinnedModel.BoneAnimation, MXHD]]").Write(rider.Count);
            for (int i = 0; i < rider.Count; i++)
            {
                xnb.Obj(G + "BoneAnimationReader" + Game);
                xnb.Str(rider[i].name);
                xnb.Obj(X + "ListReader`1[[GalteZo.SkinnedModel.Keyframe, MXHD]]").Write(2);
                for (int key = 0; key < 2; key++)
                {
                    xnb.Int(i);
                    xnb.Time(key);
                    xnb.Mat(i == 0 ? Matrix4x4.CreateScale(1, 1, -1) : rider[i].local);
                }
            }
            xnb.Save(root, name);
        }
    }
}
