using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using GalteZo.SkinnedModel;

namespace GalteZo {
    public enum MouseButtons {
        Left,
        Middle,
        Right,
        X1,
        X2
    }
}

namespace GalteZo {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using Microsoft.Xna.Framework.GamerServices;

    public static class TF {
        internal static bool ProfileOnShoulders = false;
        internal static bool DebugMode = false;
        internal static bool NoTransSceneGeoms = false;
        internal static bool GuideIsTrialMode { get { return Guide.IsTrialMode; } }
        internal static bool GuideIsVisible { get { return Guide.IsVisible; } }

        /// <summary>
        /// Random is not thread-safe, so each thread gets its own. It is created on first use,
        /// because a [ThreadStatic] initializer would run on one thread only.
        /// </summary>
        [ThreadStatic]
        static Random random;
        internal static Random autoRand { get { return random ?? (random = new Random()); } }

        /// <summary>
        /// The order is min, value, max, unlike MathHelper.Clamp(value, min, max).
        /// </summary>
        internal static int Clamp(int min, int value, int max) { return Math.Min(Math.Max(value, min), max); }
        internal static float Clamp(float min, float value, float max) { return Math.Min(Math.Max(value, min), max); }
        internal static float RandFloat() { return (float)autoRand.NextDouble(); }
        /// <summary>
        /// Uniform in [-r, r).
        /// </summary>
        internal static float Rand(float r) { return (RandFloat() * 2 - 1) * r; }
        internal static Vector3 Rand(Vector3 r) { return new Vector3(Rand(r.X), Rand(r.Y), Rand(r.Z)); }
        /// <summary>
        /// max is exclusive.
        /// </summary>
        internal static int RandInt(int min, int max) { return autoRand.Next(min, max); }

        internal static void Msg(string format, params object[] args) { System.Diagnostics.Debug.WriteLine(format, args); }
        internal static void MessageBox(string text) { Console.Error.WriteLine(text); }
        internal static void D3DPERF_BeginEvent(uint color, string name) { }
        internal static void D3DPERF_EndEvent() { }
        internal static void D3DPERF_SetMarker(uint color, string name) { }

        internal static readonly BlendState AlphaBlend = BlendState.AlphaBlend;
        internal static readonly BlendState Opaque = BlendState.Opaque;
        internal static readonly DepthStencilState Sky = DepthStencilState.None;
        static Dictionary<int, RasterizerState> rasterizerStates = new Dictionary<int, RasterizerState>();
        internal static RasterizerState GetRasterizerState() { return GetRasterizerState(CullMode.CullCounterClockwiseFace, false, false); }
        internal static RasterizerState GetRasterizerState(CullMode cullMode) { return GetRasterizerState(cullMode, false, false); }
        internal static RasterizerState GetRasterizerState(CullMode cullMode, bool depthBias) { return GetRasterizerState(cullMode, depthBias, false); }
        internal static RasterizerState GetRasterizerState(CullMode cullMode, bool depthBias, bool wireFrame) {
            // The key packs cull mode, depth bias and wireframe, giving each combination its own
            // cached state. The lock lets any thread ask.
            int key = (int)cullMode * 4 + (depthBias ? 2 : 0) + (wireFrame ? 1 : 0);
            lock (rasterizerStates) {
                RasterizerState state;
                if (!rasterizerStates.TryGetValue(key, out state)) {
                    state = new RasterizerState { CullMode = cullMode, FillMode = wireFrame ? FillMode.WireFrame : FillMode.Solid, DepthBias = depthBias ? -0.00001f : 0 };
                    rasterizerStates[key] = state;
                }
                return state;
            }
        }
        // A render target keeps its content on this platform: it is its own managed copy.
        internal static Texture2D CreateManagedTexture(GraphicsDevice graphicsDevice, Texture2D texture, bool mipMap) { return texture; }

