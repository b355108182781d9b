/*
 * Stores a square heightfield whose side is a power of two, with heights in rows along X indexed
 * by z*side+x. Coordinates wrap around, so the grid repeats as a tile. Each cell is split along
 * the diagonal from (x+1,z) to (x,z+1) into two triangles, which the height lookup and the
 * plane-based collision both use. CollideTerrainN first tries a cheap test on o2's bounding box,
 * then walks every cell under that box. Each cell is collided against planes first, with an
 * edge-ray fallback when that finds nothing. Scratch vectors, planes and contact lists are
 * instance fields, so every collision call overwrites them.
 */
using System;
using Microsoft.Xna.Framework;

namespace Ode
{
    public class TerrainY : Geom
    {
        float[] heights;
        float length;
        float nodeLength;
        /// <summary>
        /// Stored as the square root of heights.Length, truncated. The shift and mask below only
        /// address the array correctly when this is a power of two.
        /// </summary>
        int numNodesPerSide;
        int numNodesPerSideShift;
        int numNodesPerSideMask;
        /// <summary>
        /// minHeight and maxHeight are found once in the constructor. Only maxHeight feeds the
        /// bounding box.
        /// </summary>
        float minHeight;
        float maxHeight;
        /// <summary>
        /// Global tests every cell. Track and Perimeter are set by TerrainTrackAndPerimeterY to
        /// limit collision to cells inside or outside the grid.
        /// </summary>
        public TerrainType terrainType;

        static bool IsAPowerOfTwo(int f)
        {
            OdeMath.dAASSERT(f > 0);
            // Shifts out trailing zero bits. Only a value with a single set bit ends up exactly 1.
            // Example: 48 becomes 3 and fails, while 64 becomes 1 and passes.
            while ((f & 1) != 1)
                f >>= 1;
            return f == 1;
        }
        static int GetPowerOfTwo(int f)
        {
            OdeMath.dAASSERT(f > 0);
            int power = 0;
            // Counts trailing zero bits, which is the exponent for a power of two. Example: 64
            // gives 6.
            while ((f & 1) != 1)
            {
                power++;
                f >>= 1;
            }
            return power;
        }

        public TerrainY(Space space, float[] heights, float length)
            : base(space, false)
        {
            type = Class.TerrainY;

            this.length = length;

            this.heights = heights;
            this.numNodesPerSide = (int)Math.Sqrt(heights.Length);
            this.nodeLength = length / numNodesPerSide;
            this.numNodesPerSideShift = GetPowerOfTwo(numNodesPerSide);
            this.numNodesPerSideMask = numNodesPerSide - 1;

            minHeight = dInfinity;
            maxHeight = float.MinValue;
            // One pass over side*side entries; any heights beyond that square are ignored.
            for (int i = 0; i < numNodesPerSide * numNodesPerSide; i++)
            {
                if (heights[i] < minHeight)
                    minHeight = heights[i];
                if (heights[i] > maxHeight)
                    maxHeight = heights[i];
            }
            terrainType = TerrainType.Global;
        }

        internal override void computeAABB()
        {
            // Unbounded in X, Z and downward, capped only at the highest sample. Broadphase can
            // therefore reject only objects entirely above the terrain.
            aabb.Min.X = float.MinValue;
            aabb.Max.X = dInfinity;
            aabb.Min.Y = float.MinValue;
            aabb.Max.Y = maxHeight;
            aabb.Min.Z = float.MinValue;
            aabb.Max.Z = dInfinity;
        }

