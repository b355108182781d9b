/*
 * Builds a closed cone standing on the XZ plane with its tip on +Y. The base circle of radius
 * `radius` is at y = 0, the apex at (0, length, 0), and a flat disk closes the base. Both parts
 * are written into the inherited arrays as per-slice vertex pairs and then uploaded by
 * InitializeBuffers, so CapsuleZ's indexed Draw renders it with these counts.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GalteZo.DS
{
    class ConeY : CapsuleZ
    {
        /// <summary>
        /// Each part has 40 triangles and 41 vertex pairs, giving 80 faces and 164 vertices.
        /// </summary>
        protected const int numConeFaces = 80;
        protected const int numConeVertices = 164;

        internal ConeY(GraphicsDevice graphicsDevice, BasicEffect basicEffect, float radius, float length)
        {
            this.graphicsDevice = graphicsDevice;
            this.basicEffect = basicEffect;
            this.radius = radius;
            this.length = length;

            // These must be set before Initialize, which sizes Vertices and Indices from them.
            numFaces = numConeFaces;
            numVertices = numConeVertices;

            Initialize();
        }

        protected override void Initialize()
        {
            Vertices = new VertexPositionNormalTexture[numVertices];
            Indices = new ushort[numFaces * 3];

            float l = length;
            float r = radius;
            // A cone of height l and radius r has side normals proportional to l outward and r
            // upward. With l = r, both components are about 0.707.
            float nx = l / (float)Math.Sqrt(l * l + r * r);
            float ny = r / (float)Math.Sqrt(l * l + r * r);

            float c, s;
            float x, y;

            const float step = MathHelper.TwoPi / numSlices;

            int nV = 0;
            int nI = 0;

            float u, v;

            // Conic trunc

            x = 1.0f;
            y = 0.0f;
            u = 0;
            v = 0.05f;

            for (int i = 0; i <= numSlices; i++)
            {
                // Each slice adds one triangle: base point k, apex copy k+1, and next base point
                // k+2.
                int k = nV;

                position.X = x * r;
                position.Y = 0;
                // Negating y for Z lays the rotation onto the XZ plane.
                position.Z = -y * r;

                normal.X = x * nx;
                normal.Y = ny;
                normal.Z = -y * nx;

                uv.X = u;
                uv.Y = 1;

                Vertices[nV++] = new VertexPositionNormalTexture(position, normal, uv);

                // The apex is repeated for every slice so that it carries that slice's normal.
                position.X = 0;
                position.Y = l;
                position.Z = 0;

                normal.X = x * nx;
                normal.Y = ny;
                normal.Z = -y * nx;

                uv.X = u;
                uv.Y = 0;

                Vertices[nV++] = new VertexPositionNormalTexture(position, normal, uv);

                if (i != numSlices)
                {
                    Indices[nI++] = (ushort)(k + 0);
                    Indices[(nI++)] = (ushort)(k + 1);
                    Indices[nI++] = (ushort)(k + 2);
                }

                c = (float)Math.Cos(step);
                s = (float)Math.Sin(step);
                float t = c * x - s * y;
                y = s * x + c * y;
                x = t;
                // u rises by 0.05 per slice, reaching 2.0.
                u += v;
            }

            // Bottom Disk

            x = 1.0f;
            y = 0.0f;
            u = 0;
            v = -0.05f;

            for (int i = 0; i <= numSlices; i++)
            {
                int k = nV;

                position.X = x * r;
                position.Y = 0;
                position.Z = -y * r;

                // Every disk vertex faces straight down -Y.
                normal.X = 0;
                normal.Y = -1;
                normal.Z = 0;

                uv.X = u;
                uv.Y = 1;

                Vertices[nV++] = new VertexPositionNormalTexture(position, normal, uv);

                position.X = 0;
                position.Y = 0;
                position.Z = 0;

                normal.X = 0;
                normal.Y = -1;
                normal.Z = 0;

                uv.X = u;
                uv.Y = 0;

                Vertices[nV++] = new VertexPositionNormalTexture(position, normal, uv);

                if (i != numSlices)
                {
                    // Base point, next base point, then the centre: the opposite rotational order
                    // to the side triangles, to match the downward normal.
                    Indices[nI++] = (ushort)(k + 0);
                    Indices[nI++] = (ushort)(k + 2);
                    Indices[(nI++)] = (ushort)(k + 1);
                }

                c = (float)Math.Cos(step);
                s = (float)Math.Sin(step);
                float t = c * x - s * y;
                y = s * x + c * y;
                x = t;
                u += v;
            }

            // Uploads only after both parts have filled the arrays.
            InitializeBuffers();
        }
    }
}
