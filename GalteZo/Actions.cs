/*
 * Holds six callbacks in one value so they can be passed around together. The constructor replaces
 * each null argument with a static do-nothing delegate, or with one returning true for IsActive,
 * so every field can be called without a null check.
 */
using System;

namespace GalteZo
{
    public struct Actions
    {
        internal Action EndDraw;
        internal Func<bool> IsActive;
        internal Action Start;
        internal Action Back;
        internal Action Exit;
        internal Action<bool, float> UpdateControls;

        static void doNothing() { }
        static void doNothingBF(bool b, float dt) { }
        static bool returnTrue() { return true; }

        public Actions(Action EndDraw, Func<bool> IsActive,
            Action Start, Action Back, Action Exit,
            Action<bool, float> UpdateControls)
        {
            this.EndDraw = EndDraw != null ? EndDraw : doNothing;
            this.IsActive = IsActive != null ? IsActive : returnTrue;
            this.Start = Start != null ? Start : doNothing;
            this.Back = Back != null ? Back : doNothing;
            this.Exit = Exit != null ? Exit : doNothing;
            this.UpdateControls = UpdateControls != null ? UpdateControls : doNothingBF;
        }
    }
}