        public float GetHeight(int x, int z)
        {
            // The mask wraps the indices into the grid. Example with side 64: x = -1 reads column
            // 63, and x = 65 reads column 1. The shift by 6 multiplies z by the row length.
            int index = ((z & numNodesPerSideMask) << numNodesPerSideShift) + (x & numNodesPerSideMask);
            return heights[index];
        }
        public float GetHeight(float x, float z)
        {
            // xPos and zPos are the fractions across the cell, from 0 to 1.
            int xIndex = (int)Math.Floor(x / nodeLength);
            int zIndex = (int)Math.Floor(z / nodeLength);
            float xPos = (x - xIndex * nodeLength) / nodeLength;
            float zPos = (z - zIndex * nodeLength) / nodeLength;

            float height;
            // A sum below 1 lies in triangle A(x,z), B(x+1,z), C(x,z+1), interpolated from corner
            // A. Example with node length 1 at (0.25, 0.5): sum 0.75, so height is h0 +
            // 0.25*(hB-h0) + 0.5*(hC-h0).
            if (xPos + zPos < 1)
            {
                float h0 = GetHeight(xIndex, zIndex);

                height = h0 +
                    (GetHeight(xIndex + 1, zIndex) - h0) * xPos +
                    (GetHeight(xIndex, zIndex + 1) - h0) * zPos;
            }
            else
            {
                // Upper triangle: interpolates from the far corner D(x+1,z+1) toward B and C, with
                // weights measured from D's side of the cell.
                float h0 = GetHeight(xIndex + 1, zIndex + 1);

                height = h0 +
                    (GetHeight(xIndex + 1, zIndex) - h0) * (1 - zPos) +
                    (GetHeight(xIndex, zIndex + 1) - h0) * (1 - xPos);
            }
            return height;
        }

        /// <summary>
        /// Uses the normal at the grid node at the floor of the position; it is not interpolated
        /// across the cell.
        /// </summary>
        public Vector3 GetNormal(float x, float z)
        {
            int xIndex = (int)Math.Floor(x / nodeLength);
            int zIndex = (int)Math.Floor(z / nodeLength);

            return GetNormal(xIndex, zIndex);
        }
        public Vector3 GetNormal(int x, int z)
        {
            // Central differences across two node lengths. Neighbour indices wrap, so edge nodes
            // use samples from the opposite side of the grid.
            Vector3 v1 = new Vector3(2 * nodeLength, 0, 0);
            Vector3 v2 = new Vector3(0, 0, 2 * nodeLength);
            v1.Y = GetHeight(x + 1, z) - GetHeight(x - 1, z);
            v2.Y = GetHeight(x, z + 1) - GetHeight(x, z - 1);
            // The cross product order makes flat ground point up. With equal heights, v2 (0,0,2n)
            // crossed with v1 (2n,0,0) is (0,4n²,0).
            Vector3 normal = Vector3.Cross(v2, v1);
            normal.Normalize();
            return normal;
        }

        /// <summary>
        /// Checks that pos lies in cell (nx,nz) and in triangle w: 0 is the half toward (nx,nz), 1
        /// the half toward (nx+1,nz+1). Both checks include the boundary.
        /// </summary>
        internal bool IsOnTerrain(int nx, int nz, int w, dVector3 pos)
        {
            float minX = nx * nodeLength;
            float minZ = nz * nodeLength;
            float maxX = (nx + 1) * nodeLength;
            float maxZ = (nz + 1) * nodeLength;

            if (pos.X < minX || pos.X > maxX)
                return false;
            if (pos.Z < minZ || pos.Z > maxZ)
                return false;

            float xPos = (pos.X - nx * nodeLength) / nodeLength;
            float zPos = (pos.Z - nz * nodeLength) / nodeLength;

            if (w == 0 && xPos + zPos > 1)
                return false;
            if (w == 1 && xPos + zPos < 1)
                return false;

            return true;
        }

        /// <summary>
        /// Positive when the point lies below the surface.
        /// </summary>
        public override float PointDepth(ref dVector3 q)
        {
            return GetHeight(q.X, q.Z) - q.Y;
        }

        /// <summary>
        /// 2D cross product in the XZ plane. Its sign tells which side of edge a the offset b lies
        /// on.
        /// </summary>
        private float dCROSS2(ref dVector3 a, ref dVector3 b)
        {
            return (a.X) * (b.Z) - (a.Z) * (b.X);
        }

