// Writes plain placeholder shaders as MGFX effects (MonoGame 3.8.3, OpenGL profile) because the game's own effects are missing; only DirtBike's height techniques compute for real.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ContentGenerator
{
    static class Effects
    {
        // class: 0 scalar, 1 vector, 2 matrix, 3 object; type: 1 bool, 3 float, 7 Texture2D, 9 TextureCube; Count: array length (0 = not an array).
        record Param(string Name, byte Class, byte Type, byte Rows, byte Cols, int Count, float Default)
        {
            internal int Vec4s => (Class == 2 ? Cols : 1) * Math.Max(Count, 1);
        }

        // Uses: the parameters read, in order (a sampler may carry its state: ":pc" point clamp, ":lc" linear clamp, ":lw" linear wrap); Inputs: vertex elements.
        record Shader(bool Vertex, string Uses, string Inputs, string Body);

        // Every parameter any of the game's effects is given, in every effect: a missing one is a NullReferenceException in the game.
        static readonly Param[] Params = ParamList();

        static Param[] ParamList()
        {
            var list = new List<Param>();
            void Add(string names, byte cls, byte type, byte rows, byte cols, int count = 0, float def = 0)
            {
                foreach (string n in names.Split(' '))
                {
                    list.Add(new Param(n, cls, type, rows, cols, count, def));
                }
            }
            Add("World View Projection ViewProjection WorldViewProj MatrixTransform", 2, 3, 4, 4);
            Add("LightViewProjMatrix", 2, 3, 4, 4, 2);
            Add("Bones", 2, 3, 4, 3, 72);
            Add("ViewportSize WindowPos WindowSize TerrainLength HeightOffset Start NodeLength NodeLengthUV0 NodeLengthUV1", 1, 3, 1, 2);
            Add("AmbientLightColor Light1Direction Light1Color", 1, 3, 1, 3);
            Add("diffuseTable sizeTimeTable", 1, 3, 1, 4, 10);
            Add("HeightMapUnitHeight SkidMarkUnitLength SkidMarkUnitOffset SkidMarkTextureSize ShadowBias ShadowSmooth FilterWidth", 0, 3, 1, 1);
            Add("AlphaMultiplier ColorMultiplier Scale", 0, 3, 1, 1, 0, 1);
            Add("ShadowMapSize", 0, 3, 1, 1, 2);
            Add("particlesVelocityRotation ReceiveDynamicShadow ReceiveStaticShadow", 0, 1, 1, 1);
            Add("Texture TextureSingle ShadowTexture AlphaTexture DetailTexture ShadowMap0 ShadowMap1 TrackTextureH TrackTextureHS PerimeterTextureH PerimeterTextureHS " +
                "tileTexture heightTexture0 heightTexture1 mainTexture0 mainTexture1 shadowTexture0 shadowTexture1 skidMarkInfo", 3, 7, 0, 0);
            Add("skyBoxTexture", 3, 9, 0, 0);
            return list.ToArray();
        }

        // Matrices arrive transposed: m[0..3] are the columns of the XNA matrix, so a row vector times the matrix is four dot products.
        // CORNER moves a value interpolated at the pixel centre to the pixel's lower-left world corner (-half a node in x and y), where the heightfield's nodes lie.
        const string Prologue = "#ifdef GL_ES\nprecision highp float;\nprecision mediump int;\n#endif\n" +
            "#define MUL(p, m) vec4(dot(p, m[0]), dot(p, m[1]), dot(p, m[2]), dot(p, m[3]))\n" +
            "#define CORNER(q) ((q) - 0.5 * sign(dFdx(v1.x)) * dFdx(q) - 0.5 * sign(dFdy(v1.y)) * dFdy(q))\n";
        const string PosFixup = "gl_Position.y = gl_Position.y * posFixup.y;\ngl_Position.xy += posFixup.zw * gl_Position.ww;\ngl_Position.z = gl_Position.z * 2.0 - gl_Position.w;\n";
        const string Height = "gl_FragColor = vec4(h, h, h, 1.0);\n";
        const string MapWindow = "vec2 w = (v2.xy - WindowPos.xy) / WindowSize.xy;\n" +
            "float m = AlphaMultiplier.x * (w.x >= 0.0 && w.y >= 0.0 && w.x <= 1.0 && w.y <= 1.0 ? texture2D(AlphaTexture, w).r : 0.0);\n";
        const string ModelTail = "gl_Position = MUL(p, ViewProjection);\nv0 = a_TEXCOORD0;\nv2 = gl_Position;\n";
        const string Skin = "#define SKIN(i, w) (w) * vec3(dot(a_POSITION0, Bones[int(i) * 3]), dot(a_POSITION0, Bones[int(i) * 3 + 1]), dot(a_POSITION0, Bones[int(i) * 3 + 2]))\n";

        static Shader VS(string uses, string inputs, string body) => new Shader(true, uses, inputs, body);
        static Shader PS(string uses, string body) => new Shader(false, uses, "", body);

        static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>
        {
            // DirtBike: v1 = world position (z = height in cm), v2.xy = texture coordinate of this pixel in a render target covering the terrain.
            ["track"] = VS("ViewProjection", "POSITION0 COLOR0",
                "gl_Position = MUL(a_POSITION0, ViewProjection);\nv0 = a_COLOR0;\nv1 = a_POSITION0;\n" +
                "v2 = vec4(0.5 + 0.5 * gl_Position.x / gl_Position.w, 0.5 - 0.5 * gl_Position.y / gl_Position.w, 0.0, 0.0);\n"),
            ["premultiplied"] = PS("", "gl_FragColor = vec4(v0.rgb * v0.a, v0.a);\n"),
            // Track geometry blended by its vertex alpha over the terrain: the .tra's height map (grey level x HeightMapUnitHeight, 0 without one),
            // which fades near the borders to the perimeter's heights so that the ground is continuous where the perimeter's tiles begin.
            ["trackH"] = PS("TrackTextureH:lc PerimeterTextureHS:pc HeightMapUnitHeight",
                "vec2 b = min(v2.xy, 1.0 - v2.xy);\nfloat terrain = mix(texture2D(PerimeterTextureHS, v2.xy).r, dot(texture2D(TrackTextureH, v2.xy).rgb, vec3(1.0 / 3.0)) * HeightMapUnitHeight.x, " +
                "clamp(min(b.x, b.y) * 16.0, 0.0, 1.0));\nvec2 ha = CORNER(vec2(v1.z, v0.a));\nfloat h = mix(terrain, ha.x, clamp(ha.y, 0.0, 1.0));\n" + Height),
            ["perimeterH"] = PS("PerimeterTextureH:lc HeightMapUnitHeight", "float h = dot(texture2D(PerimeterTextureH, v2.xy).rgb, vec3(1.0 / 3.0)) * HeightMapUnitHeight.x;\n" + Height),
            // Track geometry blended by its vertex alpha over the previous pass's heights.
            ["trackHS"] = PS("TrackTextureHS:pc",
                "vec2 ha = CORNER(vec2(v1.z, v0.a));\nfloat h = mix(texture2D(TrackTextureHS, v2.xy).r, ha.x, clamp(ha.y, 0.0, 1.0));\n" + Height),
            // 3x3 binomial blur; the texel size is the pixel step of the texture coordinate (render target and texture have the same size).
            ["smoothHS"] = PS("TrackTextureHS:pc",
                "vec2 d = vec2(abs(dFdx(v2.x)), abs(dFdy(v2.y)));\nfloat h = 0.0;\n" +
                "for (int y = -1; y <= 1; y++)\nfor (int x = -1; x <= 1; x++)\n" +
                "h += texture2D(TrackTextureHS, v2.xy + vec2(float(x), float(y)) * d).r * (2.0 - abs(float(x))) * (2.0 - abs(float(y))) / 16.0;\n" + Height),
            // Makes the perimeter tile seamlessly: within an eighth of the side from a border it fades to the average with its mirror image:
            // the first and last rows and columns become equal, so the heights are continuous across the seams.
            ["wrapH"] = PS("PerimeterTextureHS:pc",
                "vec2 b = min(v2.xy, 1.0 - v2.xy) - 0.5 * vec2(abs(dFdx(v2.x)), abs(dFdy(v2.y)));\nvec2 w = 0.5 * clamp(1.0 - b * 8.0, 0.0, 1.0);\nvec2 m = 1.0 - v2.xy;\n" +
                "float h = mix(mix(texture2D(PerimeterTextureHS, v2.xy).r, texture2D(PerimeterTextureHS, vec2(m.x, v2.y)).r, w.x),\n" +
                "mix(texture2D(PerimeterTextureHS, vec2(v2.x, m.y)).r, texture2D(PerimeterTextureHS, m).r, w.x), w.y);\n" + Height),
            // Row r of the result is row N-1-r of the heights: row y of the array read back is then world y.
            ["flipH"] = PS("TrackTextureHS:pc", "float h = texture2D(TrackTextureHS, vec2(v2.x, 1.0 - v2.y)).r;\n" + Height),

            // Terrain: flat, since its heights are in textures and there is no vertex texture fetch on DesktopGL. The block's grid is laid transposed (yx):
            // its triangles, counterclockwise in (x, y), then turn clockwise seen from above, the side the game's culling keeps.
            ["terrain"] = VS("ViewProjection Start Scale NodeLength", "POSITION0",
                "v1 = vec4((Start.xy + a_POSITION0.yx * Scale.x) * NodeLength.xy, a_POSITION0.z * NodeLength.x, 1.0);\ngl_Position = MUL(v1, ViewProjection);\nv2 = gl_Position;\n"),
            ["terrainColor"] = PS("mainTexture0:lw mainTexture1:lw TerrainLength",
                "vec2 uv = v1.xy / TerrainLength.xy;\nbool inside = uv.x >= 0.0 && uv.y >= 0.0 && uv.x < 1.0 && uv.y < 1.0;\n" +
                "gl_FragColor = vec4(inside ? texture2D(mainTexture0, vec2(uv.x, -uv.y)).rgb : texture2D(mainTexture1, vec2(uv.x, -uv.y)).rgb, 1.0);\n"),
            ["depth"] = PS("", "float z = v2.z / v2.w;\ngl_FragColor = vec4(z, z, z, 1.0);\n"),
            ["fullScreen"] = VS("", "POSITION0 TEXCOORD0", "gl_Position = a_POSITION0;\nv0 = a_TEXCOORD0;\n"),
            ["white"] = PS("", "gl_FragColor = vec4(1.0);\n"),
            // Skid marks: their positions are in a texture the vertex shader cannot read here, so they are left outside the view.
            ["skidMark"] = VS("", "POSITION0", "gl_Position = vec4(2.0, 2.0, 2.0, 1.0) + 0.0 * a_POSITION0;\n"),
            ["black"] = PS("", "gl_FragColor = vec4(0.0);\n"),

            // Particles: one quad per instance around the particle, size and colour interpolated in the key tables by the particle's age.
            ["particles"] = VS("World View Projection diffuseTable sizeTimeTable", "TEXCOORD2 POSITION0 TEXCOORD1",
                "float t = a_TEXCOORD1.x;\nv0 = diffuseTable[0];\nfloat size = sizeTimeTable[0].x;\n" +
                "for (int i = 1; i < 10; i++)\nif (t > sizeTimeTable[i - 1].y && sizeTimeTable[i].y > sizeTimeTable[i - 1].y)\n" +
                "{\nfloat f = clamp((t - sizeTimeTable[i - 1].y) / (sizeTimeTable[i].y - sizeTimeTable[i - 1].y), 0.0, 1.0);\n" +
                "v0 = mix(diffuseTable[i - 1], diffuseTable[i], f);\nsize = mix(sizeTimeTable[i - 1].x, sizeTimeTable[i].x, f);\n}\n" +
                "float c = a_TEXCOORD2.x;\nvec2 o = vec2(c == 1.0 || c == 2.0 ? 1.0 : -1.0, c >= 2.0 ? 1.0 : -1.0);\n" +
                "float s = sin(a_TEXCOORD1.y), k = cos(a_TEXCOORD1.y);\nvec4 p = MUL(MUL(a_POSITION0, World), View);\n" +
                "p.xy += vec2(k * o.x - s * o.y, s * o.x + k * o.y) * size * 0.5;\ngl_Position = MUL(p, Projection);\nv1 = vec4(0.5 + 0.5 * o.x, 0.5 - 0.5 * o.y, 0.0, 0.0);\n"),
            ["particle"] = PS("Texture", "vec4 c = texture2D(Texture, v1.xy) * v0;\ngl_FragColor = vec4(c.rgb * c.a, c.a);\n"),

            ["immediate"] = VS("WorldViewProj", "POSITION0 COLOR0", "gl_Position = MUL(a_POSITION0, WorldViewProj);\nv0 = a_COLOR0;\n"),
            ["color"] = PS("", "gl_FragColor = v0;\n"),

            // Sky box: directions only (w = 0 drops the camera position), drawn on the far plane; the world is Z up, cube maps are Y up.
            ["skyBox"] = VS("World ViewProjection", "POSITION0",
                "v1 = MUL(vec4(a_POSITION0.xyz, 0.0), World);\ngl_Position = MUL(vec4(v1.xyz, 0.0), ViewProjection);\ngl_Position.z = gl_Position.w * 0.99999;\n"),
            ["sky"] = PS("skyBoxTexture", "gl_FragColor = textureCube(skyBoxTexture, v1.xzy);\n"),

            // Sprites drawn by a SpriteBatch after the pass is applied: positions in pixels (MatrixTransform is identity), the sprite's texture in slot 0.
            ["sprite"] = VS("MatrixTransform ViewportSize", "POSITION0 COLOR0 TEXCOORD0",
                "v2 = MUL(a_POSITION0, MatrixTransform);\ngl_Position = vec4(v2.x / ViewportSize.x * 2.0 - 1.0, 1.0 - v2.y / ViewportSize.y * 2.0, v2.z, 1.0);\nv0 = a_COLOR0;\nv1 = a_TEXCOORD0;\n"),
            ["mapTerrain"] = PS("Texture AlphaTexture WindowPos WindowSize AlphaMultiplier", MapWindow + "gl_FragColor = vec4(texture2D(Texture, v1.xy).rgb, 1.0) * v0 * m;\n"),
            ["mapGates"] = PS("Texture AlphaTexture WindowPos WindowSize AlphaMultiplier", MapWindow + "gl_FragColor = texture2D(Texture, v1.xy) * v0 * m;\n"),
            ["single"] = PS("TextureSingle ColorMultiplier AlphaMultiplier",
                "float h = texture2D(TextureSingle, v1.xy).r * ColorMultiplier.x;\ngl_FragColor = vec4(h, h, h, 1.0) * v0 * AlphaMultiplier.x;\n"),

            // Model materials: a mesh bone's World, skinning by Bones (4x3 each), or instancing by a World per instance in BLENDWEIGHT0..3 (its rows).
            ["model"] = VS("World ViewProjection", "POSITION0 TEXCOORD0", "vec4 p = MUL(a_POSITION0, World);\n" + ModelTail),
            ["modelSkinned"] = VS("Bones ViewProjection", "POSITION0 TEXCOORD0 BLENDINDICES0 BLENDWEIGHT0",
                Skin + "vec4 p = vec4(SKIN(a_BLENDINDICES0.x, a_BLENDWEIGHT0.x) + SKIN(a_BLENDINDICES0.y, a_BLENDWEIGHT0.y) + " +
                "SKIN(a_BLENDINDICES0.z, a_BLENDWEIGHT0.z) + SKIN(a_BLENDINDICES0.w, a_BLENDWEIGHT0.w), 1.0);\n" + ModelTail),
            ["modelInstanced"] = VS("World ViewProjection", "POSITION0 TEXCOORD0 BLENDWEIGHT0 BLENDWEIGHT1 BLENDWEIGHT2 BLENDWEIGHT3",
                "vec4 q = MUL(a_POSITION0, World);\nvec4 p = q.x * a_BLENDWEIGHT0 + q.y * a_BLENDWEIGHT1 + q.z * a_BLENDWEIGHT2 + q.w * a_BLENDWEIGHT3;\n" + ModelTail),
            ["textured"] = PS("Texture", "gl_FragColor = texture2D(Texture, v0.xy);\n"),
        };

        // Pass states: none (the game's), an opaque blend (the height passes: no blending into Single render targets), or no culling (the sky box is seen from inside).
        const int Plain = 0, Opaque = 1, NoCulling = 2;

        static (string Name, string Vs, string Ps, int State)[] Techniques(string assetName)
        {
            string name = assetName.Replace('\\', '/').ToLowerInvariant();
            switch (name)
            {
                case "particles": return new[] { ("Particles", "particles", "particle", Plain) };
                case "customsprite":
                case "bitmapfont": return new[] { ("Terrain", "sprite", "mapTerrain", Plain), ("BakedGates", "sprite", "mapGates", Plain), ("Single", "sprite", "single", Plain) };
                case "immediate": return new[] { ("Immediate", "immediate", "color", Plain) };
                case "skybox": return new[] { ("SkyBox", "skyBox", "sky", NoCulling) };
                case "dirtbike":
                    return new[] { ("Scene", "track", "premultiplied", Plain), ("Color", "track", "premultiplied", Plain), ("TrackH", "track", "trackH", Opaque),
                        ("PerimeterH", "track", "perimeterH", Opaque), ("TrackHS", "track", "trackHS", Opaque), ("SmoothHS", "track", "smoothHS", Opaque),
                        ("WrapH", "track", "wrapH", Opaque), ("FlipH", "track", "flipH", Opaque) };
                case "terrain":
                    return new[] { ("Terrain", "terrain", "terrainColor", Plain), ("Terrain_Debug", "terrain", "terrainColor", Plain), ("Depth", "terrain", "depth", Plain),
                        ("BakeShadowMap", "fullScreen", "white", Plain), ("SkidMark", "skidMark", "black", Plain) };
            }
            if (!name.StartsWith("models/"))
            {
                throw new ArgumentException("No placeholder effect for " + assetName);
            }
            var list = new List<(string, string, string, int)>();
            foreach (var (suffix, vs) in new[] { ("", "model"), ("_Skinned", "modelSkinned"), ("_HardwareInstancing", "modelInstanced") })
            {
                list.Add(("Basic" + suffix, vs, "textured", Plain));
                list.Add(("Depth" + suffix, vs, "depth", Plain));
                list.Add(("NoLighting" + suffix, vs, "textured", Plain));
                list.Add(("GateOnMap" + suffix, vs, "textured", Plain));
            }
            return list.ToArray();
        }

        // The MGFX file (version 10, profile 0 = OpenGL): header with a key unique to the body (the device caches effects by key), body, "MGFX".
        internal static byte[] Build(string assetName)
        {
            var techniques = Techniques(assetName);
            List<string> shaders = techniques.SelectMany(t => new[] { t.Vs, t.Ps }).Distinct().ToList();
            // One constant buffer per non-texture parameter, named like it: the GLSL uniform vec4 array of that name receives it.
            List<int> buffers = Enumerable.Range(0, Params.Length).Where(i => Params[i].Class != 3).ToList();

            var body = new MemoryStream();
            var w = new BinaryWriter(body);
            w.Write(buffers.Count);
            foreach (int i in buffers)
            {
                w.Write(Params[i].Name);
                w.Write((short)(Params[i].Vec4s * 16));
                w.Write(1);
                w.Write(i);
                w.Write((ushort)0);
            }
            w.Write(shaders.Count);
            foreach (string s in shaders)
            {
                WriteShader(w, Shaders[s], buffers);
            }
            w.Write(Params.Length);
            foreach (Param p in Params)
            {
                WriteParam(w, p, p.Name);
            }
            w.Write(techniques.Length);
            foreach (var t in techniques)
            {
                w.Write(t.Name);
                w.Write(0);
                w.Write(1);
                w.Write("P0");
                w.Write(0);
                w.Write(shaders.IndexOf(t.Vs));
                w.Write(shaders.IndexOf(t.Ps));
                w.Write(t.State == Opaque);
                if (t.State == Opaque)
                {
                    // Alpha: Add, Zero, One; blend factor white; colour: Add, Zero, One; write all channels of the 4 targets; sample mask.
                    w.Write(new byte[] { 0, 1, 0, 255, 255, 255, 255, 0, 1, 0, 15, 15, 15, 15 });
                    w.Write(-1);
                }
                w.Write(false);
                w.Write(t.State == NoCulling);
                if (t.State == NoCulling)
                {
                    // CullMode None, depth bias, FillMode Solid, multisampling, no scissor test, slope-scaled depth bias.
                    w.Write((byte)0);
                    w.Write(0f);
                    w.Write((byte)0);
                    w.Write(true);
                    w.Write(false);
                    w.Write(0f);
                }
            }
            byte[] bytes = body.ToArray();
            uint key = 2166136261;
            foreach (byte b in bytes)
            {
                key = (key ^ b) * 16777619;
            }

            var file = new MemoryStream();
            var f = new BinaryWriter(file);
            f.Write(Encoding.ASCII.GetBytes("MGFX"));
            f.Write((byte)10);
            f.Write((byte)0);
            f.Write(key);
            f.Write(bytes);
            f.Write(Encoding.ASCII.GetBytes("MGFX"));
            return file.ToArray();
        }

        static void WriteShader(BinaryWriter w, Shader s, List<int> buffers)
        {
            var source = new StringBuilder(Prologue).Append(s.Vertex ? "uniform vec4 posFixup;\n" : "");
            var samplers = new List<(int Param, string State)>();
            var used = new List<int>();
            foreach (string[] use in s.Uses.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(u => u.Split(':')))
            {
                int i = Array.FindIndex(Params, p => p.Name == use[0]);
                Param p = Params[i];
                if (p.Class == 3)
                {
                    samplers.Add((i, use.Length > 1 ? use[1] : null));
                    source.Append(p.Type == 9 ? "uniform samplerCube " : "uniform sampler2D ").Append(p.Name).Append(";\n");
                }
                else
                {
                    used.Add(buffers.IndexOf(i));
                    source.Append("uniform vec4 ").Append(p.Name).Append(p.Vec4s > 1 ? "[" + p.Vec4s + "];\n" : ";\n");
                }
            }
            string[] inputs = s.Inputs.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            foreach (string input in inputs)
            {
                source.Append("attribute vec4 a_").Append(input).Append(";\n");
            }
            source.Append("varying vec4 v0;\nvarying vec4 v1;\nvarying vec4 v2;\nvoid main()\n{\n").Append(s.Body).Append(s.Vertex ? PosFixup : "").Append("}\n");

            byte[] code = Encoding.ASCII.GetBytes(source.ToString());
            w.Write(s.Vertex);
            w.Write(code.Length);
            w.Write(code);
            w.Write((byte)samplers.Count);
            for (int slot = 0; slot < samplers.Count; slot++)
            {
                var (i, state) = samplers[slot];
                w.Write((byte)(Params[i].Type == 9 ? 1 : 0));
                w.Write((byte)slot);
                w.Write((byte)slot);
                w.Write(state != null);
                if (state != null)
                {
                    byte address = (byte)(state[1] == 'w' ? 0 : 1);
                    w.Write(new byte[] { address, address, address, 0, 0, 0, 0, (byte)(state[0] == 'p' ? 1 : 0) });
                    w.Write(4);
                    w.Write(0);
                    w.Write(0f);
                }
                w.Write(Params[i].Name);
                w.Write((byte)i);
            }
            w.Write((byte)used.Count);
            foreach (int b in used)
            {
                w.Write((byte)b);
            }
            w.Write((byte)inputs.Length);
            foreach (string input in inputs)
            {
                string usage = input.TrimEnd('0', '1', '2', '3');
                w.Write("a_" + input);
                w.Write((byte)Array.IndexOf(new[] { "POSITION", "COLOR", "TEXCOORD", "NORMAL", "BINORMAL", "TANGENT", "BLENDINDICES", "BLENDWEIGHT" }, usage));
                w.Write((byte)(input[input.Length - 1] - '0'));
                w.Write((short)0);
            }
        }

        // An array is a parameter without values whose elements (unnamed) carry them; bools, ints and floats are stored as floats.
        static void WriteParam(BinaryWriter w, Param p, string name, bool element = false)
        {
            w.Write(p.Class);
            w.Write(p.Type);
            w.Write(name);
            w.Write("");
            w.Write(0);
            w.Write(p.Rows);
            w.Write(p.Cols);
            int count = element ? 0 : p.Count;
            w.Write(count);
            for (int e = 0; e < count; e++)
            {
                WriteParam(w, p, "", true);
            }
            w.Write(0);
            if (count == 0 && p.Class != 3)
            {
                var values = new float[p.Rows * p.Cols];
                for (int k = 0; k < values.Length; k++)
                {
                    values[k] = p.Class == 2 ? (k % (p.Rows + 1) == 0 ? 1 : 0) : p.Default;
                }
                foreach (float v in values)
                {
                    w.Write(v);
                }
            }
        }
    }
}
