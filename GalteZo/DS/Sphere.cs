/*
 * Builds a full sphere of radius `radius` centred on the origin by running CapsuleZ's hemisphere
 * builder with deltaZ = 0, so the halves meet at z = 0. It uses the hemisphere counts (1600
 * triangles, 1640 vertices) and inherits Draw.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;

namespace GalteZo.DS
{
    class Sphere : CapsuleZ
    {
        internal Sphere(GraphicsDevice graphicsDevice, BasicEffect basicEffect, float radius)
        {
            this.graphicsDevice = graphicsDevice;
            this.basicEffect = basicEffect;
            this.radius = radius;
            this.length = 0;

            numFaces = numHalfSpheresFaces;
            numVertices = numHalfSpheresVertices;

            Initialize();
        }

        protected override void Initialize()
        {
            Vertices = new VertexPositionNormalTexture[numVertices];
            Indices = new ushort[numFaces * 3];

            int nV = 0;
            int nI = 0;

            InitializeHalfSpheres(ref nV, ref nI, 0);

            InitializeBuffers();
        }
    }
}
