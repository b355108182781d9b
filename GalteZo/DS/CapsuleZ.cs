/*
 * Builds a capsule along the Z axis: a cylinder side of radius `radius` between z = -length/2 and
 * +length/2, capped by two hemispheres, all as one indexed triangle list. Helper methods append
 * geometry to the inherited Vertices and Indices arrays through vertex and index cursors passed by
 * ref. Each piece therefore lands after the previous one, and its indices point at its own
 * vertices. InitializeBuffers uploads both arrays, and Draw renders numFaces triangles per effect
 * pass. Subclasses reuse the helpers, the upload and Draw with their own counts.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;

namespace GalteZo.DS
{
    class CapsuleZ : Shape
    {
        /// <summary>
        /// Segments around the axis, so step is 2π/40 = 9 degrees. The count constants below are
        /// derived from 40 and must change with it.
        /// </summary>
        protected const int numSlices = 40;

        /// <summary>
        /// 40 quads make 80 triangles. The 41 vertex pairs make 82 vertices, because the last pair
        /// repeats the first angle with a different u.
        /// </summary>
        protected const int numCylinderBodyFaces = 80;
        protected const int numCylinderBodyVertices = 82;

        /// <summary>
        /// Each hemisphere has 40/4 = 10 rings of 40 quads, giving 800 triangles and 10 × 41 × 2 =
        /// 820 vertices. Two hemispheres give 1600 and 1640.
        /// </summary>
        protected const int numHalfSpheresFaces = 1600;
        protected const int numHalfSpheresVertices = 1640;

        internal float radius;
        internal float length;

        /// <summary>
        /// These size the arrays and the draw call, so each constructor sets them before Initialize
        /// runs.
        /// </summary>
        protected int numFaces;
        protected int numVertices;

        /// <summary>
        /// Subclass constructors chain here implicitly, then set the fields and counts themselves
        /// before calling their own Initialize.
        /// </summary>
        protected CapsuleZ()
        {
        }

        internal CapsuleZ(GraphicsDevice graphicsDevice, BasicEffect basicEffect, float radius, float length)
        {
            this.graphicsDevice = graphicsDevice;
            this.basicEffect = basicEffect;
            this.radius = radius;
            this.length = length;

            // Totals of 1680 triangles and 1722 vertices, within the 16-bit index range.
            numFaces = numCylinderBodyFaces + numHalfSpheresFaces;
            numVertices = numCylinderBodyVertices + numHalfSpheresVertices;
            
            Initialize();
        }

        /// <summary>
        /// Appends the side. For each of the 41 angles it writes a vertex at z = +length/2, then
        /// one at -length/2, both with the same radial normal. nV and nI come back pointing past
        /// the data written.
        /// </summary>
        protected void InitializeCylinderTrunc(ref int nV, ref int nI)
        {
            float l = length * 0.5f;
            float r = radius;

            float c, s;
            float x = 1.0f, y = 0.0f;
            float u = 0.0f;
            const float step = MathHelper.TwoPi / numSlices;

            for (int i = 0; i <= numSlices; i++)
            {
                // k is this slice's top vertex and k+1 its bottom. k+2 and k+3 are the next
                // slice's top and bottom, written by the following iteration.
                ushort k = (ushort)nV;

                position.X = x * r;
                position.Y = y * r;
                position.Z = l;

                normal.X = x;
                normal.Y = y;
                normal.Z = 0;

                uv.X = u;
                uv.Y = 1;

                Vertices[nV++] = new VertexPositionNormalTexture(position, normal, uv);

                position.X = x * r;
                position.Y = y * r;
                position.Z = -l;

                normal.X = x;
                normal.Y = y;
                normal.Z = 0;

                uv.X = u;
                uv.Y = 0;

                Vertices[nV++] = new VertexPositionNormalTexture(position, normal, uv);

                // The last pair only closes the seam, so it starts no quad.
                if (i != numSlices)
                {
                    Indices[nI++] = (ushort)(k + 0);
                    Indices[nI++] = (ushort)(k + 2);
                    Indices[nI++] = (ushort)(k + 1);
                    Indices[nI++] = (ushort)(k + 1);
                    Indices[nI++] = (ushort)(k + 2);
                    Indices[nI++] = (ushort)(k + 3);
                }

                // Rotates (x, y) by one step about Z rather than evaluating the running angle.
                // Starting from (1, 0), the second slice is at (cos 9°, sin 9°).
                c = (float)Math.Cos(step);
                s = (float)Math.Sin(step);
                float t = c * x - s * y;
                y = s * x + c * y;
                x = t;
                // u falls by 0.05 per slice, reaching -2.0 after 40 slices.
                u -= 0.05f;
            }
        }

        /// <summary>
        /// Appends two hemispheres: the upper centred at z = deltaZ, the lower at z = -deltaZ.
        /// Initialize passes length/2 so they meet the cylinder ends. A point on a meridian is (x,
        /// y), where x is the height along Z and y the ring radius, both as fractions of r. Each
        /// ring is formed by spinning (y, z) around Z.
        /// </summary>
        protected void InitializeHalfSpheres(ref int nV, ref int nI, float deltaZ)
        {
            float r = radius;
            float c, s;

            float x1, y1;
            float x2, y2;
            float x3, y3, z3;
            float x4, y4, z4;

            const float step = MathHelper.TwoPi / numSlices;

            // Starts at the equator: height 0, ring radius 1.
            x1 = 0.0f;
            y1 = 1.0f;

            float u = 0;
            float v = 0.1f;

            // Upper Half

            for (int i = 0; i < numSlices / 4; i++)
            {
                c = (float)Math.Cos(step);
                s = (float)Math.Sin(step);

                // Steps the meridian point toward +Z. After 10 steps (90°) it reaches (1, 0), the
                // pole at deltaZ + r.
                x2 = c * x1 + s * y1;
                y2 = -s * x1 + c * y1;

                x3 = x1;
                y3 = y1;
                z3 = 0.0f;

                x4 = x2;
                y4 = y2;
                z4 = 0.0f;

                float t = 0;

                for (int j = 0; j <= numSlices; j++)
                {
                    {
                        int s0 = nV;

                        // The ring nearer the pole is written first and the equator-side ring
                        // second, using the same quad index pattern as the cylinder.
                        position.X = y4 * r;
                        position.Y = z4 * r;
                        position.Z = deltaZ + x4 * r;

                        // The normal is the unit direction from the hemisphere centre, i.e. the
                        // position before scaling by r.
                        normal.X = y4;
                        normal.Y = z4;
                        normal.Z = x4;

                        uv.X = t;
                        // Here u is a V value. V runs from 0 at the equator to 1.0 at the pole, in
                        // ten steps of 0.1.
                        uv.Y = u + v;

                        Vertices[nV++] = new VertexPositionNormalTexture(position, normal, uv);

                        position.X = y3 * r;
                        position.Y = z3 * r;
                        position.Z = deltaZ + x3 * r;

                        normal.X = y3;
                        normal.Y = z3;
                        normal.Z = x3;

                        uv.X = t;
                        uv.Y = u;

                        Vertices[nV++] = new VertexPositionNormalTexture(position, normal, uv);

                        if (j != numSlices)
                        {
                            Indices[nI++] = (ushort)(s0 + 0);
                            Indices[nI++] = (ushort)(s0 + 2);
                            Indices[nI++] = (ushort)(s0 + 1);
                            Indices[nI++] = (ushort)(s0 + 1);
                            Indices[nI++] = (ushort)(s0 + 2);
                            Indices[nI++] = (ushort)(s0 + 3);
                        }

                        // Both ring points turn by the same step so their vertices stay in
                        // matching columns.
                        c = (float)Math.Cos(step);
                        s = (float)Math.Sin(step);
                        float tmp = c * y3 - s * z3;
                        z3 = s * y3 + c * z3;
                        y3 = tmp;

                        c = (float)Math.Cos(step);
                        s = (float)Math.Sin(step);
                        tmp = c * y4 - s * z4;
                        z4 = s * y4 + c * z4;
                        y4 = tmp;

                        t -= 0.05f;
                    }
                }

                x1 = x2;
                y1 = y2;
                u += v;
            }

            // The lower half restarts at the equator. Its V runs from 1.0 at the equator down to 0
            // at the pole.
            x1 = 0.0f;
            y1 = 1.0f;

            u = 1.0f;
            v = -0.1f;

            // Lower Half

            for (int i = 0; i < numSlices / 4; i++)
            {
                c = (float)Math.Cos(step);
                s = (float)Math.Sin(step);

                // Opposite rotation: the first step gives x = -sin 9°, so heights descend to the
                // pole at -deltaZ - r.
                x2 = c * x1 - s * y1;
                y2 = s * x1 + c * y1;

                x3 = x1;
                y3 = y1;
                z3 = 0.0f;

                x4 = x2;
                y4 = y2;
                z4 = 0.0f;

                float t = 0.0f;

                for (int j = 0; j <= numSlices; j++)
                {
                    {
                        int s0 = nV;

                        // The equator-side ring comes first here, reversing the upper half's
                        // order. On this mirrored surface, the same index pattern then winds the
                        // triangles the same way as the upper half's when seen from outside.
                        position.X = y3 * r;
                        position.Y = z3 * r;
                        position.Z = -deltaZ + x3 * r;

                        normal.X = y3;
                        normal.Y = z3;
                        normal.Z = x3;

                        uv.X = t;
                        uv.Y = u;

                        Vertices[nV++] = new VertexPositionNormalTexture(position, normal, uv);

                        position.X = y4 * r;
                        position.Y = z4 * r;
                        position.Z = -deltaZ + x4 * r;

                        normal.X = y4;
                        normal.Y = z4;
                        normal.Z = x4;

                        uv.X = t;
                        uv.Y = u + v;

                        Vertices[nV++] = new VertexPositionNormalTexture(position, normal, uv);

                        if (j != numSlices)
                        {
                            Indices[nI++] = (ushort)(s0 + 0);
                            Indices[nI++] = (ushort)(s0 + 2);
                            Indices[nI++] = (ushort)(s0 + 1);
                            Indices[nI++] = (ushort)(s0 + 1);
                            Indices[nI++] = (ushort)(s0 + 2);
                            Indices[nI++] = (ushort)(s0 + 3);
                        }

                        c = (float)Math.Cos(step);
                        s = (float)Math.Sin(step);
                        float tmp = c * y3 - s * z3;
                        z3 = s * y3 + c * z3;
                        y3 = tmp;

                        c = (float)Math.Cos(step);
                        s = (float)Math.Sin(step);
                        tmp = c * y4 - s * z4;
                        z4 = s * y4 + c * z4;
                        y4 = tmp;

                        t -= 0.05f;
                    }
                }

                x1 = x2;
                y1 = y2;
                u += v;
            }
        }

        /// <summary>
        /// The arrays must exist before the helpers write into them. The cylinder is built first,
        /// so hemisphere indices start at 82.
        /// </summary>
        protected override void Initialize()
        {
            Vertices = new VertexPositionNormalTexture[numVertices];
            Indices = new ushort[numFaces * 3];

            int nV = 0;
            int nI = 0;

            InitializeCylinderTrunc(ref nV, ref nI);
            InitializeHalfSpheres(ref nV, ref nI, length * 0.5f);

            InitializeBuffers();
        }

        /// <summary>
        /// Buffers are sized from the filled arrays. 16-bit indices match the ushort array.
        /// </summary>
        protected void InitializeBuffers()
        {
            vertexBuffer = new VertexBuffer(graphicsDevice, VertexPositionNormalTexture.VertexDeclaration, Vertices.Length, BufferUsage.None);
            indexBuffer = new IndexBuffer(graphicsDevice, IndexElementSize.SixteenBits, Indices.Length, BufferUsage.None);

            vertexBuffer.SetData<VertexPositionNormalTexture>(Vertices);
            indexBuffer.SetData<ushort>(Indices);
        }

        internal override void Draw()
        {
            for (int j = 0; j < basicEffect.CurrentTechnique.Passes.Count; j++)
            {
                EffectPass pass = basicEffect.CurrentTechnique.Passes[j];
                pass.Apply();

                graphicsDevice.SetVertexBuffer(vertexBuffer);
                graphicsDevice.Indices = indexBuffer;
                
                // Draws numFaces triangles starting at index 0, spanning vertices 0 to
                // numVertices-1.
                graphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, numVertices, 0, numFaces);
            }
        }
    }
}
