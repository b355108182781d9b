/*
 * Models a heightfield that repeats endlessly over a square grid of samples, with each cell split
 * into two triangles along the diagonal from corner (x+1, y) to corner (x, y+1). Heights are read
 * with wrap-around indexing and interpolated inside a triangle. Collision tries a quick test under
 * the center of the other geometry's box, then collides it with the triangle planes of every cell
 * under that box. If that finds nothing, it falls back to probing cell edges and corners. Scratch
 * vectors, planes, a ray and contact lists are instance fields reused by every collision call.
 */
using System;
using Microsoft.Xna.Framework;

namespace Ode {
    public class TerrainZ : Geom {
        /// <summary>
        /// Track limits collisions to cells of the single tile [0, numNodesPerSide) on both axes,
        /// and Perimeter to cells outside it. Global, the constructor's default, visits every cell.
        /// </summary>
        public enum TerrainType {
            Track = 0,
            Perimeter = 1,
            Global = 2
        }
        float[] heights;
        float length;
        float nodeLength;
        int numNodesPerSide;
        /// <summary>
        /// The shift and mask turn grid coordinates into array indices. They are only correct when
        /// numNodesPerSide is a power of two.
        /// </summary>
        int numNodesPerSideShift;
        int numNodesPerSideMask;
        float minHeight, maxHeight;
        public TerrainType terrainType;
        /// <summary>
        /// Strips trailing zero bits and checks that exactly one set bit is left. f must be
        /// positive, because for zero no set bit is ever found and the loop never ends.
        /// </summary>
        static bool IsAPowerOfTwo(int f)
        {
            OdeMath.dAASSERT(f > 0);

            while ((f & 1) != 1)
                f >>= 1;

            return f == 1;
        }
        /// <summary>
        /// Counts trailing zero bits, which for a power of two is its base-2 logarithm: 64 gives 6.
        /// For other values, such as 48 giving 4, the result is not a usable shift.
        /// </summary>
        static int GetPowerOfTwo(int f)
        {
            OdeMath.dAASSERT(f > 0);

            int result = 0;
            while ((f & 1) != 1) {
                result++;
                f >>= 1;
            }

            return result;
        }
        public TerrainZ(Space space, float[] heights, float length)
            : base(space, false)
        {
            type = Class.TerrainZ;
            this.length = length;
            this.heights = heights;
            // The heights array is read as a square: 4096 values give 64 nodes per side, shift 6
            // and mask 63.
            numNodesPerSide = (int) Math.Sqrt(heights.Length);
            nodeLength = length / numNodesPerSide;
            numNodesPerSideShift = GetPowerOfTwo(numNodesPerSide);
            numNodesPerSideMask = numNodesPerSide - 1;

            // maxHeight later becomes the top of the bounding box.
            this.minHeight = dInfinity;
            this.maxHeight = float.MinValue;
            for (int i = 0; i < numNodesPerSide * numNodesPerSide; i++) {
                if (heights[i] < this.minHeight) this.minHeight = heights[i];
                if (heights[i] > this.maxHeight) this.maxHeight = heights[i];
            }
            terrainType = TerrainType.Global;
        }
        /// <summary>
        /// X, Y and downward Z are unbounded because the surface repeats and the solid lies beneath
        /// it. Only the top is limited, to the highest sample.
        /// </summary>
        internal override void computeAABB()
        {
            aabb.Min.X = float.MinValue;
            aabb.Max.X = dInfinity;
            aabb.Min.Y = float.MinValue;
            aabb.Max.Y = dInfinity;
            aabb.Min.Z = float.MinValue;
            aabb.Max.Z = maxHeight;
        }
        
        /// <summary>
        /// Indices wrap through the mask, including negative ones through two's complement. With 64
        /// nodes per side, x = 65 reads column 1 and x = -1 reads column 63.
        /// </summary>
        public float GetHeight(int x, int y)
        {
            return heights[((y & numNodesPerSideMask) << numNodesPerSideShift) + (x & numNodesPerSideMask)];
        }

