/*
 * Builds one collidable ground from two heightfields. A track heightfield covers the square from 0
 * to length in X and Z, and an optional perimeter heightfield covers everything outside it. Height
 * and normal queries pick a heightfield by position, and the bounding box is the union of both.
 * Collisions run against each child in turn and are relabelled as belonging to this geom. Rays are
 * marched in node-sized steps, and only the short segment where a ray first drops below the
 * surface goes to full collision.
 */
using System;
using Microsoft.Xna.Framework;

namespace Ode
{
    public class TerrainTrackAndPerimeterY : Geom
    {
        float length;
        /// <summary>
        /// Cell size of the track grid. Example: 4096 heights give 64 nodes per side, and a length
        /// of 128 gives a node length of 2.
        /// </summary>
        float nodeLength;
        TerrainY[] terrain = new TerrainY[2];

        public TerrainTrackAndPerimeterY(Space space, float[] heightsTrack, float[] heightsPerimeter, float length)
            : base(space, false)
        {
            type = Class.TerrainTrackAndPerimeterY;

            this.length = length;

            int numNodesPerSide = (int)Math.Sqrt(heightsTrack.Length);
            this.nodeLength = length / numNodesPerSide;

            // The children are created with a null space. With a perimeter, they are tagged Track
            // and Perimeter so TerrainY.CollideTerrainUnits limits each one to its own cells.
            // Without one, the track keeps the Global type set by the TerrainY constructor and
            // answers for every position.
            if (heightsPerimeter != null)
            {
                terrain[0] = new TerrainY(null, heightsTrack, length);
                terrain[0].terrainType = TerrainY.TerrainType.Track;
                terrain[1] = new TerrainY(null, heightsPerimeter, length);
                terrain[1].terrainType = TerrainY.TerrainType.Perimeter;
            }
            else
            {
                terrain[0] = new TerrainY(null, heightsTrack, length);
                terrain[1] = null;
            }
        }

        internal bool IsOnTrack(float x, float z)
        {
            // Half-open square, so x equal to length already belongs to the perimeter.
            return (x >= 0 && x < length && z >= 0 && z < length);
        }

        internal float GetHeight(float x, float z)
        {
            // The Global type only occurs when there is no perimeter, so terrain[1] is read only
            // when it exists.
            if (terrain[0].terrainType == TerrainY.TerrainType.Global || IsOnTrack(x, z))
                return terrain[0].GetHeight(x, z);
            else
                return terrain[1].GetHeight(x, z);
        }

        public Vector3 GetNormal(float x, float z)
        {
            if (terrain[0].terrainType == TerrainY.TerrainType.Global || IsOnTrack(x, z))
                return terrain[0].GetNormal(x, z);
            else
                return terrain[1].GetNormal(x, z);
        }

        internal override void computeAABB()
        {
            // Merges the two child boxes component by component.
            if (terrain[1] != null)
            {
                terrain[0].computeAABB();
                terrain[1].computeAABB();
                aabb.Max = dVector3.Max(ref terrain[0].aabb.Max, ref terrain[1].aabb.Max);
                aabb.Min = dVector3.Min(ref terrain[0].aabb.Min, ref terrain[1].aabb.Min);
            }
            else
            {
                terrain[0].computeAABB();
                aabb = terrain[0].aabb;
            }
        }

        public override float PointDepth(ref dVector3 q)
        {
            return GetHeight(q.X, q.Z) - q.Y;
        }

        public static int CollideTerrainN(Geom o1, Geom o2, CollisionFlags flags, ContactGeomList contacts, int cur)
        {
            int i;
            TerrainTrackAndPerimeterY terrain = (TerrainTrackAndPerimeterY)o1;

            if (!(o2 is Ray))
            {
                // c is the top centre of o2's box and c2 is the bottom centre. The box diagonal d
                // serves as a generous margin for the early rejection.
                Vector3 c = new Vector3((o2.aabb.Min.X+o2.aabb.Max.X)/2.0f, o2.aabb.Max.Y, (o2.aabb.Min.Z+o2.aabb.Max.Z)/2.0f);
                Vector3 c2 = new Vector3(c.X, o2.aabb.Min.Y, c.Z);

                float d = (o2.aabb.Max - o2.aabb.Min).Length();
                float height = terrain.GetHeight(c.X, c.Z);
                if (c2.Y - d > height)
                    return 0;
                // Fully buried case: one contact at the top centre with a downward normal. Depth
                // is capped at half the box height. Example: box Y from 0 to 2 under height 5
                // gives 3, capped to 1.
                if (c.Y < height)
                {
                    ContactGeom c1 = contacts[cur];
                    c1.depth = height - o2.aabb.Max.Y;
                    float dmax = (o2.aabb.Max.Y - o2.aabb.Min.Y) / 2.0f;
                    if (c1.depth > dmax)
                        c1.depth = dmax;
                    c1.g1 = o1;
                    c1.g2 = o2;
                    c1.pos = (dVector3)c;
                    c1.normal = new dVector3(0, -1, 0);

                    return 1;
                }
            }

            int num = 0;

            // The second child's contacts are appended after the first's by advancing the slot
            // index by num.
            num += TerrainY.CollideTerrainN(terrain.terrain[0], o2, flags, contacts, cur + num);
            if (terrain.terrain[1] != null)
                num += TerrainY.CollideTerrainN(terrain.terrain[1], o2, flags, contacts, cur + num);

            // Children label contacts with themselves, so they are relabelled with the composite
            // that the caller collided.
            for (i = 0; i < num; i++)
                contacts[cur + i].g1 = o1;

            return num;
        }

        public static int FastCollideTerrainRay(Geom o1, Geom o2, CollisionFlags flags, ContactGeomList contacts, int cur)
        {
            TerrainTrackAndPerimeterY terrain = (TerrainTrackAndPerimeterY)o1;
            Ray ray = (Ray)o2;

            // origPos and maxLength save the ray so it can be restored after the temporary
            // shortening below.
            dVector3 origPos = ray.Pos;
            dVector3 pos = ray.Pos;
            float lengthStep = terrain.nodeLength;
            float maxLength = ray.length;
            float length = 0;

            dVector3 dir = ray.Dir * lengthStep;

            // Samples start at the origin itself. Example: with node length 1 and ray length 2.5,
            // the heights at distances 0, 1 and 2 are tested.
            while (length < maxLength)
            {
                if (terrain.GetHeight(pos.X, pos.Z) > pos.Y)
                {
                    // Steps back to the last sample above ground, shortens the ray to one node,
                    // and runs full collision only on that segment.
                    pos -= dir;
                    length -= lengthStep;
                    ray.final.posr.pos = pos;
                    ray.length = lengthStep;
                    SFAABB aabbNew = ray.AABB;
                    int num = CollideTerrainN(o1, o2, flags, contacts, cur);
                    // Restores the caller's ray before returning, whether or not contacts were
                    // found.
                    ray.length = maxLength;
                    ray.final.posr.pos = origPos;
                    SFAABB aabb2 = ray.AABB;

                    for (int i = 0; i < num; i++)
                        contacts[cur + i].g1 = o1;

                    return num;
                }
                pos += dir;
                length += lengthStep;
            }
            return 0;
        }

        public override int CollideRayThis(Ray ray, CollisionFlags flags, ContactGeomList contacts, int cur)
        {
            return FastCollideTerrainRay(this, ray, flags, contacts, cur);
        }
    }
}
