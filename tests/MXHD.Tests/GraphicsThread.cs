// Runs test code that makes a GraphicsDevice on one thread for the whole run: MonoGame's GL calls must come from the thread that first made one.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using GalteZo;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace MXHD.Tests
{
    static class GraphicsThread
    {
        /// <summary>
        /// One queue, drained in order by the single thread below, so tests run one at a time even
        /// when xUnit starts them in parallel.
        /// </summary>
        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

        static GraphicsThread()
        {
            // A background thread, so the process can exit while it still waits on the queue.
            new Thread(() =>
            {
                foreach (Action action in work.GetConsumingEnumerable())
                    action();
            }) { IsBackground = true }.Start();
        }

        internal static void Run(Action test)
        {
            // Captured here and rethrown on the caller's thread with the original stack trace.
            ExceptionDispatchInfo failure = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                work.Add(() =>
                {
                    try { test(); }
                    catch (Exception e) { failure = ExceptionDispatchInfo.Capture(e); }
                    finally
                    {
                        // In finally, so state is reset even after a failing test, and before
                        // done.Set, so the caller resumes only after the reset.
                        Forget();
                        done.Set();
                    }
                });
                done.Wait();
            }
            failure?.Throw();
        }

        // A test on a real device, with the placeholder content generated into a folder of its own.
        internal static void RunWithContent(Action<Game, string> test)
        {
            // A fresh folder per call, so runs never share generated content.
            string content = Path.Combine(Path.GetTempPath(), "mxhd-content-" + Guid.NewGuid().ToString("N"));
            ContentGenerator.Program.Main(new[] { content });
            try
            {
                Run(() =>
                {
                    using (Game game = new Game())
                    {
                        ((IGraphicsDeviceManager)new GraphicsDeviceManager(game)).CreateDevice();
                        test(game, content);
                    }
                });
            }
            finally
            {
                // Removed even when the test fails.
                Directory.Delete(content, true);
            }
        }

        // What outlives a test's game and would break the next one: MonoGame's sound, shut down with the game but still marked as
        // initialized, and the sound streams it still updates; the game's rasterizer states, bound to the device that first used them.
        static void Forget()
        {
            const BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Static;
            // Private members looked up by name: GetField returns null when a name differs, and
            // the lines below then throw.
            FieldInfo soundState = typeof(SoundEffect).GetField("_systemState", hidden);
            // The value is parsed by name because the field's enum type is reached only through
            // reflection here.
            soundState.SetValue(null, Enum.Parse(soundState.FieldType, "NotInitialized"));
            ((IList)typeof(SoundEffect).Assembly.GetType("Microsoft.Xna.Framework.Audio.DynamicSoundEffectInstanceManager").GetField("_playingInstances", hidden).GetValue(null)).Clear();
            ((IDictionary)typeof(TF).GetField("rasterizerStates", hidden).GetValue(null)).Clear();
        }
    }
}
