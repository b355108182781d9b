/*
 * Keeps a global table of named float values that can be seeded from settings.txt and adjusted
 * live with a gamepad. Callers register a value with an Add overload, which loads the file on
 * first use and keeps any entry already present, so a value from the file takes precedence over
 * the default passed in. The returned Tunable converts implicitly to float, and Tunable4 bundles
 * four entries suffixed _X, _Y, _Z and _W into a Vector4. Each frame, TunableManager.Update lets
 * the user step through enabled entries and change the selected one while the right shoulder is
 * held, and ToString shows that entry. Tunable.Write prints the name=value; form that Load parses.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using System.IO;
using System.Globalization;


namespace GalteZo
{
    public static class TunableManager
    {
        /// <summary>
        /// Keyed by name; entries come from settings.txt or from Add and are never removed.
        /// </summary>
        internal static IDictionary<string, Tunable> tunables = new Dictionary<string, Tunable>();

        static bool loaded = false;
        /// <summary>
        /// Records whether any Add call passed enabled true; it is never cleared, and Update
        /// returns at once while it is false.
        /// </summary>
        static bool atLeastOneEnabled = false;
        internal static Tunable Add(string name, int value, bool enabled)
        {
            return Add(name, value, int.MinValue, int.MaxValue, enabled);
        }
        /// <summary>
        /// The int overload creates entries as integral, so their float value is floored; the int
        /// limits become float limits.
        /// </summary>
        internal static Tunable Add(string name, int value, int Min, int Max, bool enabled)
        {
            if (!loaded)
            {
                Load();
            }

            if (!tunables.ContainsKey(name))
            {
                // The integral flag applies only to entries created here; an entry loaded from the
                // file keeps the flag Load derived from its text.
                tunables.Add(new KeyValuePair<string, Tunable>(name, new Tunable(name, (float)value, true)));
            }
            // Range and enabled state are reset on every Add, even for existing entries, but the
            // stored value is not clamped until that entry's Update runs.
            tunables[name].SetMinMax(Min, Max);
            tunables[name].enabled = enabled;
            atLeastOneEnabled = atLeastOneEnabled || enabled;
            return tunables[name];
        }

        /// <summary>
        /// Registers each component as its own entry, so "fog" becomes fog_X through fog_W, all
        /// sharing the same range and enabled flag.
        /// </summary>
        internal static Tunable4 Add(string name, Vector4 value, float Min, float Max, bool enabled)
        {
            if (!loaded)
            {
                Load();
            }

            Tunable[] tunable = new Tunable[4];
            tunable[0] = Add(name + "_X", value.X, Min, Max, enabled);
            tunable[1] = Add(name + "_Y", value.Y, Min, Max, enabled);
            tunable[2] = Add(name + "_Z", value.Z, Min, Max, enabled);
            tunable[3] = Add(name + "_W", value.W, Min, Max, enabled);
            atLeastOneEnabled = atLeastOneEnabled || enabled;
            return new Tunable4(name, tunable[0], tunable[1], tunable[2], tunable[3]);
        }

        internal static Tunable Add(string name, float value)
        {
            return Add(name, value, false);
        }
        internal static Tunable Add(string name, float value, bool enabled)
        {
            return Add(name, value, float.MinValue, float.MaxValue, enabled);
        }
        internal static Tunable Add(string name, float value, float Min, float Max, bool enabled)
        {
            if (!loaded)
            {
                Load();
            }

            if (!tunables.ContainsKey(name))
            {
                tunables.Add(new KeyValuePair<string, Tunable>(name, new Tunable(name, value, false)));
            }
            tunables[name].SetMinMax(Min, Max);
            tunables[name].enabled = enabled;
            atLeastOneEnabled = atLeastOneEnabled || enabled;
            return tunables[name];
        }
        internal static bool Focus
        {
            get
            {
                return focus;
            }
        }
        internal static Tunable Get(string name)
        {
            if (!loaded)
            {
                Load();
            }

            // Dictionary indexing throws KeyNotFoundException for a name that neither the file nor
            // an Add registered.
            return tunables[name];
        }

        static bool focus             = false;
        static int  current           = 0;
        static StringBuilder stringBuilderAll = new StringBuilder(1000);

        private static int Current
        {
            // Wraps in both directions: with 5 entries, 0 decremented gives (-1 + 5) % 5 = 4, and
            // 4 incremented gives (5 + 5) % 5 = 0.
            set
            {
                int numFields = tunables.Count;
                value += numFields;
                value %= numFields;
                current = value;
            }
            get
            {
                return current;
            }
        }

        private static Tunable CurrentTunable
        {
            get
            {
                // Walks the dictionary in enumeration order up to index current; returns null when
                // current is out of range.
                int i = 0;
                foreach (KeyValuePair<string, Tunable> item in tunables)
                {
                    if (i == current)
                    {
                        return item.Value;
                    }
                    i++;
                }
                return null;
            }
        }
        /// <summary>
        /// Returns whether the editor has focus, which requires TF.ProfileOnShoulders and a held
        /// right shoulder; the gamepad is read only while the game has focus and stays Empty
        /// otherwise.
        /// </summary>
        internal static bool Update(GalteZo tf)
        {
            if (!atLeastOneEnabled)
            {
                focus = false;
                return focus;
            }
            GamePadState2 gs = GamePadState2.Empty;
            if (tf.HasFocus)
            {
                gs = tf.GamePad2.GetState();
            }

            if (!TF.ProfileOnShoulders || !gs.IsButtonPressed(Buttons2.RightShoulder))
            {
                focus = false;
                return focus;
            }
            focus = true;

            // Moves the selection off disabled entries; these loops end only if some entry is
            // enabled.
            while (!CurrentTunable.enabled)
            {
                Current++;
            }
            // Right and Left move one step and keep going in that direction past disabled entries.
            if (gs.IsButtonJustPressed(Buttons2.Right))
            {
                Current++;
                while (!CurrentTunable.enabled)
                {
                    Current++;
                }
            }
            if (gs.IsButtonJustPressed(Buttons2.Left))
            {
                Current--;
                while (!CurrentTunable.enabled)
                {
                    Current--;
                }
            }
            CurrentTunable.Update(tf);

            return focus;
        }
        /// <summary>
        /// Returns an empty string unless the editor has focus; otherwise returns the selected
        /// entry's line, reusing one builder.
        /// </summary>
        public static string ToString()
        {
            stringBuilderAll.Length = 0;

            if (!focus)
            {
                return "";
            }


            stringBuilderAll.AppendFormat(CultureInfo.InvariantCulture, "{0}", CurrentTunable.ToString());

            return stringBuilderAll.ToString();
        }
        public static void Save()
        {
        }

        internal static void Load()
        {

            // Because of the loaded guard, the file is parsed at most once; it is looked for next
            // to the application and opened through TitleContainer.
            if (!loaded && File.Exists(Path.Combine(AppContext.BaseDirectory, "settings.txt")))
            {
                Stream stream = TitleContainer.OpenStream("settings.txt");
                using (StreamReader file = new StreamReader(stream))
                while (!file.EndOfStream)
                {
                    string line = file.ReadLine();
                    // "speed=1.5;" splits into "speed", "1.5" and an empty string; a line with no
                    // '=' or ';' gives one part and is skipped.
                    string[] split = line.Split(new char[] { '=', ';' });
                    if (split.Length < 2)
                        continue;
                    float value = 0;
                    TF.TryParseFloat(split[1], out value);
                    string name = split[0];
                    // The first occurrence of a name wins; text without '.', 'e' or 'E', such as
                    // "3", makes the entry integral, while "3.0" or "1e2" does not.
                    if (!tunables.ContainsKey(name))
                    {
                        tunables.Add(new KeyValuePair<string, Tunable>(
                            name,
                            new Tunable(name, value, !split[1].Contains('.') && !split[1].Contains('e') && !split[1].Contains('E'))));
                    }
                }
            }
            // Set even when the file is missing, so later calls do not look for it again.
            loaded = true;
        }
    }

    /// <summary>
    /// A named float with an optional range, an integral flag that floors reads, and an enabled
    /// flag that controls whether the gamepad editor can select it.
    /// </summary>
    public class Tunable
    {
        string name;
        float  value;
        bool   integral;
        internal bool enabled;
        internal string Name
        {
            get { return name; }
        }

        float Min = float.MinValue;
        float Max = float.MaxValue;
        StringBuilder stringBuilder = new StringBuilder(100);

        public Tunable()
        {
        }

        internal Tunable(string name, float value, bool integral)
        {
            this.name     = name;
            this.value    = value;
            this.integral = integral;
        }


        internal bool Update(GalteZo tf)
        {
            GamePadState2 gs = GamePadState2.Empty;
            if (tf.HasFocus)
            {
                gs = tf.GamePad2.GetState();
            }

            // Triggers scale the value by 1 + 0.02 * (R*|R| - L*|L|): full right trigger
            // multiplies it by 1.02 per call, half by 1.005, and the left trigger shrinks it.
            // Since scaling leaves zero at zero, Start sets it to 1 and Back flips its sign.
            value *= 1 + 0.02f * (gs.Triggers.Right * Math.Abs(gs.Triggers.Right) - gs.Triggers.Left * Math.Abs(gs.Triggers.Left));
            if (gs.IsButtonJustPressed(Buttons2.Back))
            {
                value *= -1;
            }
            if (gs.IsButtonJustPressed(Buttons2.Start))
            {
                value = 1;
            }
            // Runs after the just-pressed checks, so holding both Back and Start sets 0 regardless
            // of them.
            if (gs.IsButtonPressed(Buttons2.Back) && gs.IsButtonPressed(Buttons2.Start))
            {
                value = 0;
            }
            // Clamps to the range from the latest SetMinMax; the method always returns true.
            value = MathHelper.Clamp(value, Min, Max);

            return true;
        }
        /// <summary>
        /// Picks the format by magnitude: integral entries show the floored int, |v| &gt; 10 or
        /// zero gets one decimal (12.345 gives 12.3), above 0.1 gets three (0.5 gives 0.500), and
        /// smaller values get three significant digits (0.01234 gives 0.0123).
        /// </summary>
        public override string ToString()
        {
            stringBuilder.Length = 0;
            if (integral)
            {
                stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0} = {1}\n", name, (int)(float)this);
            }
            else if (Math.Abs(value) > 10 || value == 0)
            {
                stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0} = {1:f1}\n", name, value);
            }
            else if (Math.Abs(value) > 0.1f)
            {
                stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0} = {1:f3}\n", name, value);
            }
            else
            {
                stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0} = {1:g3}\n", name, value);
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Integral entries floor toward negative infinity: 2.7 reads as 2 and -2.3 as -3.
        /// </summary>
        public static implicit operator float(Tunable tunable)
        {
            if (tunable.integral)
            {
                return (float)Math.Floor(tunable.value);
            }
            return tunable.value;
        }

        public void Set(float value)
        {
            this.value = value;
        }

        /// <summary>
        /// Uses the same thresholds as ToString in name=value; form. The f1, f3 and small g3
        /// outputs always contain '.' or 'E', so Load reads them back as non-integral, while
        /// integral ones, written without either, stay integral.
        /// </summary>
        public void Write(StreamWriter stream)
        {

            if (integral)
            {
                stream.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}={1};", name, (int)(float)this));
            }
            else if (Math.Abs(value) > 10 || value == 0)
            {
                stream.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}={1:f1};", name, value));
            }
            else if (Math.Abs(value) > 0.1f)
            {
                stream.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}={1:f3};", name, value));
            }
            else
            {
                stream.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}={1:g3};", name, value));
            }
        }

        /// <summary>
        /// Only stores the limits; the current value is clamped on the next Update.
        /// </summary>
        public void SetMinMax(float Min, float Max)
        {
            this.Min = Min;
            this.Max = Max;
        }
    }

    public class Tunable4
    {
        string name;
        Tunable X, Y, Z, W;
        internal Tunable4(string name, Tunable X, Tunable Y, Tunable Z, Tunable W)
        {
            this.name = name;
            this.X = X;
            this.Y = Y;
            this.Z = Z;
            this.W = W;
        }

        /// <summary>
        /// Holds the component entries themselves, so each conversion reads their current values,
        /// including gamepad edits.
        /// </summary>
        public static implicit operator Vector4(Tunable4 tunable4)
        {
            return new Vector4(tunable4.X, tunable4.Y, tunable4.Z, tunable4.W);
        }
    }
}
