using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Ode
{
    public class Plane : Geom
    {
        public dVector3 normal;
        public float d;
        public Plane(Space space, dVector3 normal, float d) : base(space, false) => throw null;
        internal override void computeAABB() => throw null;
        public override float PointDepth(ref dVector3 q) => throw null;
    }
}
