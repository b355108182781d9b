using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace GalteZo.DS
{

    /// <summary>
    /// A cylinder with the Y-axis as OO'
    /// It has 40 steps
    /// </summary>
    class CylinderY : CapsuleZ
    {
        #region Variables
        /// <summary>
        /// The cap constants count both caps together: 2 * 40 triangles and 4 * 41 vertices,
        /// because each cap ring repeats its first vertex as a texture seam.
        /// </summary>
        protected const int numFlatCapsFaces = 80;
        protected const int numFlatCapsVertices = 164;
        #endregion

        #region constructor
        /// <summary>
        /// The whole mesh is built in the constructor. Radius and length must be assigned before
        /// Initialize runs, since every vertex position is computed from them.
        /// </summary>
        internal CylinderY(GraphicsDevice graphicsDevice, BasicEffect basicEffect, float radius, float length)
        {
            this.graphicsDevice = graphicsDevice;
            this.basicEffect = basicEffect;
            this.radius = radius;
            this.length = length;
            // The wall emits 2 * (numSlices + 1) vertices and each cap as many again, so 246 = 6 *
            // 41 and 160 = 2 * 40 + 40 + 40 hold only for 40 slices. Both arrays are sized from
            // these counts, so a different slice count overruns them or leaves them short.
            this.numFaces = 160;
            this.numVertices = 246;
            Initialize();
        }
        #endregion

        #region initialize
        protected override void Initialize()
        {
            // Indices are 16-bit, so the vertex count must stay below 65536.
            Vertices = new VertexPositionNormalTexture[numVertices];
            Indices = new UInt16[numFaces * 3];

            int nV = 0; // index of current vertice
            int nI = 0; // index of current indice

            // initialize the truncated cylinder
            InitializeCylinderTruncY(ref nV, ref nI);

            // initialize flat caps
            InitializeCylinderFlatCaps(ref nV, ref nI);

            // create the buffers
            InitializeBuffers();
        }
        #endregion

        /// <summary>
        /// Builds the side wall from top/bottom vertex pairs, one pair per slice. Indices are taken
        /// from nV, so the caps can be appended after the wall in the same arrays.
        /// </summary>
        protected void InitializeCylinderTruncY(ref int nV, ref int nI)
        {
            // Half length: the wall spans -length/2 to +length/2 on Y, the same range the caps
            // reach from the full length.
            float length = this.length * 0.5f; // shorter variable
            float radius = this.radius; // shorter variable

            int k;
            float x, z;

            // compute the positions of the vertices and
            // the normal for the circular frame
            float theta = MathHelper.TwoPi / numSlices;
            // The point is stepped by a fixed rotation instead of calling Cos and Sin for each
            // slice. Rounding accumulates, so the last ring lands close to the first one, not
            // exactly on it.
            float c = (float)Math.Cos(theta);
            float s = (float)Math.Sin(theta);

            // starts from the North pole
            x = 1;
            z = 0;

            float u = 0;
            // With the 40 slices the counts assume, u runs from 0 to -2, so the texture repeats
            // twice around the wall.
            float du = -0.05f;

            // loop around all the points
            for (k = 0; k <= numSlices; k++)
            {
                // The loop runs numSlices + 1 times. The extra ring repeats the first position
                // with the final u, so the seam gets its own vertices instead of wrapping u back
                // to 0.
                int s1 = nV;

                // top vertice
                position.X = x * radius;
                position.Y = length;
                // Z is negated, so increasing angle moves from +X toward -Z. The normal uses the
                // same sign and stays radial.
                position.Z = -z * radius;
                normal.X = x;
                normal.Y = 0;
                normal.Z = -z;
                uv.X = u;
                uv.Y = 1;
                Vertices[nV++] = new VertexPositionNormalTexture(position, normal, uv);
                // bottom vertice
                position.X = x * radius;
                position.Y = -length;
                position.Z = -z * radius;
                normal.X = x;
                normal.Y = 0;
                normal.Z = -z;
                uv.X = u;
                uv.Y = 0;
                Vertices[nV++] = new VertexPositionNormalTexture(position, normal, uv);

                // create the indices
                if (k != numSlices)
                {
                    // s1 and s1 + 1 are this slice's top and bottom, s1 + 2 and s1 + 3 the next
                    // slice's. The last ring has no next slice, hence the k check.
                    Indices[nI++] = (UInt16)s1;
                    Indices[nI++] = (UInt16)(s1 + 2);
                    Indices[nI++] = (UInt16)(s1 + 1);

                    Indices[nI++] = (UInt16)(s1 + 1);
                    Indices[nI++] = (UInt16)(s1 + 2);
                    Indices[nI++] = (UInt16)(s1 + 3);
                }

                // new position of the point
                float t = c * x - s * z;
                z = s * x + c * z;
                x = t;
                u += du;
            }
        }

        /// <summary>
        /// Each cap is a triangle fan whose centre is repeated per slice, so every triangle gets
        /// its own centre uv. The bottom cap (normal -Y) winds s, s+2, s+1 and the top cap (normal
        /// +Y) winds s, s+1, s+2, the opposite order for the opposite normal.
        /// </summary>
        protected void InitializeCylinderFlatCaps(ref int nV, ref int nI)
        {
            float length = this.length; // shorter variable
            float radius = this.radius; // shorter variable

            int k;
            float x, y, z;

            // compute the positions of the vertices and
            // the normal for the circular frame
            float theta = MathHelper.TwoPi / numSlices;
            float c = (float)Math.Cos(theta);
            float s = (float)Math.Sin(theta);

            // starts from the North pole
            y = -length / 2;
            // the normal is the same everywhere
            normal.X = normal.Z = 0;
            // Normal and Y are constant across a cap, so they are set once here; nothing in the
            // loop may overwrite them.
            normal.Y = -1;

            x = 1;
            z = 0;
            // texture
            float u = 0;
            float du = -0.05f;

            // loop around all the points
            for (k = 0; k <= numSlices; k++)
            {
                int s1 = nV;

                // vertice of the frame
                position.X = x * radius;
                position.Y = y;
                position.Z =  -z * radius;
                uv.X = u;
                uv.Y = 1;
                // The rim vertex gets V = 1 and the centre V = 0, so V runs from the rim inward.
                Vertices[nV++] = new VertexPositionNormalTexture(position, normal, uv);
                // vertice of the center
                position.X = 0;
                position.Y = y;
                position.Z = 0;
                uv.X = u;
                uv.Y = 0;
                Vertices[nV++] = new VertexPositionNormalTexture(position, normal, uv);

                // create the indices
                if (k != numSlices)
                {
                    Indices[nI++] = (UInt16)s1;
                    Indices[nI++] = (UInt16)(s1 + 2);
                    Indices[nI++] = (UInt16)(s1 + 1);
                }

                // new position of the frame point
                float t = c * x - s * z;
                z = s * x + c * z;
                x = t;

                // texture
                u += du;
            }

            // ends at the South pole
            y = length / 2;
            // the normal is the same everywhere
            normal.Y = 1;

            x = 1;
            z = 0;
            // texture
            u = 0;
            du = 0.05f;

            // loop around all the points
            for (k = 0; k <= numSlices; k++)
            {
                int s2 = nV;

                // vertice of the frame
                position.X = x * radius;
                position.Y = y;
                position.Z = -z * radius;
                uv.X = u;
                uv.Y = 1;
                Vertices[nV++] = new VertexPositionNormalTexture(position, normal, uv);
                // vertice of the center
                position.X = 0;
                position.Y = y;;
                position.Z = 0;
                uv.X = u;
                uv.Y = 0;
                Vertices[nV++] = new VertexPositionNormalTexture(position, normal, uv);

                // create the indices
                if (k != numSlices)
                {
                    Indices[nI++] = (UInt16)s2;
                    Indices[nI++] = (UInt16)(s2 + 1);
                    Indices[nI++] = (UInt16)(s2 + 2);
                }

                // new position of the frame point
                float t = c * x - s * z;
                z = s * x + c * z;
                x = t;

                // texture
                u += du;
            }
            InitializeBuffers();
        }
    }
}