        /// <summary>
        /// Example with 2-unit cells at (3, 1): the cell is (1, 0) and X = Y = 0.5. X + Y is not
        /// below 1, so the upper branch starts at corner (2, 1) and moves half-way toward corners
        /// (2, 0) and (1, 1).
        /// </summary>
        public float GetHeight(float x, float y)
        {
            int nx = (int) Math.Floor(x / nodeLength);
            int ny = (int) Math.Floor(y / nodeLength);
            float X = (x - nx * nodeLength) / nodeLength;
            float Y = (y - ny * nodeLength) / nodeLength;
            float R, H;
            if (X + Y < 1) {
                H = GetHeight(nx, ny);
                R = H + (GetHeight(nx + 1, ny) - H) * X + (GetHeight(nx, ny + 1) - H) * Y;
            } else {
                H = GetHeight(nx + 1, ny + 1);
                R = H + (GetHeight(nx + 1, ny) - H) * (1f - Y) + (GetHeight(nx, ny + 1) - H) * (1f - X);
            }
            return R;
        }

        /// <summary>
        /// Takes the normal at the cell's lower corner node, with no blending between nodes.
        /// </summary>
        public Vector3 GetNormal(float x, float y)
        {
            int nx = (int) Math.Floor(x / nodeLength);
            int ny = (int) Math.Floor(y / nodeLength);

            return GetNormal(nx, ny);
        }
        /// <summary>
        /// Central differences over two cells per axis give X and Y slope vectors. Crossing Y with
        /// X gives a Z part of -4 times nodeLength squared before normalizing, so the normal always
        /// points downward; flat ground gives (0, 0, -1).
        /// </summary>
        public Vector3 GetNormal(int x, int y)
        {
            Vector3 pos1 = new Vector3(2*nodeLength,0,0);
            Vector3 pos2 = new Vector3(0,2 * nodeLength,0);
            pos1.Z = GetHeight(x + 1, y) - GetHeight(x - 1, y);
            pos2.Z = GetHeight(x, y + 1) - GetHeight(x , y - 1);
            Vector3 normal = Vector3.Cross(pos2, pos1);
            normal.Normalize();
            return normal;
        }

        /// <summary>
        /// Tests whether pos lies in cell (nx, ny), edges included. When w is 0 it must also be in
        /// the lower triangle, and when w is 1 in the upper one; a point on the diagonal passes
        /// both.
        /// </summary>
        internal bool IsOnTerrain(int nx, int ny, int w, dVector3 pos)
        {
            float fromx = nx * nodeLength;
            float fromy = ny * nodeLength;
            float tox = (nx + 1) * nodeLength;
            float toy = (ny + 1) * nodeLength;
            if (pos.X < fromx || pos.X > tox)
                return false;
            if (pos[1] < fromy || pos[1] > toy)
                return false;

            float X = (pos[0] - nx * nodeLength) / nodeLength;
            float Y = (pos[1] - ny * nodeLength) / nodeLength;
            if (w == 0 && X + Y > 1) return false;
            if (w == 1 && X + Y < 1) return false;
            return true;
        }

        /// <summary>
        /// The result is positive when q is below the surface.
        /// </summary>
        public override float PointDepth(ref dVector3 q)
        {
            return GetHeight(q.X, q.Y) - q.Z;
        }

