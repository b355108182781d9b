/*
 * Implements a ray geom as a segment whose origin is the geom position and whose direction is
 * column 2 of its rotation. The bounding box spans both ends. Ray–plane hits are solved here,
 * while box and sphere hits are passed to those geoms with the arguments swapped.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Ode
{
    /// Segment from Pos along Dir (the local Z axis) over length.
    public class Ray : Geom
    {
        public float length;

        public Ray(Space space, float length) : base(space, true) {
            type = Class.Ray;
            this.length = length;
        }

        public dVector3 Pos {
            get { return final.posr.pos; }
            set { final.posr.pos = value; Moved(); }
        }

        public dVector3 Dir {
            get { return final.posr.col2; }
            set {
                // dPlaneSpace completes an orthonormal frame around the new direction, so columns
                // 0 and 1 stay perpendicular to it.
                dVector3 n = value, p, q;
                n.Normalize();
                dPlaneSpace(ref n, out p, out q);
                final.posr.col0 = p;
                final.posr.col1 = q;
                final.posr.col2 = n;
                Moved();
            }
        }

        internal override void computeAABB() {
            dVector3 end = final.posr.pos + final.posr.col2 * length;
            aabb.Min = dVector3.Min(ref final.posr.pos, ref end);
            aabb.Max = dVector3.Max(ref final.posr.pos, ref end);
        }

        // a ray has no inside: minus the distance to the segment
        public override float PointDepth(ref dVector3 q) {
            dVector3 p = q - final.posr.pos, u = final.posr.col2;
            // Clamping t to [0, length] measures to the nearest point of the segment, not the
            // infinite line. Example: a point 2 units behind the origin on the axis gives t = 0
            // and depth -2.
            float t = Clamp(0, dDOT(ref p, ref u), length);
            return -(p - u * t).Length();
        }

        public override int CollideThisPlane(Plane plane, CollisionFlags flags, ContactGeomList contacts, int cur) {
            dVector3 u = final.posr.col2;
            // k is the cosine between the plane normal and the ray; 0 means the ray is parallel
            // and cannot hit.
            float k = dDOT(ref plane.normal, ref u);
            if (k == 0f)
                return 0;
            // Example: an origin 5 above the plane z = 0 (normal +Z, d = 0), aimed straight down,
            // gives k = -1 and alpha = (0 - 5) / -1 = 5.
            float alpha = (plane.d - dDOT(ref plane.normal, ref final.posr.pos)) / k;
            if (alpha < 0f || alpha > length)
                return 0;

            ContactGeom contact = contacts[cur];
            contact.pos = final.posr.pos + u * alpha;
            contact.normal = k < 0f ? plane.normal : -plane.normal;     // facing the ray origin
            // Depth here is the distance from the origin to the hit, not a penetration.
            contact.depth = alpha;
            contact.g1 = this;
            contact.g2 = plane;
            return 1;
        }

        /// <summary>
        /// Box and sphere compute the hit in their own CollideRayThis, called with the geoms
        /// swapped.
        /// </summary>
        public static int CollideRayBox(Geom o1, Geom o2, CollisionFlags flags, ContactGeomList contacts, int cur) {
            return o2.CollideRayThis((Ray)o1, flags, contacts, cur);
        }

        public static int CollideRaySphere(Geom o1, Geom o2, CollisionFlags flags, ContactGeomList contacts, int cur) {
            return o2.CollideRayThis((Ray)o1, flags, contacts, cur);
        }

        public static int CollideRayPlane(Geom o1, Geom o2, CollisionFlags flags, ContactGeomList contacts, int cur) {
            return ((Ray)o1).CollideThisPlane((Plane)o2, flags, contacts, cur);
        }
    }
}
