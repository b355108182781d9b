// Runs test code that makes a GraphicsDevice on one thread for the whole run: MonoGame's GL calls must come from the thread that first made one.
using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace MXHD.Tests
{
    static class GraphicsThread
    {
        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

        static GraphicsThread()
        {
            new Thread(() =>
            {
                foreach (Action action in work.GetConsumingEnumerable())
                    action();
            }) { IsBackground = true }.Start();
        }

        internal static void Run(Action test)
        {
            ExceptionDispatchInfo failure = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                work.Add(() =>
                {
                    try { test(); }
                    catch (Exception e) { failure = ExceptionDispatchInfo.Capture(e); }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            failure?.Throw();
        }
    }
}
