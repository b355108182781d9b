/*
 * Process runs a callback over a fixed number of iterations, a bounded chunk per Update call, and
 * reports percentage progress with a status text the callback may edit.
 */
using System;
using System.Linq;
using System.Text;

namespace GalteZo
{
    public class Process
    {
        Func<object, int, int, StringBuilder, bool> callBackUpdate;
        int curIteration;
        int numIterations;
        int numIterationsPerUpdate;
        StringBuilder stringBuilder;
        object data;

        internal Process(Func<object, int, int, StringBuilder, bool> callBackUpdate, object data, int numIterationsPerUpdate, int numIterations, string str)
        {
            this.callBackUpdate = callBackUpdate;
            this.curIteration = 0;
            this.numIterations = numIterations;
            // At least one iteration per call, so every Update makes progress.
            this.numIterationsPerUpdate = Math.Max(numIterationsPerUpdate, 1);
            this.data = data;
            stringBuilder = new StringBuilder(str);
        }

        internal void Update(GalteZo tf)
        {
            // With 10 iterations and 4 per update, calls cover 0–3, 4–7, then 8–9.
            int currentEnd = Math.Min(numIterations, curIteration + numIterationsPerUpdate);
            for (; curIteration < currentEnd; ++curIteration) {
                if (!callBackUpdate(data, curIteration, currentEnd, stringBuilder)) {
                    // A callback returning false ends the whole run at once, making Done true.
                    curIteration = numIterations;
                    break;
                }
            }
            tf.Progress(curIteration * 100.0f / numIterations, stringBuilder, false);
        }

        internal bool Done
        {
            get { return curIteration == numIterations; }
        }
    }
}
