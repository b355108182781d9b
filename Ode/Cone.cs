using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Ode
{
    /// The bike wheel: a flat cylinder (disc) of radius `radius` and thickness `lz`, centred on the geom
    /// position, its axis (the axle) being the local Z axis (col2).
    public class Cone : Geom
    {
        internal float radius, lz;
        Sphere sphere;      // proxy sphere for cone vs box (CollideConeN)

        public Cone(Space space, float radius, float length) : base(space, true) {
            type = Class.Cone;
            this.radius = radius;
            this.lz = length;
        }

        internal override void computeAABB() {
            dVector3 a = final.posr.col2;
            float h = lz * 0.5f;
            for (int i = 0; i < 3; i++) {
                // Half-extent on axis i is h·|a_i| from the axle plus radius·sqrt(1−a_i²) from the
                // disc. With axle along X, h 0.1 and radius 0.3, the extents are 0.1, 0.3 and 0.3.
                // Max keeps rounding from pushing the root negative.
                float e = h * dFabs(a[i]) + radius * dSqrt(Math.Max(0f, 1f - a[i] * a[i]));
                aabb.Min[i] = final.posr.pos[i] - e;
                aabb.Max[i] = final.posr.pos[i] + e;
            }
        }

        /// Distance from q to the nearest surface (rim or side face), positive inside.
        public override float PointDepth(ref dVector3 q) {
            recomputePosr();
            dVector3 p = q - final.posr.pos;
            dVector3 a = final.posr.col2;
            float z = dDOT(ref p, ref a);
            float rho = (p - z * a).Length();
            return Math.Min(radius - rho, lz * 0.5f - dFabs(z));
        }

        /// First intersection of the ray with the cylinder (the exit point if the ray starts inside).
        public override int CollideRayThis(Ray ray, CollisionFlags flags, ContactGeomList contacts, int cur) {
            dVector3 P = ray.final.posr.pos;
            dVector3 u = ray.final.posr.col2;
            dVector3 wp = P - final.posr.pos;
            dVector3 p, d;
            // Origin and direction are taken into the cylinder's frame, where the axle is Z; the
            // tests below rely on that.
            dMULTIPLY1_331(out p, ref final.posr, ref wp);
            dMULTIPLY1_331(out d, ref final.posr, ref u);
            float h = lz * 0.5f;

            // interval of the ray line between the two side faces
            float tz1 = float.NegativeInfinity, tz2 = float.PositiveInfinity;
            // A ray parallel to the faces is either between them for all t or never.
            if (dFabs(d.Z) < 1e-6f) {
                if (dFabs(p.Z) > h)
                    return 0;
            }
            else {
                tz1 = (-h - p.Z) / d.Z;
                tz2 = (h - p.Z) / d.Z;
                if (tz1 > tz2) { float t = tz1; tz1 = tz2; tz2 = t; }
            }
            // interval inside the infinite cylinder of radius r
            float tr1 = float.NegativeInfinity, tr2 = float.PositiveInfinity;
            float A = d.X * d.X + d.Y * d.Y;
            float B = p.X * d.X + p.Y * d.Y;
            float C = p.X * p.X + p.Y * p.Y - radius * radius;
            // A ray parallel to the axle is either within the radius for all t or never.
            if (A < 1e-12f) {
                if (C > 0)
                    return 0;
            }
            else {
                // Roots of A·t² + 2B·t + C = 0, hence B² − A·C with no factor of 4.
                float disc = B * B - A * C;
                if (disc < 0)
                    return 0;
                disc = dSqrt(disc);
                tr1 = (-B - disc) / A;
                tr2 = (-B + disc) / A;
            }

            // The hit interval is the overlap of the slab and radial intervals. It is empty, or
            // lies wholly behind the origin, on a miss.
            float tmin = Math.Max(tz1, tr1), tmax = Math.Min(tz2, tr2);
            if (tmin > tmax || tmax < 0)
                return 0;
            // From inside, the exit point tmax is reported instead of the entry point.
            bool inside = tmin < 0;
            float lambda = inside ? tmax : tmin;
            if (ray.length < lambda)
                return 0;

            ContactGeom contact = contacts[cur];
            // Whichever bound set tmin (or tmax) decides whether the hit is on a flat face or on
            // the rim.
            bool face = inside ? tz2 <= tr2 : tz1 >= tr1;
            if (face) {
                // Entering with d.Z > 0 hits the −Z face. Leaving with d.Z > 0 goes through the +Z
                // face. s picks the outward face normal for both cases.
                float s = (d.Z > 0) == inside ? 1f : -1f;
                contact.normal = s * final.posr.col2;
            }
            else {
                dVector3 radial = new dVector3(p.X + lambda * d.X, p.Y + lambda * d.Y, 0);
                dMULTIPLY0_331(out contact.normal, ref final.posr, ref radial);
                dNormalize3(ref contact.normal);
            }
            // Starting inside, the outward normal is flipped.
            if (inside)
                contact.normal.Negate();
            contact.pos = P + lambda * u;
            // Depth holds the distance along the ray, which RayContactGeomComparer sorts by.
            contact.depth = lambda;
            contact.g1 = ray;
            contact.g2 = this;
            return 1;
        }

        /// Contacts at the lowest rim point of each side face (two for an upright wheel), plus the other
        /// rim points of the lower face when they go under the plane (a wheel lying flat).
        public override int CollideThisPlane(Plane plane, CollisionFlags flags, ContactGeomList contacts, int cur) {
            dVector3 n = plane.normal;
            dVector3 a = final.posr.col2;
            float na = dDOT(ref n, ref a);
            // u is the downhill direction within the wheel plane. If the axle is parallel to the
            // plane normal, every rim direction is equally low, and col0 is used.
            dVector3 u = n - na * a;
            if (u.Normalize() < 1e-4f)
                u = final.posr.col0;
            dVector3 v = dVector3.Cross(ref a, ref u);
            // na > 0 means the axle points up the normal, so the lower face is at −lz/2 along it.
            dVector3 ha = (na > 0 ? -0.5f : 0.5f) * lz * a;     // from the centre to the lower face
            dVector3 low = final.posr.pos + ha;
            dVector3 ru = radius * u, rv = radius * v;

            int num = 0;
            // Each call advances cur only when it writes, so contacts stay packed. The first two
            // points are the lowest rim point on each face; for an upright wheel they are level.
            // The other three reach the plane only when the wheel is tilted or flat.
            num += PlaneContact(plane, low - ru, contacts, cur + num);
            num += PlaneContact(plane, low - 2 * ha - ru, contacts, cur + num);
            num += PlaneContact(plane, low + rv, contacts, cur + num);
            num += PlaneContact(plane, low - rv, contacts, cur + num);
            num += PlaneContact(plane, low + ru, contacts, cur + num);
            return num;
        }

        int PlaneContact(Plane plane, dVector3 p, ContactGeomList contacts, int cur) {
            // The plane is n·x = d, so positive depth means the point is below it. A point exactly
            // on the plane still counts.
            float depth = plane.d - dDOT(ref p, ref plane.normal);
            if (depth < 0f)
                return 0;
            ContactGeom contact = contacts[cur];
            contact.g1 = this;
            contact.g2 = plane;
            contact.normal = plane.normal;
            contact.pos = p;
            contact.depth = depth;
            return 1;
        }

        public static int CollideConePlane(Geom o1, Geom o2, CollisionFlags flags, ContactGeomList contacts, int cur) {
            return ((Cone)o1).CollideThisPlane((Plane)o2, flags, contacts, cur);
        }

        public static int CollideRayCone(Geom o1, Geom o2, CollisionFlags flags, ContactGeomList contacts, int cur) {
            return ((Cone)o2).CollideRayThis((Ray)o1, flags, contacts, cur);
        }

        /// Cone against cone, sphere or box: the cone is approximated by a sphere of radius `radius`.
        public static int CollideConeN(Geom o1, Geom o2, CollisionFlags flags, ContactGeomList contacts, int cur) {
            Cone cone = (Cone)o1;
            int numc;
            if (o2 is Box) {
                // The proxy is reused. Radius and position are refreshed on every call because the
                // wheel may have changed. Its orientation is never set, so the disc's shape is
                // ignored against boxes.
                if (cone.sphere == null)
                    cone.sphere = new Sphere(null, cone.radius);
                cone.sphere.radius = cone.radius;
                cone.sphere.final.posr.pos = cone.final.posr.pos;
                numc = Sphere.CollideSphereBox(cone.sphere, o2, flags, contacts, cur);
            }
            else {
                // Only Cone and Sphere can reach here, per the table entries; any other type makes
                // the cast throw.
                float r2 = o2 is Cone ? ((Cone)o2).radius : ((Sphere)o2).radius;
                numc = CollideSpheres(o1.final.posr.pos, cone.radius, o2.final.posr.pos, r2, contacts, cur);
            }
            // The proxy sphere and CollideSpheres do not identify the real geoms, so g1 and g2 are
            // set here.
            for (int i = cur; i < cur + numc; i++) {
                ContactGeom contact = contacts[i];
                contact.g1 = o1;
                contact.g2 = o2;
            }
            return numc;
        }
    }
}
