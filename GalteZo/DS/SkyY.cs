/*
 * Builds a textured sky plane that is drawn without depth and positioned relative to the camera.
 * Initialize builds six vertices once from the virtual SetPositionsAndNormal: SkyY lies 0.1 above
 * the XZ plane, and SkyZ lies 0.1 along +Z. Update advances offset, and the CameraPosition setter
 * sets transform's translation to the camera minus that offset. The plane therefore scrolls by
 * moving its geometry, not its texture coordinates, and the setter must run after Update for a
 * change to show.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GalteZo.DS
{
    /// <summary>
    /// Sky plane with the Y-axis as normal
    /// </summary>
    public class SkyY : Shape
    {
        #region variables
        /// <summary>
        /// offset first centres the texture coordinates in Initialize and afterwards serves as a
        /// scroll distance in world units.
        /// </summary>
        internal Vector2 len, repeatuv, offset;
        #endregion

        #region constructor
        internal SkyY(GraphicsDevice graphicsDevice, BasicEffect basicEffect, Vector2 len, Vector2 repeatuv, Vector2 offset)
        {
            this.graphicsDevice = graphicsDevice;
            this.basicEffect = basicEffect;
            this.len = len;
            this.repeatuv = repeatuv;
            this.offset = offset;
            Initialize();
        }
        #endregion

        #region initialize
        protected virtual void SetPositionsAndNormal(Vector3[] positions, out Vector3 normal)
        {
            Vector2 halflen = len / 2;
            positions[0] = new Vector3(-halflen.X, 0.1f, -halflen.Y);
            positions[1] = new Vector3(+halflen.X, 0.1f, -halflen.Y);
            positions[2] = new Vector3(-halflen.X, 0.1f, +halflen.Y);
            positions[3] = new Vector3(+halflen.X, 0.1f, +halflen.Y);
            normal = new Vector3(0, 1, 0);
        }
        internal virtual void Update(float deltaTime)
        {
            // The plane scrolls 0.1 world units per unit of deltaTime on both axes.
            offset.X += 0.1f * deltaTime;
            offset.Y += 0.1f * deltaTime;
            // The offset wraps at one texture repeat in world units. With len.X 100 and repeatuv.X
            // 10, a tile is 10 units wide, so an offset.X of 10.3 becomes 0.3 and the plane jumps
            // back a whole tile.
            offset.X %= len.X / repeatuv.X;
            offset.Y %= len.Y / repeatuv.Y;
        }
        internal virtual Vector3 CameraPosition
        {
            set
            {
                // The plane follows the camera, shifted by at most one tile: offset.X moves it
                // toward -X and offset.Y moves it toward +Z.
                transform.Translation = value - new Vector3(offset.X, 0, -offset.Y);
            }
        }

        protected override void Initialize()
        {
            Vertices = new VertexPositionNormalTexture[6];
            Vector3[] positions = new Vector3[4];
            Vector2[] uvs = new Vector2[4];
            Vector3 normal;
            SetPositionsAndNormal(positions, out normal);

            Vector2 halfuv = repeatuv / 2;
            uvs[0] = new Vector2(-halfuv.X + offset.X, -halfuv.Y + offset.Y);
            uvs[1] = new Vector2(+halfuv.X + offset.X, -halfuv.Y + offset.Y);
            uvs[2] = new Vector2(-halfuv.X + offset.X, +halfuv.Y + offset.Y);
            uvs[3] = new Vector2(+halfuv.X + offset.X, +halfuv.Y + offset.Y);
            Vertices[0] = new VertexPositionNormalTexture(positions[0], normal, uvs[0]);
            // Triangles 0-3-1 and 3-0-2 are wound the opposite way to FlatGroundY's 0-1-3 and
            // 3-2-0 over the same corner layout, so under one cull mode the other face shows.
            Vertices[1] = new VertexPositionNormalTexture(positions[3], normal, uvs[3]);
            Vertices[2] = new VertexPositionNormalTexture(positions[1], normal, uvs[1]);
            Vertices[3] = new VertexPositionNormalTexture(positions[3], normal, uvs[3]);
            Vertices[4] = new VertexPositionNormalTexture(positions[0], normal, uvs[0]);
            Vertices[5] = new VertexPositionNormalTexture(positions[2], normal, uvs[2]);

            vertexBuffer = new VertexBuffer(graphicsDevice, VertexPositionNormalTexture.VertexDeclaration,
                Vertices.Length, BufferUsage.None);
            vertexBuffer.SetData(Vertices);
        }
        internal override void Draw()
        {
            // With depth off, the sky neither tests against nor writes the depth buffer. The
            // previous state is saved and restored so that later draws keep their depth settings.
            DepthStencilState temp = graphicsDevice.DepthStencilState;
            graphicsDevice.DepthStencilState = DepthStencilState.None;
            for (int k = 0; k < basicEffect.CurrentTechnique.Passes.Count; k++)
            {
                EffectPass pass = basicEffect.CurrentTechnique.Passes[k]; pass.Apply();
                graphicsDevice.SetVertexBuffer(vertexBuffer);
                graphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, 2);
            }
            graphicsDevice.DepthStencilState = temp;
        }
        #endregion
    }

    /// <summary>
    /// Sky plane with the Z-axis as normal
    /// </summary>
    class SkyZ : SkyY
    {
        #region constructor
        internal SkyZ(GraphicsDevice graphicsDevice, BasicEffect basicEffect, Vector2 len, Vector2 repeatuv, Vector2 offset)
            : base(graphicsDevice, basicEffect, len, repeatuv, offset) { }
        #endregion

        #region initialize
        protected override void SetPositionsAndNormal(Vector3[] positions, out Vector3 normal)
        {
            Vector2 halflen = len / 2;
            positions[0] = new Vector3(-halflen.X, halflen.Y, 0.1f);
            positions[1] = new Vector3(+halflen.X, halflen.Y, 0.1f);
            positions[2] = new Vector3(-halflen.X, -halflen.Y, 0.1f);
            positions[3] = new Vector3(+halflen.X, -halflen.Y, 0.1f);
            normal = new Vector3(0, 0, 1);
        }
        /// <summary>
        /// This uses the same scrolling and wrapping as SkyY.Update.
        /// </summary>
        internal override void Update(float deltaTime)
        {
            offset.X += 0.1f * deltaTime;
            offset.Y += 0.1f * deltaTime;
            offset.X %= len.X / repeatuv.X;
            offset.Y %= len.Y / repeatuv.Y;
        }
        internal override Vector3 CameraPosition
        {
            set
            {
                // Here offset.Y moves the plane toward -Y instead of along Z.
                transform.Translation = value - new Vector3(offset.X, offset.Y, 0);
            }
        }
        #endregion
    }
}
