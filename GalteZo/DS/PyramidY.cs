/*
 * Builds a square pyramid with no base face as four triangles in a twelve-vertex buffer.
 * Initialize asks the virtual SetPositionsAndNormal for the apex, the four base corners and one
 * normal per side. Each side then gets its own three vertices so that it is shaded flat. PyramidY
 * points the apex along +Y, and PyramidZ points it along +Z.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GalteZo.DS
{
    /// <summary>
    /// A square Pyramide with the Y-axis as normal
    /// </summary>
    class PyramidY : Shape
    {
        #region Variables
        /// <summary>
        /// size is both the apex height and half the base width, so each side slopes at 45 degrees.
        /// </summary>
        internal float size;
        #endregion

        #region Constructor
        internal PyramidY(GraphicsDevice graphicsDevice, BasicEffect basicEffect, float size)
        {
            this.graphicsDevice = graphicsDevice;
            this.basicEffect = basicEffect;
            this.size = size;
            Initialize();
        }
        #endregion

        #region Initialize
        /// <summary>
        /// A[0] is the apex and A[1] to A[4] go round the base. N[k] belongs to the side that
        /// starts at A[k], and N[0] stays zero and unused.
        /// </summary>
        protected virtual void SetPositionsAndNormal(Vector3[] A, Vector3[] N)
        {
            A[0] = new Vector3(0, +size, 0);
            A[1] = new Vector3(-size, 0, +size);
            A[2] = new Vector3(-size, 0, -size);
            A[3] = new Vector3(+size, 0, -size);
            A[4] = new Vector3(+size, 0, +size);
            // Each normal is perpendicular to its side: for side 1, A[1] - A[0] = (-size, -size,
            // size), and its dot product with (-1, 1, 0) is 0. These normals have a length of
            // about 1.414, not 1.
            N[1] = new Vector3(-1, 1, 0);
            N[2] = new Vector3(0, 1, -1);
            N[3] = new Vector3(+1, 1, 0);
            N[4] = new Vector3(0, 1, +1);
        }

        protected override void Initialize()
        {
            Vertices = new VertexPositionNormalTexture[12];
            Vector3[] A = new Vector3[5];
            Vector3[] N = new Vector3[5];
            Vector2[] uv = new Vector2[5];

            SetPositionsAndNormal(A, N);

            // The base corners take texture corners from (-1, -1) to (+1, +1), and the apex takes
            // the centre.
            uv[1] = new Vector2(-1, -1);
            uv[2] = new Vector2(-1, +1);
            uv[3] = new Vector2(+1, +1);
            uv[4] = new Vector2(+1, -1);
            uv[0] = new Vector2(0, 0);

            // Each side is apex, A[k], A[k+1], with side 4 closing back to A[1]. Repeating shared
            // points per side lets each copy carry its own normal.
            Vertices[0] = new VertexPositionNormalTexture(A[0], N[1], uv[0]);
            Vertices[1] = new VertexPositionNormalTexture(A[1], N[1], uv[1]);
            Vertices[2] = new VertexPositionNormalTexture(A[2], N[1], uv[2]);
            Vertices[3] = new VertexPositionNormalTexture(A[0], N[2], uv[0]);
            Vertices[4] = new VertexPositionNormalTexture(A[2], N[2], uv[2]);
            Vertices[5] = new VertexPositionNormalTexture(A[3], N[2], uv[3]);
            Vertices[6] = new VertexPositionNormalTexture(A[0], N[3], uv[0]);
            Vertices[7] = new VertexPositionNormalTexture(A[3], N[3], uv[3]);
            Vertices[8] = new VertexPositionNormalTexture(A[4], N[3], uv[4]);
            Vertices[9] = new VertexPositionNormalTexture(A[0], N[4], uv[0]);
            Vertices[10] = new VertexPositionNormalTexture(A[4], N[4], uv[4]);
            Vertices[11] = new VertexPositionNormalTexture(A[1], N[4], uv[1]);

            vertexBuffer = new VertexBuffer(graphicsDevice, VertexPositionNormalTexture.VertexDeclaration,
                Vertices.Length, BufferUsage.None);
            vertexBuffer.SetData(Vertices);
        }

        internal override void Draw()
        {
            for (int k = 0; k < basicEffect.CurrentTechnique.Passes.Count; k++)
            {
                EffectPass pass = basicEffect.CurrentTechnique.Passes[k]; pass.Apply();
                graphicsDevice.SetVertexBuffer(vertexBuffer);
                // Four triangles use all twelve vertices, and the current rasterizer state is used
                // unchanged.
                graphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, 4);
            }
        }
        #endregion
    }

    /// <summary>
    /// A square Pyramide with the Z-axis as normal
    /// </summary>
    class PyramidZ : PyramidY
    {
        #region Constructor
        internal PyramidZ(GraphicsDevice graphicsDevice, BasicEffect basicEffect, float size)
            : base(graphicsDevice, basicEffect, size) { }
        #endregion

        #region Initialize
        /// <summary>
        /// This is PyramidY's layout turned a quarter turn about X: points and normals alike map
        /// (x, y, z) to (x, -z, y), so the side order and winding carry over.
        /// </summary>
        protected override void SetPositionsAndNormal(Vector3[] A, Vector3[] N)
        {
            A[0] = new Vector3(0, 0, +size);
            A[1] = new Vector3(-size, -size, 0);
            A[2] = new Vector3(-size, +size, 0);
            A[3] = new Vector3(+size, +size, 0);
            A[4] = new Vector3(+size, -size, 0);

            N[1] = new Vector3(-1, 0, 1);
            N[2] = new Vector3(0, 1, 1);
            N[3] = new Vector3(1, 0, 1);
            N[4] = new Vector3(0, -1, 1);
        }
        #endregion
    }
}
