/*
 * Draws a cube-mapped sky box. The constructor fills an 8-vertex, 36-index cube and loads the
 * SkyBox effect, and Texture holds the cube map. Draw binds the buffers and draws the cube once
 * per effect pass using the current view and projection.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GalteZo
{
    public class SkyBox
    {
        VertexBuffer vertexBuffer;
        IndexBuffer indexBuffer;
        Effect skyBoxEffect;
        GalteZo tf;

        TextureCube skyBoxTexture;

        /// <summary>
        /// Vertex data layout
        /// </summary>
        struct SkyBoxVertex
        {
            internal Vector3 position;
        }

        /// <summary>
        /// Vertices carry only a position, matching the Vector3 array written into the buffer.
        /// </summary>
        static VertexDeclaration skyBoxDeclaration = new VertexDeclaration
        (
            new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0)
        );

        public SkyBox(GalteZo tf)
        {
            this.tf = tf;

            vertexBuffer = new VertexBuffer(tf.GraphicsDevice, skyBoxDeclaration, 8, BufferUsage.WriteOnly);
            indexBuffer = new IndexBuffer(tf.GraphicsDevice, IndexElementSize.SixteenBits, 36, BufferUsage.WriteOnly);

            // The eight corners of a unit cube
            Vector3[] vertices = new Vector3[8];
            vertices[0] = new Vector3(1f, 1f, -1f);
            vertices[1] = new Vector3(-1f, 1f, -1f);
            vertices[2] = new Vector3(-1f, -1f, -1f);
            vertices[3] = new Vector3(1f, -1f, -1f);
            vertices[4] = new Vector3(1f, 1f, 1f);
            vertices[5] = new Vector3(-1f, 1f, 1f);
            vertices[6] = new Vector3(-1f, -1f, 1f);
            vertices[7] = new Vector3(1f, -1f, 1f);

            vertexBuffer.SetData<Vector3>(vertices);

            // Six faces of two triangles each give 36 indices and 12 triangles, and the primitive
            // count in Draw must match this.
            ushort[] indices = {
							0, 1, 3, 1, 2, 3,
							0, 4, 1, 1, 4, 5,
							5, 4, 7, 5, 7, 6,
							1, 6, 5, 1, 2, 6,
							0, 3, 7, 0, 7, 4,
							2, 6, 7, 2, 7, 3
						};

            indexBuffer.SetData<ushort>(indices);

            // The SkyBox technique is selected once here, and Draw iterates the passes of
            // CurrentTechnique.
            skyBoxEffect = tf.SafeLoad<Effect>("SkyBox");
            skyBoxEffect.CurrentTechnique = skyBoxEffect.Techniques["SkyBox"];
        }

        public TextureCube Texture
        {
            set
            {
                skyBoxTexture = value;
            }
            get
            {
                return skyBoxTexture;
            }
        }

        internal void Draw()
        {
            TF.D3DPERF_BeginEvent(uint.MaxValue, "SkyBox");

            skyBoxEffect.Parameters["World"].SetValue(Matrix.Identity);
            // ViewProjection is View times Projection in XNA's row-vector order, and World is
            // identity so the cube is not moved.
            skyBoxEffect.Parameters["ViewProjection"].SetValue(Matrix.Multiply(tf.View, tf.Projection));
            skyBoxEffect.Parameters["skyBoxTexture"].SetValue(skyBoxTexture);

            tf.GraphicsDevice.SetVertexBuffer(vertexBuffer);
            tf.GraphicsDevice.Indices = indexBuffer;
            foreach (EffectPass pass in skyBoxEffect.CurrentTechnique.Passes)
            {
                pass.Apply();
                // Arguments are base vertex 0, minimum index 0, 8 vertices, start index 0 and 12
                // triangles.
                tf.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList,
                    0, 0, 8, 0, 12);
            }

            TF.D3DPERF_EndEvent();
        }
    }
}
