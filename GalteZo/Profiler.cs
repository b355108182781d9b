/*
 * Collects named timing and value samples, each keyed by name and thread id, and turns them about
 * once a second into a text report. Callers wrap code in Start and Stop, or pass numbers to
 * UpdateValue. Update is called each frame with the frame time in seconds, and once more than
 * 0.999 s has built up it computes FPS, averages every section and rebuilds the report. Start,
 * Stop and UpdateValue do nothing while disabled, and all section-list access happens under a lock
 * on the Profiler type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GalteZo
{
    internal class ProfiledSection
    {
        internal int threadId;
        internal volatile int totalTime;
        internal volatile int iteration;
        /// <summary>
        /// Sample count of the last finished period, kept for the report after iteration is reset.
        /// </summary>
        internal volatile int iteration2;
        internal volatile float fraction;
        internal volatile float time;
        internal volatile bool isvalue;
        internal volatile float totalValue;
        /// <summary>
        /// When true, Update resets neither iteration nor, for timed sections, totalTime, so totals
        /// build up across periods.
        /// </summary>
        internal volatile bool once;

        internal volatile String name = "noname";

        internal int startTime = Environment.TickCount;

        internal ProfiledSection(int threadId, String name, bool once)
        {
            this.threadId = threadId;
            this.name = name;
            this.Start(once);
        }

        /// <summary>
        /// Example: 50 samples totalling 250 ms over an ElapsedTime of 1000 ms give time 5 and
        /// fraction 0.25, shown as 25 %. With no samples, the values are zeroed and the section
        /// drops out of the report.
        /// </summary>
        internal void Update(float frameTime, float ElapsedTime)
        {
            if (iteration <= 0)
            {
                iteration2 = 0;
                time = 0;
                fraction = 0;
                return;
            }

            if (!isvalue)
            {
                time = totalTime / (float)iteration;

                fraction = totalTime / ElapsedTime;

                if (!once)
                {
                    totalTime = 0;
                }
            }
            else
            {
                time = totalValue / iteration;
                totalValue = 0;
            }

            iteration2 = iteration;

            if (!once)
            {
                iteration = 0;
            }
        }

        /// <summary>
        /// Timed sections show name, thread id, average ms, percentage and count; value sections
        /// show name, average and count.
        /// </summary>
        internal void AppendString(StringBuilder stringBuilder)
        {
            if (!isvalue)
            {

                stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0} ({4}) {1:0.0} ms ({2:0.0} %)({3})\n", name, time, fraction * 100, iteration2
                    ,threadId);
            }
            else
            {

                stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0}: {1:0.0}({2})\n", name, time,iteration2);
            }
        }

        internal void Start(bool once)
        {
            this.startTime = Environment.TickCount;

            this.once = once;

        }

        /// <summary>
        /// Int subtraction wraps, so the elapsed ticks stay correct when TickCount rolls over.
        /// </summary>
        internal void Stop()
        {
            var currentTime = Environment.TickCount;

            int elapsedTime = currentTime - this.startTime;

            this.totalTime = this.totalTime + elapsedTime;

            this.iteration++;
        }

        internal void UpdateValue(float value)
        {
            this.isvalue = true;
            this.totalValue += value;
            this.iteration++;
        }
    }

    static class Profiler
    {
        internal enum ID { ID_DRAW_TERRAIN = 0 }

        internal static volatile List<ProfiledSection> profiledSections = new List<ProfiledSection>();

        internal static volatile float fpstime;
        internal static volatile int fpsframe;
        internal static volatile float fps;

        static volatile bool enabled = false;
        static bool enabledChanged = false;

        internal static bool Enabled
        {
            get
            {
                return enabled;
            }
            set
            {
                if (enabled != value)
                {
                    enabledChanged = true;
                }
                enabled = value;
            }
        }

        /// <summary>
        /// Returns true if the report was rebuilt or Enabled changed since the previous call; the
        /// change flag is cleared every time. Example: 60 frames of 1/60 s give fps 60 and an
        /// ElapsedTime of about 1000 ms.
        /// </summary>
        internal static bool Update(float deltaTime)
        {
            bool update = false;

            var lastEnabledChanged = Profiler.enabledChanged;

            Profiler.enabledChanged = false;

            if (enabled)
            {
                unchecked
                {
                    lock (typeof(Profiler))
                    {
                        fpstime += deltaTime;
                        fpsframe++;
                        if (fpstime > 0.999f)
                        {
                            fps = fpsframe / fpstime;
                            for (int i = 0; i < profiledSections.Count; i++)
                            {
                                profiledSections[i].Update(fpstime * 1000 / fps, fpstime * 1000);
                            }
                            fpsframe = 0;
                            fpstime = 0.0f;

                            UpdateString();

                            update = true;
                        }
                    }
                }
            }
            if (!update)
                return lastEnabledChanged;
            return true;
        }

        internal static void Start(int threadId, String name)
        {
            Start(threadId, name, false);
        }

        /// <summary>
        /// A matching name and thread id restart the existing section; otherwise a new one is
        /// added, and its constructor starts it.
        /// </summary>
        internal static void Start(int threadId, String name, bool once)
        {
            if (enabled)
            {
                unchecked
                {
                    lock (typeof(Profiler))
                    {

                        for (int i = 0; i < profiledSections.Count; i++)
                        {
                            if (profiledSections[i].name == name && profiledSections[i].threadId == threadId)
                            {
                                profiledSections[i].Start(once);
                                return;
                            }
                        }

                        profiledSections.Add(new ProfiledSection(threadId, name, once));

                    }
                }
            }
        }

        /// <summary>
        /// A Stop with no matching section, or made while disabled, records nothing, so a Start
        /// made before disabling loses its sample.
        /// </summary>
        internal static void Stop(int threadId, String name)
        {
            if (enabled)
            {
                unchecked
                {
                    lock (typeof(Profiler))
                    {

                        for (int i = 0; i < profiledSections.Count; i++)
                        {
                            if (profiledSections[i].name == name && profiledSections[i].threadId == threadId)
                            {
                                profiledSections[i].Stop();
                                return;
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Value sections always use thread id 0. A missing section is added and the method calls
        /// itself once; the lock is re-entrant, so the second call finds the new entry.
        /// </summary>
        internal static void UpdateValue(String name, float value)
        {
            if (enabled)
            {
                unchecked
                {
                    lock (typeof(Profiler))
                    {

                        for (int i = 0; i < profiledSections.Count; i++)
                        {
                            if (profiledSections[i].name == name && profiledSections[i].threadId == 0)
                            {
                                profiledSections[i].UpdateValue(value);
                                return;
                            }
                        }

                        profiledSections.Add(new ProfiledSection(0, name, false));

                        UpdateValue(name, value);
                    }
                }
            }
        }

        static StringBuilder stringBuilder = new StringBuilder(1000);

        static String updatedString;

        /// <summary>
        /// Hides object.ToString and returns empty while disabled; it returns null until the first
        /// report is built.
        /// </summary>
        internal new static String ToString()
        {

            return enabled ? updatedString : "";
        }

        /// <summary>
        /// Runs under the lock from Update and reuses one builder, leaving out sections with no
        /// samples last period.
        /// </summary>
        private static void UpdateString()
        {
            stringBuilder.Length = 0;

            stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "FPS {0:0.0}\n", fps);

            for (int i = 0; i < profiledSections.Count; i++)
            {
                if (profiledSections[i].iteration2 > 0)
                {
                    profiledSections[i].AppendString(stringBuilder);
                }
            }

            updatedString = stringBuilder.ToString();
        }

    }
}
