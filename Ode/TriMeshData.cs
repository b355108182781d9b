/*
 * Builds a collision structure for a static triangle mesh and tests it against another geometry
 * object, producing face, edge and vertex contacts. Construction drops near-degenerate triangles
 * and merges shared edges, summing smoothed edge and vertex normals as it goes. It then sorts each
 * triangle into the deepest cell of a padded octree that fully holds its bounds. A query walks the
 * octree and clips the other object's plane contacts to each triangle, queuing every edge that a
 * rejected contact point lay beyond; those edges are then tested through their endpoints and by
 * rays cast along them. A pass counter stamps edges and vertices so each is handled at most once
 * per query, and it advances after every query.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using SFAABB = Ode.Geom.SFAABB;
#endregion
namespace Ode
{
    public class TriMeshData
    {
        /// <summary>
        /// Octree cells split in two along each axis, giving SPLITS = 2*2*2 = 8 children per cell.
        /// </summary>
        const int SPLITAXIS = 2;
        const int SPLITS = 8;


        

        /// <summary>
        /// Valid triangles are packed from index 0 in input order; entries past the valid count
        /// keep default values.
        /// </summary>
        internal Triangle[] t;
        /// <summary>
        /// Each unordered vertex pair appears once, shared by every triangle that uses it.
        /// </summary>
        internal List<Edge> e = new List<Edge>();
        /// <summary>
        /// Maps the packed key of an edge's vertex pair to its index in e.
        /// </summary>
        Dictionary<int, int> d = new Dictionary<int, int>();
        internal int time = 1;      // not 0: Edge.time and VertexInfo.at/ac start at 0, which means "done this pass"
        /// <summary>
        /// Mesh vertices, kept by reference rather than copied by this class.
        /// </summary>
        internal dVector3[] v;
        /// <summary>
        /// Per-vertex smoothed normal and pass stamps, parallel to v.
        /// </summary>
        internal VertexInfo[] vInfo;
        /// <summary>
        /// Raw summed edge normals during construction, parallel to e; emptied once they are copied
        /// into the edges.
        /// </summary>
        internal List<Vector3> tempEdgeNormal = new List<Vector3>();
   

        internal int[] inIndices;
        /// <summary>
        /// Plane contacts deeper than this are dropped by Triangle.Collide unless the other object
        /// is a Ray or the IgnoreMaxPenetration flag is set.
        /// </summary>
        internal float maxPenetration;



        /// <summary>
        /// Flat octree storage: block 0 is the root, and each block's eight children sit at
        /// consecutive indices starting at its Children.
        /// </summary>
        internal Block[] b;
        /// <summary>
        /// Tight bounds of all vertices, used for the first rejection test of each query.
        /// </summary>
        internal SFAABB aabb = new SFAABB();
        /// <summary>
        /// Uses an octree depth of 4 and a maximum penetration of 1.
        /// </summary>
        public TriMeshData(dVector3[] inVertices, int[] inIndices)
        {
            // Allocate must run first because Create writes into the arrays it sizes.
            Allocate(inVertices, inIndices, 4);
            Create(inVertices, inIndices, 4 );
            maxPenetration = 1;
        }
        public TriMeshData(dVector3[] inVertices, int[] inIndices, int treeDepth, float maxPenetration)
        {
            Allocate(inVertices, inIndices, treeDepth);
            Create(inVertices, inIndices, treeDepth );
            this.maxPenetration = maxPenetration;
        }


        /// <summary>
        /// Sizes arrays for a full tree, one block per cell on every level, the sum of 8^i for i =
        /// 0..treeDepth: depth 4 gives 1+8+64+512+4096 = 4681 blocks.
        /// </summary>
        private void Allocate(dVector3[] inVertices, int[] inIndices,int treeDepth)
        {
            int triCount = inIndices.Length/3;
            int vertCount = inVertices.Length;
            this.v = inVertices;
            this.vInfo = new VertexInfo[vertCount];            
            this.t = new Triangle[triCount];
            int blockNum = 0;
            for (int i = 0; i <= treeDepth; i++)
            {
                blockNum += (int)Math.Pow(SPLITS, i);
            }
            this.b = new Block[blockNum];
        }

        
        /// <summary>
        /// Rejects nearly collinear triangles: |AB × AC| equals |AB||AC| times the sine of the
        /// angle at A, so the test fails when that sine is at most 1e-4. The vectors and
        /// unnormalized normal are returned for the Triangle constructor to reuse.
        /// </summary>
        private bool ValidTriangle(int iA,int iB,int iC,out Vector3 A,out Vector3 B,out Vector3 C,out Vector3 AB,out Vector3 AC,out Vector3 BC,out Vector3 normal)
        {
            

            A = v[iA];
            B = v[iB];
            C = v[iC];
            Vector3.Subtract(ref B, ref A, out AB);
            Vector3.Subtract(ref C, ref A, out AC);
            Vector3.Subtract(ref C, ref B, out BC);
            Vector3.Cross(ref AB, ref AC, out normal);
            if (normal.Length() <= 1e-4f * AB.Length() * AC.Length())
            {
                return false;
            }
            else
            {
                return true;
            }

        }

        /// <summary>
        /// Works in three stages that must keep this order: building triangles (which registers
        /// edges and adds to edge and vertex normal sums), normalizing those sums, then building
        /// the octree and placing triangles by their bounds.
        /// </summary>
        internal void Create(dVector3[] inVertices, int[] inIndices, int treeDepth)
        {

            
           
            this.inIndices = inIndices;
            int triCount = inIndices.Length / 3;
            int vertCount = inVertices.Length;
            int iInd = 0;
            this.v = inVertices;
            e.Clear();

            //create normals
            int actual = 0;
            for (int iTri = 0; iTri < triCount; iTri++)
            {
                Vector3 A, B, C, AB, AC, BC, normal;


                // Degenerate triples are skipped without using a slot, so with triples 0, 1, 2
                // where 1 is degenerate, triangles 0 and 2 land in t[0] and t[1].
                if (ValidTriangle(inIndices[iInd], inIndices[iInd + 1], inIndices[iInd + 2],out A,out B,out C,out AB,out AC,out BC,out normal))
                {
                    ref Triangle tri = ref t[actual];
                    tri = new Triangle(this, inIndices[iInd], inIndices[iInd + 1], inIndices[iInd + 2], ref A, ref B, ref C, ref AB, ref AC, ref BC, ref normal);
                    actual++;
                }
                iInd += 3;
            }
            // Only the first actual entries of t are placed in the tree below.
            triCount = actual;

            int edgeNumber = e.Count;
            for (int iN = 0; iN < edgeNumber; iN++)
            {

                // Edge is a struct in a List, so it is copied out, changed and stored back;
                // setting a field on e[iN] directly would not compile.
                Edge edge = e[iN];

                edge.normal = tempEdgeNormal[iN];

                // An edge shared by two triangles ends up along the normalized sum of both faces'
                // tilted normals.
                edge.normal.Normalize();
                e[iN] = edge;


            }
            tempEdgeNormal.Clear();

            //normalize normals
            aabb.Min.X = float.MaxValue;
            aabb.Max.X = float.MinValue;
            aabb.Min.Y = float.MaxValue;
            aabb.Max.Y = float.MinValue;
            aabb.Min.Z = float.MaxValue;
            aabb.Max.Z = float.MinValue;
            for (int iV = 0; iV < vertCount; iV++)
            {
                aabb.Min = Vector3.Min(v[iV], aabb.Min);
                aabb.Max = Vector3.Max(v[iV], aabb.Max);
                // Each vertex normal is the normalized sum of two tilted face normals per incident
                // triangle, one from each of its edges at that vertex.
                vInfo[iV].Normal.Normalize();
            }


            // The root covers the mesh bounds grown by 10% around their center, leaving a margin
            // so triangle boxes fit inside block 0.
            Vector3 Center = (aabb.Max + aabb.Min) / 2;
            Vector3 Extents = 1.1f * (aabb.Max - aabb.Min) / 2;
            // Block 0 is the root, so child numbering starts at 1.
            int currentBlock = 1;
            b[0].Create(0, this, Center, Extents, -1, treeDepth, ref currentBlock);
            for (int iTri = 0; iTri < triCount; iTri++)
            {
                // Finds the deepest block whose box fully holds the triangle's box; a triangle
                // straddling a child boundary stays in the parent.
                int block = b[0].GetBlock(ref t[iTri].aabb);

                b[block].AddTriangle(iTri);

            }



        }



        
       
        /// <summary>
        /// Queues an edge for the edge phase of the current query; after the first call its stamp
        /// equals time, so repeats in the same pass are ignored.
        /// </summary>
        internal void AddCollisionEdge(int eN, TriMeshVariables triMeshVariables)
        {
            if (e[eN].time != time)
            {
                Edge edge =e[eN];
                edge.time = time;
                e[eN] = edge;
                triMeshVariables.ce.Add(eN);
            }
        }

        /// <summary>
        /// Edge.Create ordered the endpoints so iA &lt; iB, so both triangles sharing a side form
        /// the same key iA*65536+iB, e.g. vertices 3 and 7 give 196615; a repeated key only adds
        /// this normal to the existing sum.
        /// </summary>
        internal int AddEdge(Edge edge,Vector3 normal)
        {
            int key = (edge.iA << 16) + edge.iB;
            int index = -1;
            if (d.ContainsKey(key))
            {
                index = d[key];
                
                tempEdgeNormal[index] = tempEdgeNormal[index] + normal;

            }
            else
            {

                index = e.Count; //insert new elements
                this.e.Add(edge);
                tempEdgeNormal.Add(normal);
                d.Add(key, index);
            }

            // Both endpoints collect the normal too, so a vertex gets one contribution per
            // incident edge of each triangle.
            vInfo[edge.iA].Normal += (normal);
            vInfo[edge.iB].Normal += (normal);


            return index;
        }

        /// <summary>
        /// Returns the number of contacts written from index cur onward. The tree phase must run
        /// first because it fills triMeshVariables.ce with the edges to test.
        /// </summary>
        internal int Collide(Geom o2, Geom.CollisionFlags flags, ContactGeomList contacts, int cur, TriMeshVariables triMeshVariables)
        {
            SFAABB thisaabb = aabb;
            Geom.SFAABB otheraabb = o2.aabb;
            // A gap along any one axis means the boxes cannot touch.
            if (thisaabb.Min.X > otheraabb.Max.X ||
                thisaabb.Max.X < otheraabb.Min.X ||
                thisaabb.Min.Y > otheraabb.Max.Y ||
                thisaabb.Max.Y < otheraabb.Min.Y ||
                thisaabb.Min.Z > otheraabb.Max.Z ||
                thisaabb.Max.Z < otheraabb.Min.Z)
                return 0;

            int num = 0;
            num += b[0].Collide(o2, flags, contacts, cur + num, triMeshVariables);

            // Rays get only face contacts; queued edges are skipped for them but still cleared.
            if (!(o2 is Ray))
            {
                int edgeCount = triMeshVariables.ce.Count;
                for (int iE = 0; iE < edgeCount; iE++)
                {
                    num += e[triMeshVariables.ce[iE]].Collide(o2, flags, contacts, cur + num, triMeshVariables);
                }
            }
            // Clearing the queue and advancing time makes every edge and vertex stamp from this
            // query stale, so the next query retests them.
            triMeshVariables.ce.Clear();
            time++;
            return num;
        }
        

        /// <summary>
        /// at marks a vertex as tested in the current pass, ac as having produced a contact; both
        /// are compared with TriMeshData.time.
        /// </summary>
        internal struct VertexInfo
        {
            internal int at;
            internal int ac;
            internal Vector3 Normal;

        }
        
        /// <summary>
        /// One merged mesh edge, stored as a segment from vertex iA to vertex iB with iA &lt; iB.
        /// </summary>
        internal struct Edge
        {
            internal TriMeshData triMeshData;

            internal int iA;


            internal int iB;


            /// <summary>
            /// p is vertex iA, d the unit direction toward iB and l the length, so p + d*l is
            /// vertex iB.
            /// </summary>
            internal Vector3 p;



            internal Vector3 d;


            internal float l;


            internal int time;

            

            /// <summary>
            /// Normalized sum of the tilted normals of the triangles sharing this edge; used as the
            /// contact normal for edge hits.
            /// </summary>
            internal Vector3 normal;

            /// <summary>
            /// Returns +1 if the triangle walks this edge from iA to iB and -1 if backwards; e.g.
            /// indices 5, 2 store iA = 2, iB = 5 and return -1. Equal indices take the reversed
            /// branch.
            /// </summary>
            internal float Create(TriMeshData triMeshData, int iA1, int iB1)
            {
                this.triMeshData = triMeshData;

                float sign = 1;
                if (iB1 > iA1)
                {
                    this.iA = iA1;
                    this.iB = iB1;
                }
                else
                {
                    this.iA = iB1;
                    this.iB = iA1;
                    sign = -1;
                }

                Vector3 A = triMeshData.v[iA];
                Vector3 B =  triMeshData.v[iB];

                this.p = A;
                this.d = B - A;


                this.l = this.d.Length();
                

                this.d.Normalize();
                return sign;
            }




            /// <summary>
            /// Returns (d × (pos − p)) · normal: positive when pos lies left of the edge direction
            /// seen from the tip of normal, negative on the right, zero on the line.
            /// </summary>
            internal float TestSide(ref Vector3 pos, ref Vector3 normal)
            {
                Vector3 apos;
                Vector3.Subtract(ref pos, ref this.p,out apos);
                Vector3 cross;
                Vector3.Cross(ref this.d,ref apos,out cross );
                float dot;
                Vector3.Dot(ref cross, ref normal,out dot);
                return dot;
            }






            /// <summary>
            /// Tests a queued edge: first its endpoints' depths, then, if no endpoint gave a
            /// contact, two opposite rays along the segment to catch o2 crossing its interior.
            /// </summary>
            internal int Collide(Geom o2, Geom.CollisionFlags flags, ContactGeomList contacts,
             int cur, TriMeshVariables triMeshVariables)
            {




                // Scratch objects shared through triMeshVariables; their contents are overwritten
                // on each call.
                Ray ray = triMeshVariables.ray;
                ContactGeomList contactsA = triMeshVariables.contactsA;
                ContactGeomList contactsB = triMeshVariables.contactsB;



                int num = 0;

                //triangle can already have been tested for vertices

                float dA;



                // Visits iA then iB; a vertex shared by several queued edges is probed only by the
                // first of them in this pass.
                int iV = iA;
                for (int i = 0; i < 2; i++)
                {
                    ref VertexInfo vI0 = ref triMeshData.vInfo[iV];
                    if (vI0.at != triMeshData.time &&
                        vI0.ac != triMeshData.time)
                    {



                        dA = o2.PointDepth(ref triMeshData.v[iV]);
                        // A positive PointDepth puts the vertex inside o2; the contact normal is
                        // the opposite of the vertex normal.
                        if (dA > 0)
                        {
                            ContactGeom cg = contacts[cur + num];
                            cg.color = Color.Black;
                            cg.pos = triMeshData.v[iV];
                            cg.depth = dA;
                            cg.normal = -(dVector3)(triMeshData.vInfo[iV].Normal);


                            vI0.ac = triMeshData.time;
                            num++;
                        }

                    }
                    // Set whether or not a contact was found, so later edges skip this vertex.
                    vI0.at = triMeshData.time;
                    iV = iB;
                }

                

                ray.length = l;
                ray.Pos = (dVector3)p;
                ray.Dir = (dVector3)d;
                // The ray test runs only when neither endpoint produced a contact in this call.
                if (num == 0)
                {
                    // Forward ray from iA toward iB, limited to the edge length.
                    if (o2.CollideRayThis(ray, flags, contactsA, 0) > 0)
                    {

                        // Reverse ray from iB back toward iA; hits from both ends mean the segment
                        // runs through o2, and the contact goes midway between the two first hits,
                        // with depth measured there.
                        ray.Pos = (dVector3)(p + d * l);
                        ray.Dir = (dVector3)(-d);


                        if (o2.CollideRayThis(ray, flags, contactsB, 0) > 0)
                        {




                            ContactGeom cg = contacts[cur + num];
                            cg.color = Color.Black;
                            cg.pos = (contactsA[0].pos + contactsB[0].pos) / 2;
                            cg.depth = o2.PointDepth(ref cg.pos);
                            cg.normal = -(normal);
                            num++;

                        }
                    }
                }
                return num;

            }




        }

        /// <summary>
        /// A valid triangle with its plane, bounds, the indices of its three edges in e and the
        /// direction it walks each of them.
        /// </summary>
        internal struct Triangle
        {
            internal TriMeshData triMeshData;
            internal SFAABB aabb;


            internal Vector3 normal;


            /// <summary>
            /// Plane offset: points x on the triangle satisfy normal·x = D.
            /// </summary>
            internal float D;


            internal int eA; 
            internal int eB;
            internal int eC;

            internal float deA;
            internal float deB;
            internal float deC;

            /// <summary>
            /// Next triangle in the same block's list, or -1 at the end.
            /// </summary>
            internal int next;


            internal Triangle(TriMeshData trimeshData, int iA, int iB, int iC, ref Vector3 A, ref Vector3 B, ref Vector3 C, ref Vector3 AB, ref Vector3 AC, ref Vector3 BC, ref Vector3 normal_)
            {
                this.triMeshData = trimeshData;

                this.next = -1;
                this.aabb = new SFAABB();

                // In-plane directions from the centroid to each edge midpoint; each edge's normal
                // is tilted 0.01 along one so that shared edges and vertices lean toward the
                // outside of each face.
                Vector3 center = (A + B + C) / 3;

                Vector3 eANormal = (A + B) / 2 - center;
                eANormal.Normalize();


                Vector3 eBNormal = (B + C) / 2 - center;
                eBNormal.Normalize();


                Vector3 eCNormal = (C + A) / 2 - center;
                eCNormal.Normalize();

                this.normal = normal_;
                this.normal.Normalize();

                Vector3.Dot(ref A, ref this.normal, out this.D);

                // One Edge value is reused for all three sides; AddEdge receives a copy each time
                // because Edge is a struct.
                Edge edge = new Edge();

                deA = edge.Create(trimeshData, iA, iB);
                eA = trimeshData.AddEdge(edge, normal + eANormal * 0.01f);
                deB = edge.Create(trimeshData, iB, iC);
                eB = trimeshData.AddEdge(edge, normal + eBNormal * 0.01f);
                deC = edge.Create(trimeshData, iC, iA);
                eC = trimeshData.AddEdge(edge, normal + eCNormal * 0.01f);



                this.aabb.Min = (dVector3)Vector3.Min(A, Vector3.Min(B, C));
                this.aabb.Max = (dVector3)Vector3.Max(A, Vector3.Max(B, C));




            }




            /// <summary>
            /// Clips o2's contacts with this triangle's plane to the triangle; a contact outside an
            /// edge queues that edge instead of being kept.
            /// </summary>
            internal int Collide(Geom o2, Geom.CollisionFlags flags, ContactGeomList contacts, int cur,  TriMeshVariables triMeshVariables)
            {
                SFAABB thisaabb = aabb;
                Geom.SFAABB otheraabb = o2.aabb;
                if (thisaabb.Min.X > otheraabb.Max.X ||
                    thisaabb.Max.X < otheraabb.Min.X ||
                    thisaabb.Min.Y > otheraabb.Max.Y ||
                    thisaabb.Max.Y < otheraabb.Min.Y ||
                    thisaabb.Min.Z > otheraabb.Max.Z ||
                    thisaabb.Max.Z < otheraabb.Min.Z)
                    return 0;

                Plane plane = triMeshVariables.plane;
                ContactGeomList contactsp = triMeshVariables.contactsP;






                // The shared plane object is set to this triangle's plane before each use.
                plane.normal = normal;
                plane.d = D;
                int n = o2.CollideThisPlane(plane, flags, contactsp, 0);
                int num = 0;

                for (int ip = 0; ip < n; ip++)
                {
                    
                    ContactGeom cg = contactsp[ip];

                    //extra test!
                    if (!(o2 is Ray)&& (flags & Geom.CollisionFlags.IgnoreMaxPenetration) == 0 && cg.depth > triMeshData.maxPenetration)
                    {
                        continue;
                    }

                    bool test = true;

                    Vector3 pos = cg.pos;
                    float dot;
                    Edge edge;
                    ContactGeom con1;

                    edge = triMeshData.e[this.eA];

                    // dot * deA < 0 puts pos outside edge A for winding around normal = AB × AC.
                    // All three edges are checked even after a failure, so a point beyond a corner
                    // queues both adjoining edges.
                    dot = edge.TestSide(ref pos, ref normal);
                    if (dot * deA < 0)
                    {
                        test = false;
                        triMeshData.AddCollisionEdge(eA, triMeshVariables);
                    }
                    edge = triMeshData.e[eB];





                    dot = edge.TestSide(ref pos, ref normal);
                    if (dot * deB < 0)
                    {
                        test = false;
                        triMeshData.AddCollisionEdge(eB, triMeshVariables);
                    }
                    edge = triMeshData.e[eC];





                    dot = edge.TestSide(ref pos, ref normal);
                    if (dot * deC < 0)
                    {
                        test = false;
                        triMeshData.AddCollisionEdge(eC, triMeshVariables);
                    }


                    if (test)
                    {
                        // A kept contact uses the negated face normal and the plane contact's
                        // depth.
                        con1 = contacts[cur + num];

                        con1.color = Color.Black;
                        con1.pos = (cg.pos);
                        con1.normal = -(normal);



                        con1.depth = cg.depth;

                        num++;


                    }
                }


                return num;
            }




        }


        /// <summary>
        /// Octree cell holding a box, a list of triangles placed directly here (from firstTriangle
        /// through Triangle.next), and numTriangles counting triangles in this cell and all its
        /// descendants.
        /// </summary>
        internal struct Block
        {
            internal TriMeshData triMeshData;

            internal SFAABB aabb;

            internal int firstTriangle;


            internal int numTriangles;


            internal int This;
            internal int Parent;

            internal int Children;


            /// <summary>
            /// Extents are half-sizes. CurrentBlock hands out indices, reserving eight consecutive
            /// ones for a cell's children before descending into them, so the indices used match
            /// the count from Allocate.
            /// </summary>
            internal void Create(int This,TriMeshData triMeshData,Vector3 Center,Vector3 Extents,int Parent,int Depth,ref int CurrentBlock)
            {
                this.numTriangles = 0;
                this.firstTriangle = -1;
                aabb = new SFAABB();
                aabb.Min = (dVector3)(Center - Extents);
                aabb.Max = (dVector3)(Center + Extents);
                this.This = This;
                this.triMeshData = triMeshData;


                this.Parent = Parent;
                if (Depth > 0)
                {
                    this.Children = CurrentBlock;
                    CurrentBlock += TriMeshData.SPLITS;
                    Vector3 extHalf = Extents / SPLITAXIS;

                    int num = 0;
                    for (int x = 0; x < SPLITAXIS; x++)
                        for (int y = 0; y < SPLITAXIS; y++)
                            for (int z = 0; z < SPLITAXIS; z++)
                            {
                                // Children sit a quarter of the parent size from its center: with
                                // Center 0 and Extents 4, extHalf is 2 and children are at -2 or
                                // +2 on each axis, z varying fastest.
                                Vector3 center = Center - Extents + extHalf;
                                center.X += x * (extHalf.X * 2);
                                center.Y += y * (extHalf.Y * 2);
                                center.Z += z * (extHalf.Z * 2);
                                this.triMeshData.b[Children + num].Create(Children + num, this.triMeshData, center, extHalf, this.This, Depth - 1, ref  CurrentBlock);
                                num++;
                            }
                }
                else
                    Children = -1;
            }


            /// <summary>
            /// Tests this cell's own triangles, then recurses into children holding any triangles;
            /// this block's own box is checked by the caller.
            /// </summary>
            internal int Collide(Geom o2, Geom.CollisionFlags flags, ContactGeomList contacts, int cur, TriMeshVariables triMeshVariables)
            {
                

                int i = firstTriangle;
                int num = 0;

                

                while (i != -1)
                {

                    num += triMeshData.t[i].Collide(o2, flags, contacts, cur + num, triMeshVariables);
                    i = triMeshData.t[i].next;

                }
                if (Children != -1)
                {
                    for (int c = 0; c < TriMeshData.SPLITS; c++)
                    {
                        if ((this.triMeshData.b[Children + c].numTriangles) == 0) continue;
                        // A child whose single triangle sits in its own list skips the box test,
                        // since Triangle.Collide checks the triangle's box anyway.
                        if (this.triMeshData.b[Children + c].numTriangles == 1 && this.triMeshData.b[Children + c].firstTriangle != -1)
                            num += this.triMeshData.b[Children + c].Collide(o2, flags, contacts, cur + num, triMeshVariables);
                        else
                        {
                            var thisaabb = this.triMeshData.b[Children + c].aabb;
                            var otheraabb = o2.aabb;
                            if (thisaabb.Min.X > otheraabb.Max.X ||
                                thisaabb.Max.X < otheraabb.Min.X ||
                                thisaabb.Min.Y > otheraabb.Max.Y ||
                                thisaabb.Max.Y < otheraabb.Min.Y ||
                                thisaabb.Min.Z > otheraabb.Max.Z ||
                                thisaabb.Max.Z < otheraabb.Min.Z)
                                continue;
                            num += this.triMeshData.b[Children + c].Collide(o2, flags, contacts, cur + num, triMeshVariables);
                        }
                    }
                }
                return num;
            }
            /// <summary>
            /// True only when aabb2 lies entirely inside this cell; touching faces count as inside.
            /// </summary>
            internal bool Contains(ref SFAABB aabb2)
            {
                if (aabb2.Min.Z < aabb.Min.Z ||
                    aabb2.Max.Z > aabb.Max.Z ||
                    aabb2.Min.X < aabb.Min.X ||
                    aabb2.Max.X > aabb.Max.X ||
                    aabb2.Min.Y < aabb.Min.Y ||
                    aabb2.Max.Y > aabb.Max.Y)
                    return false;
                return true;

            }

            /// <summary>
            /// Pushes onto the head of this cell's list and increments numTriangles for this cell
            /// and every ancestor up to the root.
            /// </summary>
            internal void AddTriangle(int tri)
            {
                this.triMeshData.t[tri].next = this.firstTriangle;
                this.firstTriangle = tri;

                //first setup the parent chain automatically

                int curParent = This;
                do
                {
                    this.triMeshData.b[curParent].numTriangles++;
                    curParent = this.triMeshData.b[curParent].Parent;
                } while (curParent != -1);

            }


            /// <summary>
            /// Climbs to an ancestor that fully contains the box, then descends from it; at the
            /// root without containment it returns the root.
            /// </summary>
            internal int GetBlock(ref SFAABB aabb2)
            {
                if (this.Contains(ref aabb2))
                {
                    return GetBlockChild(ref aabb2);
                }
                if (Parent != -1)
                {
                    return this.triMeshData.b[Parent].GetBlock(ref aabb2);
                }
                return This;

            }
            /// <summary>
            /// Takes the first child, in child order, that fully contains the box and descends;
            /// otherwise keeps this cell.
            /// </summary>
            internal int GetBlockChild(ref SFAABB aabb2)
            {
                if (Children != -1)
                {
                    for (int b = 0; b < TriMeshData.SPLITS; b++)
                    {
                        if (this.triMeshData.b[Children + b].Contains(ref aabb2))
                            return this.triMeshData.b[Children + b].GetBlockChild(ref aabb2);
                    }
                }
                return This;
            }












        }







    }


}
