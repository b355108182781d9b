using Microsoft.Xna.Framework;

namespace GalteZo
{
    // The camera's view volume, for culling: its planes and its world bounding box.
    class ViewFrustum
    {
        /// <summary>
        /// OUTSIDE means wholly behind at least one plane. INSIDE means in front of all six by at
        /// least the radius. INTERSECT covers everything else.
        /// </summary>
        public enum TestResult
        {
            SPHERE_OUTSIDE,
            SPHERE_INTERSECT,
            SPHERE_INSIDE
        }

        internal Vector3 Min;
        internal Vector3 Max;
        private Vector3[] corners = new Vector3[8];
        private Plane[] planes = new Plane[6];

        // m takes clip space back to the world: the inverse of view * projection.
        public void Update(Matrix m)
        {
            // corner i: x = -1/+1 from bit 0, y = -1/+1 from bit 1, z = 0 (near) / 1 (far) from bit 2
            Vector3 centre = Vector3.Zero;
            for (int i = 0; i < 8; i++)
            {
                Vector4 v = Vector4.Transform(new Vector4((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? 0 : 1, 1), m);
                // The inverse projection yields homogeneous coordinates, so each corner needs
                // dividing by W to become a world point.
                corners[i] = new Vector3(v.X, v.Y, v.Z) / v.W;
                // The mean of the eight corners lies strictly inside the volume, which MakePlane
                // uses to orient every normal.
                centre += corners[i] / 8;
            }

            Min = Max = corners[0];
            for (int i = 1; i < 8; i++)
            {
                Min = Vector3.Min(Min, corners[i]);
                Max = Vector3.Max(Max, corners[i]);
            }

            planes[0] = MakePlane(0, 1, 2, centre); // near
            planes[1] = MakePlane(4, 5, 6, centre); // far
            planes[2] = MakePlane(0, 2, 4, centre); // left
            planes[3] = MakePlane(1, 3, 5, centre); // right
            planes[4] = MakePlane(0, 1, 4, centre); // bottom
            planes[5] = MakePlane(2, 3, 6, centre); // top
        }

        // The plane through three corners, its normal pointing inside.
        private Plane MakePlane(int a, int b, int c, Vector3 centre)
        {
            Plane plane = new Plane(corners[a], corners[b], corners[c]);
            // Flipping on the centre's sign makes the normal point inward whatever order the three
            // corners come in. Plane order and corner choice can then change freely.
            if (plane.DotCoordinate(centre) < 0)
            {
                plane = new Plane(-plane.Normal, -plane.D);
            }
            return plane;
        }

        /// <summary>
        /// Example with radius 2: a distance of -3 from any plane returns OUTSIDE at once. A
        /// distance of 1 marks INTERSECT, but the remaining planes are still checked for OUTSIDE.
        /// </summary>
        public TestResult TestSphere(Vector3 centre, float radius)
        {
            TestResult result = TestResult.SPHERE_INSIDE;
            for (int i = 0; i < 6; i++)
            {
                float distance = planes[i].DotCoordinate(centre);
                if (distance < -radius)
                {
                    return TestResult.SPHERE_OUTSIDE;
                }
                if (distance < radius)
                {
                    result = TestResult.SPHERE_INTERSECT;
                }
            }
            return result;
        }
    }
}
