/*
 * Models an infinite plane geom by a unit normal and an offset. PointDepth is positive inside and
 * zero on the surface, and the bounding box covers all space.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Ode
{
    /// Non-placeable half-space: points q with dot(normal, q) <= d are inside.
    public class Plane : Geom
    {
        public dVector3 normal;
        public float d;

        public Plane(Space space, dVector3 normal, float d) : base(space, false) {
            type = Class.Plane;
            // Dividing d by the original length keeps the same plane: normal (0, 0, 2) with d = 4
            // becomes (0, 0, 1) with d = 2.
            float l = normal.Normalize();
            this.normal = normal;
            this.d = l > 0 ? d / l : d;
        }

        internal override void computeAABB() {
            aabb.Min = new dVector3(-dInfinity, -dInfinity, -dInfinity);
            aabb.Max = new dVector3(dInfinity, dInfinity, dInfinity);
        }

        public override float PointDepth(ref dVector3 q) {
            return d - dDOT(ref normal, ref q);
        }
    }
}
