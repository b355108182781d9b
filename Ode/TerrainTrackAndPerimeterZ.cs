/*
 * Combines a track heightfield covering the square [0, length) on X and Y with an optional
 * perimeter heightfield that answers everywhere else. Height and normal queries go to one of the
 * two TerrainZ instances by position, and the bounding box encloses both. Collisions first try a
 * cheap test against the other geometry's box, then hand off to each TerrainZ and relabel the
 * contacts as this wrapper's. Rays are marched until a sample falls below ground.
 */
using System;
using Microsoft.Xna.Framework;

namespace Ode {
    public class TerrainTrackAndPerimeterZ : Geom {
        float length;
        float nodeLength;
        TerrainZ[] terrain = new TerrainZ[2];
        /// <summary>
        /// Both heightfields span the same length. Without a perimeter, terrain[0] keeps the Global
        /// type that the TerrainZ constructor sets.
        /// </summary>
        public TerrainTrackAndPerimeterZ(Space space, float[] heightsTrack, float[] heightsPerimeter, float length)
            : base(space, false)
        {
            type = Class.TerrainTrackAndPerimeterZ;
            this.length = length;

            // nodeLength comes from the track grid alone: 4096 heights give 64 nodes per side, so
            // length 128 gives 2-unit cells. FastCollideTerrainRay steps by this amount.
            int count = (int) Math.Sqrt(heightsTrack.Length);
            this.nodeLength = length / count;
            if (heightsPerimeter != null) {
                terrain[0] = new TerrainZ(null, heightsTrack, length);
                terrain[0].terrainType = TerrainZ.TerrainType.Track;
                terrain[1] = new TerrainZ(null, heightsPerimeter, length);
                terrain[1].terrainType = TerrainZ.TerrainType.Perimeter;
            } else {
                this.terrain[0] = new TerrainZ(null, heightsTrack, length);
                this.terrain[1] = null;
            }
        }

        internal bool IsOnTrack(float x, float y)
        {
            return x >= 0 && x < length && y >= 0 && y < length;
        }

        public float GetHeight(float x, float y)
        {
            // terrain[0] is Global only when no perimeter exists, so terrain[1] is never read
            // while it is null.
            if (terrain[0].terrainType == TerrainZ.TerrainType.Global
                || IsOnTrack(x, y)) 
                return terrain[0].GetHeight(x, y);
            else {
                return terrain[1].GetHeight(x, y);
            }
        }

        public Vector3 GetNormal(float x, float y)
        {
            if (terrain[0].terrainType == TerrainZ.TerrainType.Global
                || IsOnTrack(x, y))
                return terrain[0].GetNormal(x, y);
            else {
                return terrain[1].GetNormal(x, y);
            }
        }

        internal override void computeAABB()
        {
            if (terrain[1] != null) {
                terrain[0].computeAABB();
                terrain[1].computeAABB();
                // The per-axis max and min of the two boxes give a box that encloses both
                // heightfields.
                aabb.Max = dVector3.Max(ref terrain[0].aabb.Max, ref terrain[1].aabb.Max);
                aabb.Min = dVector3.Min(ref terrain[0].aabb.Min, ref terrain[1].aabb.Min);
            } else {
                terrain[0].computeAABB();
                aabb = terrain[0].aabb;
            }
        }

        public override float PointDepth(ref dVector3 q)
        {
            return GetHeight(q.X, q.Y) - q.Z;
        }

        public static int CollideTerrainN(Geom o1, Geom o2, CollisionFlags flags, ContactGeomList contacts, int cur) {
            TerrainTrackAndPerimeterZ terrain = (TerrainTrackAndPerimeterZ) o1;

            // Only the height under the center of o2's box is checked. The pair is rejected when
            // the box bottom is more than the box diagonal above that height. For example, a 2 by
            // 2 by 4 box with its bottom at 0 has a diagonal of about 4.9, so it is rejected only
            // if the ground there is below -4.9.
            if (!(o2 is Ray)) {
                Vector3 src = new Vector3(
                    (o2.aabb.Min.X + o2.aabb.Max.X) / 2,
                    (o2.aabb.Min.Y + o2.aabb.Max.Y) / 2,
                    o2.aabb.Max.Z);
                Vector3 src2 = new Vector3(src.X, src.Y, o2.aabb.Min.Z);
                float distance = (o2.aabb.Max - o2.aabb.Min).Length();
                float terrainHeight = terrain.GetHeight(src.X, src.Y);
                if (src2.Z - distance > terrainHeight) return 0;
                if (src.Z < terrainHeight) {
                    ContactGeom c = contacts[cur];
                    // A fully buried box gets one downward contact whose depth is clamped to half
                    // the box height. For a box from Z 0 to 4 under ground at 10, the depth of 6
                    // becomes 2.
                    c.depth = terrainHeight - o2.aabb.Max.Z;
                    float a = (o2.aabb.Max.Z - o2.aabb.Min.Z) / 2;
                    if (c.depth > a)
                        c.depth = a;
                    c.g1 = o1;
                    c.g2 = o2;
                    c.pos = (dVector3) src;
                    c.normal = new dVector3(0, 0, -1);
                    return 1;
                }
            }

            // The perimeter's contacts are written after the track's. g1 is then overwritten so
            // callers see this wrapper, not a sub-terrain.
            int sum = 0;
            sum += TerrainZ.CollideTerrainN(terrain.terrain[0], o2, flags, contacts, cur + sum);
            if (terrain.terrain[1] != null) {
                sum += TerrainZ.CollideTerrainN(terrain.terrain[1], o2, flags, contacts, cur + sum);
            }

            for (int i = 0; i < sum; i++) {
                contacts[cur + i].g1 = o1;
            }
            return sum;
        }
        public static int FastCollideTerrainRay(Geom o1, Geom o2, CollisionFlags flags, ContactGeomList contacts, int cur) {
            TerrainTrackAndPerimeterZ terrain = (TerrainTrackAndPerimeterZ) o1;
            Ray ray = (Ray) o2;

            // Sampling starts at the ray origin itself. At the first sample below ground, the ray
            // is moved back one step and shortened to one step, so CollideTerrainN only tests the
            // cells under that segment. The ray's origin, length and bounds are then restored.
            dVector3 src = ray.Pos;
            dVector3 pos = ray.Pos;
            float stepsize = terrain.nodeLength;
            float fromlength = ray.length;
            float sofar = 0;
            dVector3 dir = ray.Dir * stepsize;
            while (sofar < fromlength) {
                if (terrain.GetHeight(pos.X, pos.Y) > pos.Z) {
                    pos -= dir;
                    sofar -= stepsize;
                    ray.final.posr.pos = pos;
                    ray.length = stepsize;
                    var t = ray.AABB; // recompute bounds
                    int num = CollideTerrainN(o1, o2, flags, contacts, cur);
                    ray.length = fromlength;
                    ray.final.posr.pos = src;
                    t = ray.AABB; // recompute bounds
                    for (int i = 0; i < num; i++) {
                        ContactGeom c = contacts[cur + i];
                        c.g1 = o1;
                    }
                    return num;
                } else {
                    pos += dir;
                    sofar += stepsize;
                }
            }
            return 0;
        }

        public override int CollideRayThis(Ray ray, CollisionFlags flags, ContactGeomList contacts, int cur)
        {
            return FastCollideTerrainRay(this, ray, flags, contacts, cur);
        }
    }
}