        /// <summary>
        /// Per-instance scratch values that are reused across calls, so collision on the same
        /// instance must not run concurrently.
        /// </summary>
        Plane planeACB = new Plane(null, new dVector3(), 0);
        Plane planeDBC = new Plane(null, new dVector3(), 0);
        dVector3 A = new dVector3();
        dVector3 B = new dVector3();
        dVector3 C = new dVector3();
        dVector3 D = new dVector3();
        dVector3 BD = new dVector3();
        dVector3 CD = new dVector3();
        dVector3 BC = new dVector3();
        dVector3 AB = new dVector3();
        dVector3 AC = new dVector3();
        dVector3 E = new dVector3();
        dVector3 F = new dVector3();
        dVector3 CE = new dVector3();
        dVector3 FB = new dVector3();
        dVector3 AD = new dVector3();
        dVector3 Normal = new dVector3();
        dVector3 I = new dVector3();
        /// <summary>
        /// Collides o2 against the infinite planes of the cell's two triangles. It keeps only
        /// contacts whose XZ projection falls inside that triangle and returns how many it wrote
        /// from slot cur on.
        /// </summary>
        int CollideTerrainUnitPlanes(int x, int z, Geom o2, Geom.CollisionFlags flags, ContactGeomList contacts, int cur)
        {
            int num = 0;

            A.X = x * nodeLength;
            A.Z = z * nodeLength;
            A.Y = GetHeight(x, z);
            B.X = (x + 1) * nodeLength;
            B.Z = z * nodeLength;
            B.Y = GetHeight(x + 1, z);
            C.X = x * nodeLength;
            C.Z = (z + 1) * nodeLength;
            C.Y = GetHeight(x, z + 1);
            D.X = (x + 1) * nodeLength;
            D.Z = (z + 1) * nodeLength;
            D.Y = GetHeight(x + 1, z + 1);

            BC.X = C.X - B.X;
            BC.Y = C.Y - B.Y;
            BC.Z = C.Z - B.Z;

            AB.X = B.X - A.X;
            AB.Y = B.Y - A.Y;
            AB.Z = B.Z - A.Z;

            AC.X = C.X - A.X;
            AC.Y = C.Y - A.Y;
            AC.Z = C.Z - A.Z;

            // AC × AB has a positive Y part, n², for any heights, so the plane normal faces up. d
            // places the plane through A.
            dVector3.Cross(ref AC, ref AB, out planeACB.normal);
            planeACB.normal.Normalize();
            planeACB.d = dVector3.Dot(ref planeACB.normal, ref A);

            int count = o2.CollideThisPlane(planeACB, flags, contactsP, 0);
            for (int i = 0; i < count; i++)
            {
                ContactGeom c = contactsP[i];

                I.X = c.pos.X - A.X;
                I.Z = c.pos.Z - A.Z;

                // Relative to A, these tests reduce to offset Z ≥ 0, then offset X ≥ 0. The test
                // from B then requires the two in-cell fractions to sum to at most 1, which keeps
                // only the triangle ACB.
                if (dCROSS2(ref AB, ref I) >= 0)
                {
                    if (dCROSS2(ref AC, ref I) <= 0)
                    {
                        I.X = c.pos.X - B.X;
                        I.Z = c.pos.Z - B.Z;

                        if (dCROSS2(ref BC, ref I) >= 0)
                        {
                            ContactGeom contact = contacts[cur + num];
                            contact.pos = c.pos;
                            // The plane normal faces up, so the copied normal faces down, matching
                            // the (0,-1,0) used by the buried-box case.
                            contact.normal = -c.normal;
                            contact.depth = c.depth;
                            contact.color = Color.Black;
                            num++;
                        }
                    }
                }
            }

            BD.X = D.X - B.X;
            BD.Y = D.Y - B.Y;
            BD.Z = D.Z - B.Z;

            CD.X = D.X - C.X;
            CD.Y = D.Y - C.Y;
            CD.Z = D.Z - C.Z;

            // BD × CD also has a Y part of n², so this plane faces up too.
            dVector3.Cross(ref BD, ref CD, out planeDBC.normal);
            planeDBC.normal.Normalize();
            planeDBC.d = dVector3.Dot(ref planeDBC.normal, ref D);

            count = o2.CollideThisPlane(planeDBC, flags, contactsP, 0);
            for (int i = 0; i < count; i++)
            {
                ContactGeom c = contactsP[i];

                I.X = c.pos.X - B.X;
                I.Z = c.pos.Z - B.Z;

                // These tests keep points with X ≤ x+1 and Z ≤ z+1 (in node units) and a fraction
                // sum of at least 1. Because the diagonal is included in both triangles, a point
                // on it can yield one contact from each plane.
                if (dCROSS2(ref BD, ref I) >= 0)
                {
                    if (dCROSS2(ref BC, ref I) <= 0)
                    {
                        I.X = c.pos.X - C.X;
                        I.Z = c.pos.Z - C.Z;

                        if (dCROSS2(ref CD, ref I) <= 0)
                        {
                            ContactGeom contact = contacts[cur + num];
                            contact.pos = c.pos;
                            contact.normal = -c.normal;
                            contact.depth = c.depth;
                            contact.color = Color.Black;
                            num++;
                        }
                    }
                }
            }

            return num;
        }
        /// <summary>
        /// contactsP receives raw plane contacts. contactsA and contactsB hold the hits of the two
        /// opposite edge rays.
        /// </summary>
        ContactGeomList contactsA = new ContactGeomList(10);
        ContactGeomList contactsB = new ContactGeomList(10);
        ContactGeomList contactsP = new ContactGeomList(10);
        Ray ray = new Ray(null, 0);
        /// <summary>
        /// Fallback test along the cell edges BD, BC and CD. For each edge, an endpoint inside o2
        /// becomes a contact. If rays cast from both ends toward each other both hit o2, the
        /// midpoint of the two hits is added too. Up to three contacts per edge, nine per cell, are
        /// written from slot cur on.
        /// </summary>
        int CollideTerrainUnitRays(int x, int z, Geom o2, Geom.CollisionFlags flags, ContactGeomList contacts, int cur)
        {
            int num = 0;

            B.X = (x + 1) * nodeLength;
            B.Z = z * nodeLength;
            B.Y = GetHeight(x + 1, z);
            C.X = x * nodeLength;
            C.Z = (z + 1) * nodeLength;
            C.Y = GetHeight(x, z + 1);
            D.X = (x + 1) * nodeLength;
            D.Z = (z + 1) * nodeLength;
            D.Y = GetHeight(x + 1, z + 1);

            int insideCount = 0;
            float depth;
            if ((depth = o2.PointDepth(ref B)) > 0)
            {
                ContactGeom c = contacts[cur + num];
                c.pos = B;
                c.depth = depth;
                c.color = Color.Black;
                num++;
                insideCount++;
            }
            if ((depth = o2.PointDepth(ref D)) > 0)
            {
                ContactGeom c = contacts[cur + num];
                c.pos = D;
                c.depth = depth;
                c.color = Color.Black;
                num++;
                insideCount++;
            }

            BD.X = D.X - B.X;
            BD.Y = D.Y - B.Y;
            BD.Z = D.Z - B.Z;
            // Normalize returns the original length, so the ray covers exactly the edge from B to
            // D.
            ray.length = BD.Normalize();
            ray.Dir = BD;
            ray.Pos = B;
            if (o2.CollideRayThis(ray, flags, contactsA, 0) > 0)
            {
                ray.Pos = D;
                ray.Dir = -BD;
                if (o2.CollideRayThis(ray, flags, contactsB, 0) > 0)
                {
                    ContactGeom c = contacts[cur + num];
                    c.pos = (contactsA[0].pos + contactsB[0].pos) / 2f;
                    c.depth = o2.PointDepth(ref c.pos);
                    c.color = Color.Black;
                    num++;
                    insideCount++;
                }
            }

            // The normal for this edge's contacts comes from the cross of BD with CE. CE runs from
            // C to E(x+2,z) and crosses BD at its midpoint, which averages the slopes on both
            // sides. On flat ground it points down.
            if (insideCount > 0)
            {
                C.X = x * nodeLength;
                C.Z = (z + 1) * nodeLength;
                C.Y = GetHeight(x, z + 1);
                E.X = (x + 2) * nodeLength;
                E.Z = z * nodeLength;
                E.Y = GetHeight(x + 2, z);
                CE.X = E.X - C.X;
                CE.Y = E.Y - C.Y;
                CE.Z = E.Z - C.Z;
                BD.X = D.X - B.X;
                BD.Y = D.Y - B.Y;
                BD.Z = D.Z - B.Z;
                OdeMath.dCROSS(out  Normal, ref CE, ref BD);
                OdeMath.dNormalize3(ref Normal);

                // Only the contacts added for this edge, the last insideCount slots, get this
                // normal.
                for (int i = num - insideCount; i < num; i++)
                {
                    ContactGeom c = contacts[cur + i];
                    c.normal = Normal;
                }
            }

            // B and C are tested again, so one corner can produce separate contacts for two edges,
            // each with its own normal.
            insideCount = 0;
            if ((depth = o2.PointDepth(ref B)) > 0)
            {
                ContactGeom c = contacts[cur + num];
                c.pos = B;
                c.depth = depth;
                c.color = Color.Black;
                num++;
                insideCount++;
            }
            if ((depth = o2.PointDepth(ref C)) > 0)
            {
                ContactGeom c = contacts[cur + num];
                c.pos = C;
                c.depth = depth;
                c.color = Color.Black;
                num++;
                insideCount++;
            }

            BC.X = C.X - B.X;
            BC.Y = C.Y - B.Y;
            BC.Z = C.Z - B.Z;
            ray.length = BC.Normalize();
            ray.Dir = BC;
            ray.Pos = B;
            if (o2.CollideRayThis(ray, flags, contactsA, 0) > 0)
            {
                ray.Pos = C;
                ray.Dir = -BC;
                if (o2.CollideRayThis(ray, flags, contactsB, 0) > 0)
                {
                    ContactGeom c = contacts[cur + num];
                    c.pos = (contactsA[0].pos + contactsB[0].pos) / 2f;
                    c.depth = o2.PointDepth(ref c.pos);
                    c.color = Color.Black;
                    insideCount++;
                    num++;
                }
            }

            // The diagonal BC uses the cross of the cell's two diagonals, AD × BC, which also
            // points down on flat ground.
            if (insideCount > 0)
            {
                A.X = x * nodeLength;
                A.Z = z * nodeLength;
                A.Y = GetHeight(x, z);
                D.X = (x + 1) * nodeLength;
                D.Z = (z + 1) * nodeLength;
                D.Y = GetHeight(x + 1, z + 1);
                AD.X = D.X - A.X;
                AD.Y = D.Y - A.Y;
                AD.Z = D.Z - A.Z;
                BC.X = C.X - B.X;
                BC.Y = C.Y - B.Y;
                BC.Z = C.Z - B.Z;
                OdeMath.dCROSS(out Normal, ref AD, ref BC);
                OdeMath.dNormalize3(ref Normal);

                for (int i = num - insideCount; i < num; i++)
                {
                    ContactGeom c = contacts[cur + i];
                    c.normal = Normal;
                }
            }

            insideCount = 0;
            if ((depth = o2.PointDepth(ref C)) > 0)
            {
                ContactGeom c = contacts[cur + num];
                c.pos = C;
                c.depth = depth;
                c.color = Color.Black;
                num++;
                insideCount++;
            }
            if ((depth = o2.PointDepth(ref D)) > 0)
            {
                ContactGeom c = contacts[cur + num];
                c.pos = D;
                c.depth = depth;
                c.color = Color.Black;
                num++;
                insideCount++;
            }

            CD.X = D.X - C.X;
            CD.Y = D.Y - C.Y;
            CD.Z = D.Z - C.Z;
            ray.length = CD.Normalize();
            ray.Dir = CD;
            ray.Pos = C;
            if (o2.CollideRayThis(ray, flags, contactsA, 0) > 0)
            {
                ray.Pos = D;
                ray.Dir = -CD;
                if (o2.CollideRayThis(ray, flags, contactsB, 0) > 0)
                {
                    ContactGeom c = contacts[cur + num];
                    c.pos = (contactsA[0].pos + contactsB[0].pos) / 2f;
                    c.depth = o2.PointDepth(ref c.pos);
                    c.color = Color.Black;
                    num++;
                    insideCount++;
                }
            }

            // F(x,z+2) to B crosses CD at its midpoint, so FB × CD gives the averaged normal for
            // the CD edge.
            if (insideCount > 0)
            {
                F.X = x * nodeLength;
                F.Z = (z + 2) * nodeLength;
                F.Y = GetHeight(x, z + 2);
                B.X = (x + 1) * nodeLength;
                B.Z = z * nodeLength;
                B.Y = GetHeight(x + 1, z);
                FB.X = B.X - F.X;
                FB.Y = B.Y - F.Y;
                FB.Z = B.Z - F.Z;
                CD.X = D.X - C.X;
                CD.Y = D.Y - C.Y;
                CD.Z = D.Z - C.Z;
                OdeMath.dCROSS(out Normal, ref FB, ref CD);
                OdeMath.dNormalize3(ref Normal);

                for (int i = num - insideCount; i < num; i++)
                {
                    ContactGeom c = contacts[cur + i];
                    c.normal = Normal;
                }
            }

            return num;
        }