        /// <summary>
        /// Truncates into minutes, seconds and hundredths: 75.437 gives 1, 15, 43.
        /// </summary>
        internal static void ConvertTime(out int big, out int medium, out int small, float seconds) {
            big = (int)(seconds / 60);
            medium = (int)(seconds - big * 60);
            small = (int)((seconds - big * 60 - medium) * 100);
        }
        internal const float PhysicsStep = 1f / 120f;
        // Springs and dampings are given in thousands (force per cm, per cm/s): the bike's suspension tunables (6, 1) then give the
        // ERP and CFM its joints are first set up with (0.1, 0.0011), and carry a 64 kg bike with a few cm of sag.
        const float SpringUnit = 1000f;
        /// <summary>
        /// ComputeSuspensionDamping is its inverse for the same PhysicsStep: feeding its results
        /// back returns the same spring and damping.
        /// </summary>
        internal static void ComputeERPCFM(out float erp, out float cfm, float spring, float damping) {
            erp = PhysicsStep * spring / (PhysicsStep * spring + damping);
            cfm = 1f / (SpringUnit * (PhysicsStep * spring + damping));
        }
        internal static void ComputeSuspensionDamping(out float spring, out float damping, float erp, float cfm) {
            spring = erp / (SpringUnit * cfm * PhysicsStep);
            damping = (1f - erp) / (SpringUnit * cfm);
        }
        internal static bool TryParseFloat(string text, out float value) {
            // The invariant culture makes "1.5" parse whatever the machine's decimal separator.
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
        /// <summary>
        /// Repeated calls for 0 to 999, or 0 to 99 padded, reuse one string. Other values get a new
        /// one each time.
        /// </summary>
        static string[] strings = new string[1000], strings2 = new string[100];
        internal static string GetString(int value) {
            if (value < 0 || value >= strings.Length) return value.ToString();
            return strings[value] ?? (strings[value] = value.ToString());
        }
        internal static string GetString2(int value) {
            if (value < 0 || value >= strings2.Length) return value.ToString();
            // Pads to two digits: 7 gives "07".
            return strings2[value] ?? (strings2[value] = value.ToString("00"));
        }

        internal static string ReadString(BinaryReader reader) { return reader.ReadString(); }
        internal static string ReadStringNoExt(BinaryReader reader) {
            string name = reader.ReadString();
            // An empty name is returned as is. Others lose their extension, so "a/b.x" gives
            // "a/b".
            return name == "" ? name : Path.ChangeExtension(name, null);
        }
        /// <summary>
        /// null is written as "", so it reads back as "".
        /// </summary>
        internal static void WriteString(BinaryWriter writer, string value) { writer.Write(value ?? ""); }
        internal static Vector3 ReadVector3(BinaryReader reader) { return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()); }
        internal static void WriteVector3(BinaryWriter writer, Vector3 value) { writer.Write(value.X); writer.Write(value.Y); writer.Write(value.Z); }
        internal static Color ReadColor(BinaryReader reader) { return new Color { PackedValue = reader.ReadUInt32() }; }
        internal static void WriteColor(BinaryWriter writer, Color value) { writer.Write(value.PackedValue); }
        internal static Matrix ReadMatrix(BinaryReader reader) {
            Matrix m = new Matrix();
            // The indexer runs M11, M12, ... M44, the same order WriteMatrix uses.
            for (int i = 0; i < 16; i++) m[i] = reader.ReadSingle();
            return m;
        }
        internal static void WriteMatrix(BinaryWriter writer, Matrix value) {
            for (int i = 0; i < 16; i++) writer.Write(value[i]);
        }
    }
}

namespace GalteZo {
    // Parameters of the bots' neural nets; numInputs matches what Bike.GetInputs builds.
    // They fix the layout of AI/AI_<Track>.NN (2 * numInputs normalizer values, the weights of 1 hidden layer of 10 neurons): change them and the files must be made again.
    static class AIParams {
        /// <summary>
        /// numInputs stays 0 until Init runs.
        /// </summary>
        internal static int numInputs, numOutputs = 3, numHiddenLayers = 1, numNeuronsPerHiddenLayer = 10, numIterations = 50000;
        internal static float activationMultiplier = 1.2f, activationResponse = 1, inputMultiplier = 1, maxDeltaHeight = 300;
        internal static float[] learningRate = { 0.05f, 0.005f };
        internal static float[] acceleratorMultiplier = { 0.1f };
        // Track centre 5 to 40 m ahead along the way points (cm).
        internal static float[] groundSampleCDist = { 500, 1000, 2000, 3000, 4000 };
        // Ground 2.5 to 20 m ahead of the bike (x right, y forward, cm).
        internal static Vector3[] groundSampleAPos = { new Vector3(0, 250, 0), new Vector3(0, 500, 0), new Vector3(0, 1000, 0), new Vector3(0, 1500, 0), new Vector3(0, 2000, 0) };

        internal static void Init() {
            // With the arrays as given this is 6 + 4 * 5 + 5 + 2 = 33.
            numInputs = 6 + 4 * groundSampleCDist.Length + groundSampleAPos.Length + 2;
        }
    }

    // Parameters of the evolution of the bots' population.
    static class EvoParams {
        internal static int numSubAIs = 8;
        internal static float periodTime = 20, exploiter = 0.2f, explorer = 0.4f, crossoverRate = 0.7f, crossoverAverageRate = 0.2f, mutationRate = 0.1f, maxPerturbation = 0.3f;
    }

    // Rewards given to a bot along the track (way points are 1 m apart). None is negative: the roulette selection of GalteZo.Explore needs a fitness total
    // of at least 0, and a crash or a respawn already costs the way points not passed meanwhile.
    static class RewardParams {
        internal static float passWayPoint = 1, passGatePoint = 2, missWayPoint = 0, crash = 0, respawn = 0;
        internal static float[] wayPointWidthRatio = { 0.5f, 1 };
    }
}
