using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Ode
{
    public struct Mass
    {
        public float mass;
        public dVector3 c;
        public dMatrix I;
        public void SetDefault() => throw null;                              // mass 1, I = identity (Body constructor default)
        public void SetZero() => throw null;   // (unreferenced)
        public void SetSphere(float density, float radius) => throw null;
        public void SetBox(float density, dVector3 lengths) => throw null;
        public void SetMassWheel(float density, float outerRadius, float innerRadius, float width) => throw null; // custom; arg meaning inferred from the call site
        public void Translate(dVector3 t) => throw null;
    }
}