        public enum TerrainType { Track, Perimeter, Global };

        internal bool IsOnTrack(int Ax, int Az)
        {
            return (Ax >= 0 && Ax < numNodesPerSide && Az >= 0 && Az < numNodesPerSide);
        }

        /// <summary>
        /// Converts the box to a range of cells, with the upper bound exclusive. Example with node
        /// length 2 and X from 3 to 5.5: minX 1 and maxX 3, so columns 1 and 2 are tested.
        /// </summary>
        public static int CollideTerrainUnits(TerrainY terrain, SFAABB aabb, Geom o2, CollisionFlags flags, ContactGeomList contacts, int cur, bool collideTerrainUnitRays)
        {
            int num = 0;

            int minX = (int)Math.Floor(aabb.Min.X / terrain.nodeLength);
            int maxX = (int)Math.Floor(aabb.Max.X / terrain.nodeLength) + 1;
            int minZ = (int)Math.Floor(aabb.Min.Z / terrain.nodeLength);
            int maxZ = (int)Math.Floor(aabb.Max.Z / terrain.nodeLength) + 1;
            for (int x = minX; x < maxX; x++)
            {
                for (int z = minZ; z < maxZ; z++)
                {
                    // Global cells pass without a check and may lie outside the grid, reading
                    // wrapped heights.
                    switch (terrain.terrainType)
                    {
                        case TerrainType.Track:
                            if (!terrain.IsOnTrack(x, z))
                                continue;
                            break;
                        case TerrainType.Perimeter:
                            if (terrain.IsOnTrack(x, z))
                                continue;
                            break;
                    }
                    num += terrain.CollideTerrainUnitPlanes(x, z, o2, flags, contacts, cur + num);
                }
            }
            // Edge rays are a fallback, tried only when requested and the plane pass found
            // nothing.
            if (collideTerrainUnitRays && num == 0)
            {
                for (int x = minX; x < maxX; x++)
                {
                    for (int z = minZ; z < maxZ; z++)
                    {
                        switch (terrain.terrainType)
                        {
                            case TerrainType.Track:
                                if (!terrain.IsOnTrack(x, z))
                                    continue;
                                break;
                            case TerrainType.Perimeter:
                                if (terrain.IsOnTrack(x, z))
                                    continue;
                                break;
                        }
                        num += terrain.CollideTerrainUnitRays(x, z, o2, flags, contacts, cur + num);
                    }
                }
            }

            return num;
        }

