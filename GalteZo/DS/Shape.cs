/*
 * Abstract base for the drawable primitives. It holds the device, the effect, the vertex and index
 * data, and per-object appearance. Subclass Draw methods only apply passes, so the world matrix,
 * colours and texture they render with come from SetupLighting or SetupShadowing, whichever ran
 * last.
 */
using System.Xml.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

namespace GalteZo.DS
{
    public abstract class Shape
    {
        protected GraphicsDevice graphicsDevice;
        protected BasicEffect basicEffect;
        /// <summary>
        /// Scratch values reused by the subclasses' Initialize while building each vertex.
        /// </summary>
        protected Vector3 position = new Vector3();
        protected Vector3 normal = new Vector3();
        protected Vector2 uv = new Vector2();

        protected VertexPositionNormalTexture[] Vertices;
        protected ushort[] Indices;

        protected VertexBuffer vertexBuffer;
        protected IndexBuffer indexBuffer;

        internal Matrix transform = Matrix.Identity;
        internal bool drawShadow = true;
        internal Vector3 color = new Vector3(1, 1, 1);
        internal Vector3 emissiveColor = new Vector3(0, 0, 0);
        internal float alpha = 1;
        internal Texture2D texture;

        internal Shape next;

        protected abstract void Initialize();
        internal abstract void Draw();

        internal static void SetRed(Shape shape)
        {
            shape.color = new Vector3(1, 0, 0);
        }

        /// <summary>
        /// Texturing is enabled only when a texture is assigned.
        /// </summary>
        internal void SetupLighting()
        {
            basicEffect.World = transform;
            basicEffect.DiffuseColor = color;
            basicEffect.EmissiveColor = emissiveColor;
            basicEffect.Alpha = alpha;
            basicEffect.Texture = texture;
            basicEffect.TextureEnabled = texture != null;
        }

        /// <summary>
        /// Flattens the shape onto z = 0 (if UpZ is set) or y = 0, along the first directional
        /// light. With row vectors, x' = x + z·dx/(-dz) and z' = 0. For example, light (1, 0, -2)
        /// moves (0, 0, 4) to (2, 0, 0). This needs a non-zero Z (or Y) light component.
        /// </summary>
        internal void SetupShadowing(bool UpZ)
        {
            Matrix projection = Matrix.Identity;
            Vector3 direction = basicEffect.DirectionalLight0.Direction;
            if (UpZ)
            {
                direction.X = direction.X / (-direction.Z);
                direction.Y = direction.Y / (-direction.Z);
                projection.M31 = direction.X;
                projection.M32 = direction.Y;
                projection.M33 = 0;
            }
            else
            {
                direction.X = direction.X / (-direction.Y);
                direction.Z = direction.Z / (-direction.Y);
                projection.M21 = direction.X;
                projection.M22 = 0;
                projection.M23 = direction.Z;
            }
            // The shape's transform is applied first, then flattened. Shadow opacity is 35% of
            // alpha, and the colours stay as last set.
            basicEffect.World = transform * projection;
            basicEffect.Alpha = alpha * 0.35f;
            basicEffect.Texture = texture;
            basicEffect.TextureEnabled = texture != null;
        }
    }
}
