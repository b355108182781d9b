/*
 * Builds a box centred on the origin from 36 vertices (six faces of two triangles each) and draws
 * it without an index buffer. The constructor stores the device, effect and edge lengths, then
 * Initialize fills the inherited Vertices array and uploads it to a vertex buffer. Draw replays
 * that buffer once per effect pass. Each corner is repeated for every face it touches, because
 * each face needs its own normal and texture coordinates.
 */
using System.Xml.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

namespace GalteZo.DS
{
    class Box : Shape
    {
        /// <summary>
        /// Full edge lengths along X, Y and Z. The corners sit at plus or minus half of each, so
        /// len (2, 4, 6) gives corners from (-1, -2, -3) to (1, 2, 3).
        /// </summary>
        internal Vector3 len;

        internal Box(GraphicsDevice graphicsDevice, BasicEffect basicEffect, Vector3 len)
        {
            this.graphicsDevice = graphicsDevice;
            this.basicEffect = basicEffect;
            this.len = len;
            // Runs last because Initialize reads graphicsDevice and len.
            Initialize();
        }

        protected override void Initialize()
        {
            // 6 faces × 2 triangles × 3 vertices = 36. Even within a face, no vertex is shared
            // between triangles.
            Vertices = new VertexPositionNormalTexture[3*2*2*3];

            Vector3 v = len / 2;
            // a to d lie on the -Z face and e to h on the +Z face, with the X and Y signs as
            // written.
            Vector3 a = new Vector3(-v.X, +v.Y, -v.Z);
            Vector3 b = new Vector3(-v.X, -v.Y, -v.Z);
            Vector3 c = new Vector3(+v.X, +v.Y, -v.Z);
            Vector3 d = new Vector3(+v.X, -v.Y, -v.Z);
            Vector3 e = new Vector3(-v.X, +v.Y, +v.Z);
            Vector3 f = new Vector3(+v.X, +v.Y, +v.Z);
            Vector3 g = new Vector3(-v.X, -v.Y, +v.Z);
            Vector3 h = new Vector3(+v.X, -v.Y, +v.Z);
            // The four corners of texture space; each face maps the whole 0 to 1 square once.
            Vector2 t0 = new Vector2(0, 1);
            Vector2 t1 = new Vector2(1, 1);
            Vector2 t2 = new Vector2(0, 0);
            Vector2 t3 = new Vector2(1, 0);
            // One outward normal per face: n0 and n1 for -Z and +Z, n2 and n3 for +Y and -Y, n4
            // and n5 for -X and +X.
            Vector3 n0 = new Vector3(0, 0, -1);
            Vector3 n1 = new Vector3(0, 0, +1);
            Vector3 n2 = new Vector3(0, +1, 0);
            Vector3 n3 = new Vector3(0, -1, 0);
            Vector3 n4 = new Vector3(-1, 0, 0);
            Vector3 n5 = new Vector3(1, 0, 0);

            // Each run of six vertices is one face: two triangles sharing a diagonal, all carrying
            // that face's normal. Here the -Z face splits along b-c.
            Vertices[0] = new VertexPositionNormalTexture(a, n0, t0);
            Vertices[1] = new VertexPositionNormalTexture(b, n0, t2);
            Vertices[2] = new VertexPositionNormalTexture(c, n0, t1);
            Vertices[3] = new VertexPositionNormalTexture(b, n0, t2);
            Vertices[4] = new VertexPositionNormalTexture(d, n0, t3);
            Vertices[5] = new VertexPositionNormalTexture(c, n0, t1);
            Vertices[6] = new VertexPositionNormalTexture(e, n1, t1);
            Vertices[7] = new VertexPositionNormalTexture(f, n1, t0);
            Vertices[8] = new VertexPositionNormalTexture(g, n1, t3);
            Vertices[9] = new VertexPositionNormalTexture(g, n1, t3);
            Vertices[10] = new VertexPositionNormalTexture(f, n1, t0);
            Vertices[11] = new VertexPositionNormalTexture(h, n1, t2);
            Vertices[12] = new VertexPositionNormalTexture(a, n2, t2);
            Vertices[13] = new VertexPositionNormalTexture(f, n2, t1);
            Vertices[14] = new VertexPositionNormalTexture(e, n2, t0);
            Vertices[15] = new VertexPositionNormalTexture(a, n2, t2);
            Vertices[16] = new VertexPositionNormalTexture(c, n2, t3);
            Vertices[17] = new VertexPositionNormalTexture(f, n2, t1);
            Vertices[18] = new VertexPositionNormalTexture(b, n3, t0);
            Vertices[19] = new VertexPositionNormalTexture(g, n3, t2);
            Vertices[20] = new VertexPositionNormalTexture(h, n3, t3);
            Vertices[21] = new VertexPositionNormalTexture(b, n3, t0);
            Vertices[22] = new VertexPositionNormalTexture(h, n3, t3);
            Vertices[23] = new VertexPositionNormalTexture(d, n3, t1);
            Vertices[24] = new VertexPositionNormalTexture(a, n4, t1);
            Vertices[25] = new VertexPositionNormalTexture(g, n4, t2);
            Vertices[26] = new VertexPositionNormalTexture(b, n4, t3);
            Vertices[27] = new VertexPositionNormalTexture(e, n4, t0);
            Vertices[28] = new VertexPositionNormalTexture(g, n4, t2);
            Vertices[29] = new VertexPositionNormalTexture(a, n4, t1);
            Vertices[30] = new VertexPositionNormalTexture(c, n5, t0);
            Vertices[31] = new VertexPositionNormalTexture(d, n5, t2);
            Vertices[32] = new VertexPositionNormalTexture(h, n5, t3);
            Vertices[33] = new VertexPositionNormalTexture(f, n5, t1);
            Vertices[34] = new VertexPositionNormalTexture(c, n5, t0);
            Vertices[35] = new VertexPositionNormalTexture(h, n5, t3);

            // Sized from Vertices.Length (36), so a change to the vertex count must be matched by
            // the primitive count in Draw.
            vertexBuffer = new VertexBuffer(graphicsDevice, VertexPositionNormalTexture.VertexDeclaration, Vertices.Length, BufferUsage.None);
            vertexBuffer.SetData<VertexPositionNormalTexture>(Vertices);
        }

        internal override void Draw()
        {
            for (int j = 0; j < basicEffect.CurrentTechnique.Passes.Count; j++)
            {
                EffectPass pass = basicEffect.CurrentTechnique.Passes[j];
                pass.Apply();
                graphicsDevice.SetVertexBuffer(vertexBuffer);
                // 12 triangles from vertex 0, which is 36 / 3. The world matrix, colours and
                // texture are whatever was last set on basicEffect, for example by SetupLighting.
                graphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, 12);
            }
        }
    }
}