        public static int CollideTerrainN(Geom o1, Geom o2, CollisionFlags flags, ContactGeomList contacts, int cur)
        {
            int i;
            TerrainY terrain = (TerrainY)o1;

            // Rays skip the box test, and the ray fallback is disabled for them below, since a ray
            // has no inside for PointDepth to measure.
            if (!(o2 is Ray))
            {
                if (terrain.terrainType == TerrainType.Global)
                {
                    Vector3 c = new Vector3((o2.aabb.Min.X + o2.aabb.Max.X) / 2.0f, o2.aabb.Max.Y, (o2.aabb.Min.Z + o2.aabb.Max.Z) / 2.0f);
                    float height = terrain.GetHeight(c.X, c.Z);
                    // The box is widened by a quarter of its height above and below. Example: Y
                    // from 0 to 4 gives -1 to 5, so terrain under -1 is rejected and terrain above
                    // 5 counts as burying the object.
                    float minY = o2.aabb.Min.Y - (o2.aabb.Max.Y - o2.aabb.Min.Y) / 4.0f;
                    if (minY > height)
                        return 0;
                    float maxY = o2.aabb.Max.Y + (o2.aabb.Max.Y - o2.aabb.Min.Y) / 4.0f;
                    if (maxY < height)
                    {
                        ContactGeom c1 = contacts[cur];
                        // Buried contact at the top centre, pointing down, with depth capped at
                        // half the box height. Example: height 7 over Y from 0 to 4 gives 3,
                        // capped to 2.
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
            }

            int num = CollideTerrainUnits(terrain, o2.aabb, o2, flags, contacts, cur, !(o2 is Ray));

            // Cell contacts are written without geom references, so both geoms are filled in here.
            for (i = 0; i < num; i++)
            {
                ContactGeom c = contacts[cur + i];
                c.g1 = o1;
                c.g2 = o2;
            }

            return num;
        }

        public static int FastCollideTerrainRay(Geom o1, Geom o2, CollisionFlags flags, ContactGeomList contacts, int cur)
        {
            TerrainY terrain = (TerrainY)o1;
            Ray ray = (Ray)o2;

            dVector3 dir = ray.Dir;
            dVector3 origPos = ray.Pos;
            dVector3 pos = ray.Pos;
            // The step is at most the ray length, and the first sample is one step along the ray,
            // not the origin. Example: node length 1 and ray length 2.5 test distances 1 and 2.
            float lengthStep = Math.Min(terrain.nodeLength, ray.length);
            dir *= lengthStep;
            float maxLength = ray.length;
            float length = 0;
            pos += dir;

            length += lengthStep;
            while (length <= maxLength)
            {
                if (terrain.GetHeight(pos.X, pos.Z) > pos.Y)
                {
                    // Backs up to the previous sample and collides only a one-step segment from
                    // there, then restores the caller's length and position before returning.
                    pos -= dir;
                    length -= lengthStep;
                    ray.final.posr.pos = pos;
                    ray.length = lengthStep;
                    SFAABB aabbNew = ray.AABB;
                    int num = CollideTerrainN(o1, o2, flags, contacts, cur);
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
    }
}