        /// <summary>
        /// Every cell collision overwrites these fields, so collisions against one instance must
        /// not overlap. contactsP, contactsA and contactsB hold o2's raw results before filtering.
        /// </summary>
        Plane planeABC = new Plane(null, new dVector3(), 0.0f);
        Plane planeDCB = new Plane(null, new dVector3(), 0.0f);
        dVector3 A = new dVector3(),
                 B = new dVector3(),
                 C = new dVector3(),
                 D = new dVector3(),
                 BD = new dVector3(),
                 CD = new dVector3(),
                 BC = new dVector3(),
                 AB = new dVector3(),
                 AC = new dVector3(),
                 E = new dVector3(),
                 F = new dVector3(),
                 CE = new dVector3(),
                 FB = new dVector3(),
                 AD = new dVector3(),
                 Normal = new dVector3();
        Vector2 I = new Vector2();
        Ray ray = new Ray(null, 0.0f);
        ContactGeomList contactsA = new ContactGeomList(10);
        ContactGeomList contactsB = new ContactGeomList(10);
        ContactGeomList contactsP = new ContactGeomList(10);
        /// <summary>
        /// This is the Z part of the 2D cross product. Its sign tells which side of a the point b
        /// lies on.
        /// </summary>
        float dCROSS2(ref dVector3 a, ref Vector2 b) {
            return a.X*b.Y - a.Y*b.X;
        }
        /// <summary>
        /// Collides o2 with the plane of triangle ABC, then the plane of triangle BDC. Only
        /// contacts whose X and Y fall inside that triangle are kept; their normal is reversed and
        /// they are written from cur onward. The return value is how many were written.
        /// </summary>
        int CollideTerrainUnitPlanes(int x, int y, Geom o2, CollisionFlags flags, ContactGeomList contacts, int cur) {
            int numc = 0, sum = 0;

            A.X = x * nodeLength;
            A.Y = y * nodeLength;
            A.Z = GetHeight(x, y);
            B.X = (x + 1) * nodeLength;
            B.Y = y * nodeLength;
            B.Z = GetHeight(x + 1, y);
            C.X = x * nodeLength;
            C.Y = (y + 1) * nodeLength;
            C.Z = GetHeight(x, y + 1);
            D.X = (x + 1) * nodeLength;
            D.Y = (y + 1) * nodeLength;
            D.Z = GetHeight(x + 1, y + 1);

            BC.X = C.X - B.X; BC.Y = C.Y - B.Y; BC.Z = C.Z - B.Z;
            AB.X = B.X - A.X; AB.Y = B.Y - A.Y; AB.Z = B.Z - A.Z;
            AC.X = C.X - A.X; AC.Y = C.Y - A.Y; AC.Z = C.Z - A.Z;
            // For flat ground, AB x AC is (0, 0, nodeLength squared), so the normal points up. d
            // puts the plane through A.
            dVector3.Cross(ref AB, ref AC, out planeABC.normal);
            planeABC.normal.Normalize();
            planeABC.d = dVector3.Dot(ref planeABC.normal, ref A);
            numc = o2.CollideThisPlane(planeABC, flags, contactsP, 0);
            for (int j = 0; j < numc; j++) {
                ContactGeom current = contactsP[j];
                // is it in A B C?
                I.X = current.pos.X - A.X;
                I.Y = current.pos.Y - A.Y;
                // Points on the edges count as inside. AB rejects points below row y, AC rejects
                // points left of column x, and BC, measured from B, rejects points past the
                // diagonal.
                if (dCROSS2(ref AB, ref I) < 0) continue;
                if (dCROSS2(ref AC, ref I) > 0) continue;
                I.X = current.pos.X - B.X;
                I.Y = current.pos.Y - B.Y;
                if (dCROSS2(ref BC, ref I) < 0) continue;
                ContactGeom c = contacts[cur + sum];
                c.pos = current.pos;
                c.normal = -current.normal;
                c.depth = current.depth;
                c.color = Color.Black;
                sum++;
            }

            BD.X = D.X-B.X; BD.Y = D.Y - B.Y; BD.Z = D.Z - B.Z;
            CD.X = D.X - C.X; CD.Y = D.Y - C.Y; CD.Z = D.Z - C.Z;
            dVector3.Cross(ref CD, ref BD, out planeDCB.normal);
            planeDCB.normal.Normalize();
            planeDCB.d = dVector3.Dot(ref planeDCB.normal, ref D);
            numc = o2.CollideThisPlane(planeDCB, flags, contactsP, 0);
            for (int j = 0; j < numc; j++) {
                ContactGeom current = contactsP[j];
                // is it in B D C?
                I.X = current.pos.X - B.X;
                I.Y = current.pos.Y - B.Y;
                // BD rejects points right of column x+1, and BC rejects points on the ABC side.
                // CD, measured from C, rejects points above row y+1.
                if (dCROSS2(ref BD, ref I) < 0) continue;
                if (dCROSS2(ref BC, ref I) > 0) continue;
                I.X = current.pos.X - C.X;
                I.Y = current.pos.Y - C.Y;
                if (dCROSS2(ref CD, ref I) > 0) continue;
                ContactGeom c = contacts[cur + sum];
                c.pos = current.pos;
                c.normal = -current.normal;
                c.depth = current.depth;
                c.color = Color.Black;
                sum++;
            }
            return sum;
        }
        /// <summary>
        /// Probes edges BD, BC and CD in turn. Each edge adds a contact for each end corner inside
        /// o2, plus one midway between the hits of rays cast from both ends. All contacts from one
        /// edge share that edge's normal, so a corner on two edges is reported twice. Up to nine
        /// contacts may be written.
        /// </summary>
        int CollideTerrainUnitRays(int x, int y, Geom o2, CollisionFlags flags, ContactGeomList contacts, int cur) {
            int sum = 0;

            B.X = (x + 1) * nodeLength;
            B.Y = y * nodeLength;
            B.Z = GetHeight(x + 1, y);
            C.X = x * nodeLength;
            C.Y = (y + 1) * nodeLength;
            C.Z = GetHeight(x, y + 1);
            D.X = (x + 1) * nodeLength;
            D.Y = (y + 1) * nodeLength;
            D.Z = GetHeight(x + 1, y + 1);

            /// BD
            int num = 0;
            float depth;
            if ((depth = o2.PointDepth(ref B)) > 0) {
                ContactGeom c = contacts[cur + sum];
                c.pos = B;
                c.depth = depth;
                c.color = Color.Black;
                sum++;
                num++;
            }
            if ((depth = o2.PointDepth(ref D)) > 0) {
                ContactGeom c = contacts[cur + sum];
                c.pos = D;
                c.depth = depth;
                c.color = Color.Black;
                sum++;
                num++;
            }

            BD.X = D.X - B.X; BD.Y = D.Y - B.Y; BD.Z = D.Z - B.Z;
            // Normalize turns BD into a unit direction and returns the edge length. That is why BD
            // is rebuilt before the normal is computed.
            ray.length = BD.Normalize();
            ray.Dir = BD;
            ray.Pos = B;

            if (o2.CollideRayThis(ray, flags, contactsA, 0) > 0) {
                ray.Pos = D;
                ray.Dir = -BD;
                if( o2.CollideRayThis(ray, flags, contactsB, 0) > 0){
                    ContactGeom c = contacts[cur + sum];
                    c.pos = (contactsA[0].pos + contactsB[0].pos) / 2f;
                    c.depth = o2.PointDepth(ref c.pos);
                    c.color = Color.Black;
                    sum++;
                    num++;
                }
            }

            // Crossing BD with the line from C to E (x+2, y) gives (0, 0, -1) for flat ground,
            // matching GetNormal's downward sense.
            if (num > 0) {
                C.X = x * nodeLength;
                C.Y = (y + 1) * nodeLength;
                C.Z = GetHeight(x, y + 1);
                E.X = (x + 2) * nodeLength;
                E.Y = y * nodeLength;
                E.Z = GetHeight(x + 2, y);
                CE.X = E.X - C.X; CE.Y = E.Y - C.Y; CE.Z = E.Z - C.Z;
                BD.X = D.X - B.X; BD.Y = D.Y - B.Y; BD.Z = D.Z - B.Z;
                // N=cross(BD,CE);
                OdeMath.dCROSS(out Normal, ref BD, ref CE);
                OdeMath.dNormalize3(ref Normal);
                
                // sum - num is the index of this edge's first contact.
                for (int j = sum - num; j < sum; j++) {
                    ContactGeom c = contacts[cur + j];
                    c.normal = Normal;
                }
            }

            /// BC
            num = 0;
            if ((depth = o2.PointDepth(ref B)) > 0) {
                ContactGeom c = contacts[cur + sum];
                c.pos = B;
                c.depth = depth;
                c.color = Color.Black;
                sum++;
                num++;
            }
            if ((depth = o2.PointDepth(ref C)) > 0) {
                ContactGeom c = contacts[cur + sum];
                c.pos = C;
                c.depth = depth;
                c.color = Color.Black;
                sum++;
                num++;
            }

            BC.X = C.X - B.X; BC.Y = C.Y - B.Y; BC.Z = C.Z - B.Z;
            ray.length = BC.Normalize();
            ray.Dir = BC;
            ray.Pos = B;
            if (o2.CollideRayThis(ray, flags, contactsA, 0) > 0) {
                ray.Pos = C;
                ray.Dir = -BC;
                if (o2.CollideRayThis(ray, flags, contactsB, 0) > 0) {
                    ContactGeom c = contacts[cur + sum];
                    c.pos = (contactsA[0].pos + contactsB[0].pos) / 2f;
                    c.depth = o2.PointDepth(ref c.pos);
                    c.color = Color.Black;
                    num++;
                    sum++;
                }
            }
            // A is not set earlier in this method, so it is filled here. BC x AD also gives (0, 0,
            // -1) for flat ground.
            if (num > 0) {
                A.X = x * nodeLength;
                A.Y = y * nodeLength;
                A.Z = GetHeight(x, y);
                D.X = (x + 1) * nodeLength;
                D.Y = (y + 1) * nodeLength;
                D.Z = GetHeight(x + 1, y + 1);
                AD.X = D.X - A.X; AD.Y = D.Y - A.Y; AD.Z = D.Z - A.Z;
                BC.X = C.X - B.X; BC.Y = C.Y - B.Y; BC.Z = C.Z - B.Z;
                // N=cross(BC, AD)
                OdeMath.dCROSS(out Normal, ref BC, ref AD);
                OdeMath.dNormalize3(ref Normal);


                for (int j = sum - num; j < sum; j++) {
                    ContactGeom c = contacts[cur + j];
                    c.normal = Normal;
                }
            }

            /// CD
            num = 0;
            if ((depth = o2.PointDepth(ref C)) > 0) {
                ContactGeom c = contacts[cur + sum];
                c.pos = C;
                c.depth = depth;
                c.color = Color.Black;
                sum++;
                num++;
            }
            if ((depth = o2.PointDepth(ref D)) > 0) {
                ContactGeom c = contacts[cur + sum];
                c.pos = D;
                c.depth = depth;
                c.color = Color.Black;
                sum++;
                num++;
            }

            CD.X = D.X - C.X; CD.Y = D.Y - C.Y; CD.Z = D.Z - C.Z;
            ray.length = CD.Normalize();
            ray.Dir = CD;
            ray.Pos = C;
            if (o2.CollideRayThis(ray, flags, contactsA, 0) > 0) {
                ray.Pos = D;
                ray.Dir = -CD;
                if (o2.CollideRayThis(ray, flags, contactsB, 0) > 0) {
                    ContactGeom c = contacts[cur + sum];
                    c.pos = (contactsA[0].pos + contactsB[0].pos) / 2f;
                    c.depth = o2.PointDepth(ref c.pos);
                    c.color = Color.Black;
                    sum++;
                    num++;
                }
            }

            // Crossing CD with the line from F (x, y+2) to B gives (0, 0, -1) for flat ground.
            if (num > 0) {
                F.X = x * nodeLength;
                F.Y = (y + 2) * nodeLength;
                F.Z = GetHeight(x, y + 2);
                B.X = (x + 1) * nodeLength;
                B.Y = y * nodeLength;
                B.Z = GetHeight(x + 1, y);
                FB.X = B.X - F.X; FB.Y = B.Y - F.Y; FB.Z = B.Z - F.Z;
                CD.X = D.X - C.X; CD.Y = D.Y - C.Y; CD.Z = D.Z - C.Z;
                // N=cross(CD,FB)
                OdeMath.dCROSS(out Normal, ref CD, ref FB);
                OdeMath.dNormalize3(ref Normal);

                for (int j = sum - num; j < sum; j++) {
                    ContactGeom c = contacts[cur + j];
                    c.normal = Normal;
                }
            }
            return sum;
        }
        internal bool IsOnTrack(int Ax, int Ay) {
            if (Ax < 0 || Ax >= numNodesPerSide || Ay < 0 || Ay >= numNodesPerSide)
                return false;

            return true;
        }
        /// <summary>
        /// Visits every cell overlapping the box. With 2-unit cells and a box from 3 to 5 on X, X1
        /// is 1 and X2 is 3, giving cells 1 and 2. Global has no case, so it skips no cells. The
        /// edge probes run only when requested and when the plane pass found nothing.
        /// </summary>
        public static int CollideTerrainUnits(TerrainZ terrain, SFAABB aabb, Geom o2, CollisionFlags flags, ContactGeomList contacts, int cur, bool collideTerrainUnitRays) {
            int sum = 0;
            int Ax, Ay;
            int X1 = (int) Math.Floor(aabb.Min.X / terrain.nodeLength);
            int X2 = (int) Math.Floor(aabb.Max.X / terrain.nodeLength) + 1;
            int Y1 = (int) Math.Floor(aabb.Min.Y / terrain.nodeLength);
            int Y2 = (int) Math.Floor(aabb.Max.Y / terrain.nodeLength) + 1;
            for(Ax=X1;Ax<X2;Ax++)
            for (Ay = Y1; Ay < Y2; Ay++) {
                // check to see if there is terrain at that point.
                switch (terrain.terrainType) {
                    case TerrainType.Track:
                        if (!terrain.IsOnTrack(Ax, Ay)) continue;
                        break;
                    case TerrainType.Perimeter:
                        if (terrain.IsOnTrack(Ax, Ay)) continue;
                        break;
                }
                sum += terrain.CollideTerrainUnitPlanes(Ax, Ay, o2, flags, contacts, cur + sum);
            }
            if (collideTerrainUnitRays && sum == 0) {
                for (Ax=X1; Ax<X2; Ax++)
                for (Ay = Y1; Ay < Y2; Ay++) {
                    switch (terrain.terrainType) {
                        case TerrainType.Track:
                            if (!terrain.IsOnTrack(Ax, Ay)) continue;
                            break;
                        case TerrainType.Perimeter:
                            if (terrain.IsOnTrack(Ax, Ay)) continue;
                            break;
                    }
                    sum += terrain.CollideTerrainUnitRays(Ax, Ay, o2, flags, contacts, cur + sum);
                }
            }
            return sum;
        }
        /// <summary>
        /// The box is widened by a quarter of its height at each end. For a box from Z 0 to 4 under
        /// ground at 10, fromz is -1 and toz is 5. That is buried, giving a depth of 6 clamped to
        /// 2.
        /// </summary>
        public static int CollideTerrainN(Geom o1, Geom o2, CollisionFlags flags, ContactGeomList contacts, int cur) {
            TerrainZ terrain = (TerrainZ) o1;

            if (!(o2 is Ray) && terrain.terrainType == TerrainType.Global) {
                Vector3 src = new Vector3(
                    (o2.aabb.Min.X + o2.aabb.Max.X) / 2,
                    (o2.aabb.Min.Y + o2.aabb.Max.Y) / 2,
                    o2.aabb.Max.Z);
                float terrainHeight = terrain.GetHeight(src.X, src.Y);
                float fromz = o2.aabb.Min.Z - (o2.aabb.Max.Z - o2.aabb.Min.Z) / 4;
                if (fromz > terrainHeight) return 0;
                float toz = o2.aabb.Max.Z + (o2.aabb.Max.Z - o2.aabb.Min.Z) / 4;
                if (toz < terrainHeight) {
                    ContactGeom c = contacts[cur];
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
            // Rays get only the plane pass. Every contact is then labeled with both geometries.
            int count = CollideTerrainUnits(terrain, o2.aabb, o2, flags, contacts, cur, !(o2 is Ray));

            for (int i = 0; i < count; i++) {
                ContactGeom c = contacts[cur + i];
                c.g1 = o1;
                c.g2 = o2;
            }

            return count;
        }
        /// <summary>
        /// The first sample is taken one step past the origin, and the step is the cell width or
        /// the ray length, whichever is shorter. With 1-unit cells and a ray 2.5 long, samples are
        /// taken at 1 and 2. The bounds recompute matters because CollideTerrainUnits picks cells
        /// from them.
        /// </summary>
        public static int FastCollideTerrainRay(Geom o1, Geom o2, CollisionFlags flags, ContactGeomList contacts, int cur) {
            TerrainZ terrain = (TerrainZ) o1;
            Ray ray = (Ray) o2;

            dVector3 dir = ray.Dir;
            dVector3 pos = ray.Pos;
            dVector3 src = ray.Pos;
            float stepsize = Math.Min(terrain.nodeLength, ray.length);
            dir *= stepsize;
            float fromlength = ray.length;
            float sofar = 0;
            src += dir;
            sofar += stepsize;
            while (sofar <= fromlength) {
                if (terrain.GetHeight(src.X, src.Y) > src.Z) {
                    src -= dir;
                    sofar -= stepsize;
                    ray.final.posr.pos = src;
                    ray.length = stepsize;
                    var t = ray.AABB; // recompute bounds
                    int num = CollideTerrainN(o1, o2, flags, contacts, cur);
                    ray.length = fromlength;
                    ray.final.posr.pos = pos;
                    t = ray.AABB; // recompute bounds
                    for (int i = 0; i < num; i++) {
                        ContactGeom c = contacts[cur + i];
                        c.g1 = o1;
                    }
                    return num;
                } else {
                    src += dir;
                    sofar += stepsize;
                }
            }
            return 0;
        }
    }
}
