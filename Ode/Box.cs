using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Ode
{
    public class Box : Geom
    {
        public dVector3 side;                   // full lengths along the local axes

        public Box(Space space, dVector3 lengths) : base(space, true) {
            type = Class.Box;
            side = lengths;
        }

        public Box(Space space, float lx, float ly, float lz) : this(space, new dVector3(lx, ly, lz)) {
        }

        static dVector3 Axis(ref dMatrix R, int k) {
            return new dVector3(R[0, k], R[1, k], R[2, k]);
        }

        internal override void computeAABB() {
            dVector3 h = side * 0.5f, e = new dVector3();
            for (int i = 0; i < 3; i++)
                e[i] = dFabs(final.posr[i, 0]) * h.X + dFabs(final.posr[i, 1]) * h.Y + dFabs(final.posr[i, 2]) * h.Z;
            aabb.Min = final.posr.pos - e;
            aabb.Max = final.posr.pos + e;
        }

        // inside: distance to the nearest face; outside: minus the distance to the box
        public override float PointDepth(ref dVector3 q) {
            dVector3 d = q - final.posr.pos, p, o = new dVector3();
            dMULTIPLY1_331(out p, ref final.posr, ref d);
            float inside = dInfinity;
            for (int k = 0; k < 3; k++) {
                // e is positive when the point lies within the slab of axis k. o gathers the
                // per-axis excess outside, so its length is the distance to the box. Example: half
                // size 1 and local point (2,2,0) give -sqrt(2).
                float e = side[k] * 0.5f - dFabs(p[k]);
                if (e < inside)
                    inside = e;
                if (e < 0f)
                    o[k] = -e;
            }
            return inside >= 0f ? inside : -o.Length();
        }

        // contact at the first point where the ray meets the surface (the exit point if it starts inside);
        // the normal is the face normal turned against the ray, depth the distance along the ray
        public override int CollideRayThis(Ray ray, CollisionFlags flags, ContactGeomList contacts, int cur) {
            dVector3 d = ray.final.posr.pos - final.posr.pos, u = ray.final.posr.col2, p, v;
            dMULTIPLY1_331(out p, ref final.posr, ref d);
            dMULTIPLY1_331(out v, ref final.posr, ref u);

            float tin = -dInfinity, tout = dInfinity;
            int kin = 0, kout = 0;
            for (int k = 0; k < 3; k++) {
                float h = side[k] * 0.5f;
                // A ray parallel to a slab can never cross it, so it misses unless the origin
                // already lies between the faces.
                if (v[k] == 0f) {
                    if (p[k] < -h || p[k] > h)
                        return 0;
                    continue;
                }
                // Ray parameters where the ray meets the slab's two faces, ordered entry then
                // exit.
                float t1 = (-h - p[k]) / v[k], t2 = (h - p[k]) / v[k];
                if (t1 > t2) {
                    float t = t1; t1 = t2; t2 = t;
                }
                if (t1 > tin) { tin = t1; kin = k; }
                if (t2 < tout) { tout = t2; kout = k; }
            }
            // Disjoint slab intervals mean a miss, and so does an exit behind the origin.
            if (tin > tout || tout < 0f)
                return 0;

            float lambda = tin;
            int axis = kin;
            if (tin < 0f) {
                lambda = tout;
                axis = kout;
            }
            if (lambda > ray.length)
                return 0;

            ContactGeom contact = contacts[cur];
            contact.pos = ray.final.posr.pos + u * lambda;
            contact.normal = Axis(ref final.posr, axis) * (v[axis] > 0f ? -1f : 1f);
            contact.depth = lambda;
            contact.g1 = ray;
            contact.g2 = this;
            return 1;
        }

        // one contact per corner on or below the plane
        public override int CollideThisPlane(Plane plane, CollisionFlags flags, ContactGeomList contacts, int cur) {
            dVector3 n = plane.normal;
            dVector3 a0 = final.posr.col0 * (side.X * 0.5f), a1 = final.posr.col1 * (side.Y * 0.5f), a2 = final.posr.col2 * (side.Z * 0.5f);
            float d0 = dDOT(ref n, ref a0), d1 = dDOT(ref n, ref a1), d2 = dDOT(ref n, ref a2);
            // The depth of a corner is plane.d minus n·corner. Example: a side-2 axis-aligned cube
            // at z = 0.5 on the plane z = 0 has its four lower corners at depth 0.5, giving 4
            // contacts.
            float dc = plane.d - dDOT(ref n, ref final.posr.pos);
            int num = 0;
            // Up to 8 contacts are written from cur, so contacts needs that much room.
            for (int i = 0; i < 8; i++) {
                float s0 = (i & 1) != 0 ? 1f : -1f, s1 = (i & 2) != 0 ? 1f : -1f, s2 = (i & 4) != 0 ? 1f : -1f;
                float depth = dc - s0 * d0 - s1 * d1 - s2 * d2;
                if (depth < 0f)
                    continue;
                ContactGeom contact = contacts[cur + num];
                contact.pos = final.posr.pos + s0 * a0 + s1 * a1 + s2 * a2;
                contact.normal = n;
                contact.depth = depth;
                contact.g1 = this;
                contact.g2 = plane;
                num++;
            }
            return num;
        }

        public static int CollideBoxPlane(Geom o1, Geom o2, CollisionFlags flags, ContactGeomList contacts, int cur) {
            return ((Box)o1).CollideThisPlane((Plane)o2, flags, contacts, cur);
        }

        // Separating axis test over the 3+3 face normals and the 9 edge cross products; the axis of least
        // penetration gives the normal. Face axis: the incident face of the other box is clipped against the
        // reference face, points below it become contacts (at most 4 kept). Edge axis: one contact between the edges.
        public static int CollideBoxBox(Geom o1, Geom o2, CollisionFlags flags, ContactGeomList contacts, int cur) {
            Box b1 = (Box)o1, b2 = (Box)o2;
            dVector3 p1 = b1.final.posr.pos, p2 = b2.final.posr.pos, d = p2 - p1;
            Span<dVector3> A = stackalloc dVector3[3], B = stackalloc dVector3[3];
            Span<float> h1 = stackalloc float[3], h2 = stackalloc float[3];
            for (int k = 0; k < 3; k++) {
                A[k] = Axis(ref b1.final.posr, k);
                B[k] = Axis(ref b2.final.posr, k);
                h1[k] = b1.side[k] * 0.5f;
                h2[k] = b2.side[k] * 0.5f;
            }

            float best = dInfinity;
            int code = -1;
            dVector3 n12 = new dVector3();          // axis of least penetration, pointing from box 1 to box 2
            for (int k = 0; k < 15; k++) {
                dVector3 L;
                if (k < 3)
                    L = A[k];
                else if (k < 6)
                    L = B[k - 3];
                else {
                    // k = 6..14 pairs A[(k-6)/3] with B[(k-6)%3]. Near-parallel edges give a short
                    // cross product, and their axis is skipped.
                    L = dVector3.Cross(ref A[(k - 6) / 3], ref B[(k - 6) % 3]);
                    if (L.Normalize() < 1e-4f)
                        continue;                   // parallel edges: covered by the face axes
                }
                float r1 = 0f, r2 = 0f;
                for (int m = 0; m < 3; m++) {
                    // r1 and r2 are each box's half projection onto L; a negative overlap means L
                    // separates the boxes.
                    r1 += h1[m] * dFabs(dDOT(ref A[m], ref L));
                    r2 += h2[m] * dFabs(dDOT(ref B[m], ref L));
                }
                float dist = dDOT(ref d, ref L);
                float overlap = r1 + r2 - dFabs(dist);
                if (overlap < 0f)
                    return 0;
                // an edge axis must beat the faces clearly, which keeps resting contacts stable
                if (k < 6 ? overlap < best : overlap * 1.05f < best) {
                    best = overlap;
                    code = k;
                    // n12 is flipped to point from box 1 to box 2. Every contact normal is -n12,
                    // pointing towards box 1.
                    n12 = dist < 0f ? -L : L;
                }
            }

            if (code >= 6) {
                int i = (code - 6) / 3, j = (code - 6) % 3;
                dVector3 pa = p1, pb = p2, ua = A[i], ub = B[j];
                // Along each non-edge axis, pa moves to the face facing box 2 and pb to the face
                // facing box 1, so the two edge lines are the touching ones.
                for (int m = 0; m < 3; m++) {
                    if (m != i)
                        pa += A[m] * (dDOT(ref A[m], ref n12) > 0f ? h1[m] : -h1[m]);
                    if (m != j)
                        pb += B[m] * (dDOT(ref B[m], ref n12) > 0f ? -h2[m] : h2[m]);
                }
                float alpha, beta;
                dLineClosestApproach(ref pa, ref ua, ref pb, ref ub, out alpha, out beta);
                ContactGeom c = contacts[cur];
                c.pos = (pa + ua * alpha + pb + ub * beta) * 0.5f;
                c.normal = -n12;
                c.depth = best;
                c.g1 = o1;
                c.g2 = o2;
                return 1;
            }

            // reference box R owns the face axis, incident box I
            bool ref1 = code < 3;
            Span<dVector3> RA = ref1 ? A : B, IA = ref1 ? B : A;
            Span<float> hr = ref1 ? h1 : h2, hi = ref1 ? h2 : h1;
            dVector3 nr = ref1 ? n12 : -n12;        // out of the reference face, towards I
            dVector3 pi = ref1 ? p2 : p1;
            // au and av are the reference face's other two axes; a = 2 gives au = 0 and av = 1.
            int a = ref1 ? code : code - 3, au = (a + 1) % 3, av = (a + 2) % 3;
            dVector3 fc = (ref1 ? p1 : p2) + nr * hr[a];

            // incident face: the face of I most anti-parallel to nr
            int f = 0;
            float fmax = -1f;
            for (int m = 0; m < 3; m++) {
                float t = dFabs(dDOT(ref IA[m], ref nr));
                if (t > fmax) { fmax = t; f = m; }
            }
            dVector3 ic = pi + IA[f] * (dDOT(ref IA[f], ref nr) > 0f ? -hi[f] : hi[f]);
            dVector3 e1 = IA[(f + 1) % 3] * hi[(f + 1) % 3], e2 = IA[(f + 2) % 3] * hi[(f + 2) % 3];

            // incident corners in reference face coordinates (x along au, y along av, z along nr)
            Span<dVector3> poly = stackalloc dVector3[8], tmp = stackalloc dVector3[8];
            for (int m = 0; m < 4; m++) {
                // Corners go round the face in order (+,+), (-,+), (-,-), (+,-), which the clipper
                // needs for a valid polygon.
                dVector3 q = ic + ((m == 0 || m == 3) ? e1 : -e1) + (m < 2 ? e2 : -e2) - fc;
                poly[m] = new dVector3(dDOT(ref q, ref RA[au]), dDOT(ref q, ref RA[av]), dDOT(ref q, ref nr));
            }
            // The passes alternate between poly and tmp, so the clipped result ends in poly.
            int n = ClipPolygon(poly, 4, tmp, 0, 1f, hr[au]);
            n = ClipPolygon(tmp, n, poly, 0, -1f, hr[au]);
            n = ClipPolygon(poly, n, tmp, 1, 1f, hr[av]);
            n = ClipPolygon(tmp, n, poly, 1, -1f, hr[av]);

            int cnt = 0;
            for (int m = 0; m < n; m++)
                if (poly[m].Z <= 0f)
                    poly[cnt++] = poly[m];
            if (cnt == 0) {
                // the deepest incident corner lies outside the reference face: keep it anyway
                dVector3 q = pi - fc;
                for (int m = 0; m < 3; m++)
                    q += IA[m] * (dDOT(ref IA[m], ref nr) > 0f ? -hi[m] : hi[m]);
                poly[0] = new dVector3(dDOT(ref q, ref RA[au]), dDOT(ref q, ref RA[av]), -best);
                cnt = 1;
            }

            // keep the deepest point, then repeatedly the point farthest from those kept
            Span<int> keep = stackalloc int[4];
            // At most 4 contacts are written from cur.
            int nk = Math.Min(cnt, 4);
            keep[0] = 0;
            // The deepest point is the one with the most negative Z.
            for (int m = 1; m < cnt; m++)
                if (poly[m].Z < poly[keep[0]].Z)
                    keep[0] = m;
            for (int r = 1; r < nk; r++) {
                float far = -1f;
                for (int m = 0; m < cnt; m++) {
                    float dmin = dInfinity;
                    for (int s = 0; s < r; s++) {
                        float dx = poly[m].X - poly[keep[s]].X, dy = poly[m].Y - poly[keep[s]].Y;
                        dmin = Math.Min(dmin, dx * dx + dy * dy);
                    }
                    // Farthest-point selection spreads the kept points across the face plane,
                    // using squared distance in x and y.
                    if (dmin > far) { far = dmin; keep[r] = m; }
                }
            }

            for (int r = 0; r < nk; r++) {
                dVector3 q = poly[keep[r]];
                ContactGeom c = contacts[cur + r];
                c.pos = fc + RA[au] * q.X + RA[av] * q.Y + nr * q.Z;
                c.normal = -n12;
                c.depth = -q.Z;
                c.g1 = o1;
                c.g2 = o2;
            }
            return nk;
        }

        // Sutherland-Hodgman step: keep the part of the polygon where sign * coord[axis] <= h
        static int ClipPolygon(Span<dVector3> src, int n, Span<dVector3> dst, int axis, float sign, float h) {
            int m = 0;
            for (int i = 0; i < n; i++) {
                dVector3 P = src[i], Q = src[(i + 1) % n];
                // Vertices with dp <= 0 are kept. Only a strict sign change adds the crossing
                // point: dp = -1 and dq = 1 give the midpoint. An empty polygon returns 0.
                float dp = sign * P[axis] - h, dq = sign * Q[axis] - h;
                if (dp <= 0f)
                    dst[m++] = P;
                if ((dp < 0f && dq > 0f) || (dp > 0f && dq < 0f))
                    dst[m++] = P + (Q - P) * (dp / (dp - dq));
            }
            return m;
        }
    }
}
