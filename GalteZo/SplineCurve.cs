using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace GalteZo
{
    // A Catmull-Rom curve through control points, parameterised by the chord length between them.
    class SplineCurve
    {
        private List<Vector3> points = new List<Vector3>();
        private List<float> parameters = new List<float>();
        private Vector3[] tangents;

        public void Clear()
        {
            points.Clear();
            parameters.Clear();
            tangents = null;
        }

        /// <summary>
        /// Each parameter is the running chord length. Points (0,0,0), (3,4,0), (3,4,12) get t = 0,
        /// 5 and 17. A repeated point gets the same t as the one before.
        /// </summary>
        public float AddControlPoint(Vector3 p)
        {
            float t = 0;
            if (points.Count > 0)
            {
                t = parameters[parameters.Count - 1] + Vector3.Distance(points[points.Count - 1], p);
            }
            AddControlPoint(p, t);
            return t;
        }

        /// <summary>
        /// t must never decrease: Evaluate binary-searches parameters, which needs them sorted.
        /// </summary>
        public void AddControlPoint(Vector3 value, float t)
        {
            points.Add(value);
            parameters.Add(t);
        }

        public float GetLength()
        {
            return parameters.Count > 0 ? parameters[parameters.Count - 1] : 0;
        }

        // The tangent at a point is the slope of the parabola through it and its two neighbours,
        // so a neighbour placed very close (a handle's pair of points) sets the direction there.
        public void ComputeSpline()
        {
            // Must run after the last point is added and before Evaluate, which reads tangents.
            // Clear sets them back to null.
            int n = points.Count;
            tangents = new Vector3[n];
            if (n < 2)
            {
                return;
            }
            // An end point takes the slope of its only segment.
            tangents[0] = Slope(0);
            tangents[n - 1] = Slope(n - 2);
            for (int i = 1; i < n - 1; i++)
            {
                float h0 = parameters[i] - parameters[i - 1];
                float h1 = parameters[i + 1] - parameters[i];
                // With both gaps zero, the tangent stays zero.
                if (h0 + h1 > 0)
                {
                    // Each side's slope is weighted by the opposite gap, so the shorter side
                    // counts more. With h0 = 1 and h1 = 3, the left slope gets 3/4.
                    tangents[i] = (Slope(i - 1) * h1 + Slope(i) * h0) / (h0 + h1);
                }
            }
        }

        private Vector3 Slope(int i)
        {
            float h = parameters[i + 1] - parameters[i];
            // A zero-length segment gives a zero slope instead of dividing by zero.
            return h > 0 ? (points[i + 1] - points[i]) / h : Vector3.Zero;
        }

        // t is clamped to the curve's ends.
        public Vector3 Evaluate(float t)
        {
            int n = points.Count;
            if (n < 2)
            {
                return n == 1 ? points[0] : Vector3.Zero;
            }
            // On a miss BinarySearch returns the complement of the next larger index, so ~i - 1 is
            // the segment's start.
            int i = parameters.BinarySearch(t);
            if (i < 0)
            {
                i = ~i - 1;
            }
            i = MathHelper.Clamp(i, 0, n - 2);

            float h = parameters[i + 1] - parameters[i];
            // A zero-length segment returns its start point.
            if (h <= 0)
            {
                return points[i];
            }
            float s = MathHelper.Clamp((t - parameters[i]) / h, 0, 1);
            // Tangents are per unit of t, so they are scaled by h to Hermite's 0 to 1 range over
            // the segment.
            return Vector3.Hermite(points[i], tangents[i] * h, points[i + 1], tangents[i + 1] * h, s);
        }
    }
}
