/*
 * Checks SplineCurve, which assigns each control point a parameter along the curve and evaluates
 * positions at those parameters. It also checks ViewFrustum, which is built from an inverse
 * view-projection matrix and classifies spheres against the view volume.
 */
using System;
using GalteZo;
using Microsoft.Xna.Framework;
using Xunit;

namespace MXHD.Tests
{
    public class SplineAndFrustumTests
    {
        [Fact]
        public void SplinePassesThroughItsPointsAtTheirChordLengths()
        {
            var spline = new SplineCurve();
            Vector3[] points = { new Vector3(0, 0, 0), new Vector3(300, 0, 0), new Vector3(300, 400, 0), new Vector3(0, 400, 100) };
            // The values are cumulative chord lengths: 300, then 300 + 400 = 700, then 700 +
            // √(300² + 100²) ≈ 1016.23.
            float[] expected = { 0, 300, 700, 700 + (float)Math.Sqrt(300 * 300 + 100 * 100) };
            for (int i = 0; i < points.Length; i++)
            {
                Assert.Equal(expected[i], spline.AddControlPoint(points[i]), 3);
            }
            Assert.Equal(expected[3], spline.GetLength(), 3);

            // The curve is computed before any Evaluate call.
            spline.ComputeSpline();
            for (int i = 0; i < points.Length; i++)
            {
                Assert.True(Vector3.Distance(points[i], spline.Evaluate(expected[i])) < 0.01f);
            }
            // Evaluating past the total length stays on the last point.
            Assert.True(Vector3.Distance(points[3], spline.Evaluate(expected[3] + 500)) < 0.01f);
        }

        [Fact]
        public void SplineLeavesAHandleInTheDirectionOfItsPairOfPoints()
        {
            // each handle is two points 1 cm apart along its direction, as in DirtBike
            var spline = new SplineCurve();
            // The first pair points along +X and the second pair along +Y, each one unit apart.
            spline.AddControlPoint(new Vector3(-0.5f, 0, 0));
            float t = spline.AddControlPoint(new Vector3(0.5f, 0, 0));
            spline.AddControlPoint(new Vector3(1000, 999.5f, 0));
            spline.AddControlPoint(new Vector3(1000, 1000.5f, 0));
            spline.ComputeSpline();

            // Just after the first handle, the curve still heads along +X.
            Vector3 dir = Vector3.Normalize(spline.Evaluate(t + 10) - spline.Evaluate(t));
            Assert.True(dir.X > 0.99f);
        }

        [Fact]
        public void FrustumClassifiesSpheresInFrontAndBehindTheCamera()
        {
            // The camera sits at the origin looking along +Y, with Z up, a near plane at 10 and a
            // far plane at 1000.
            Matrix view = Matrix.CreateLookAt(Vector3.Zero, Vector3.UnitY, Vector3.UnitZ);
            Matrix projection = Matrix.CreatePerspectiveFieldOfView(MathHelper.PiOver4, 16.0f / 9, 10, 1000);
            var frustum = new ViewFrustum();
            frustum.Update(Matrix.Invert(Matrix.Multiply(view, projection)));

            Assert.Equal(ViewFrustum.TestResult.SPHERE_INSIDE, frustum.TestSphere(new Vector3(0, 500, 0), 10));
            Assert.Equal(ViewFrustum.TestResult.SPHERE_OUTSIDE, frustum.TestSphere(new Vector3(0, -500, 0), 10));
            // A sphere centred on the far plane at 1000 straddles it.
            Assert.Equal(ViewFrustum.TestResult.SPHERE_INTERSECT, frustum.TestSphere(new Vector3(0, 1000, 0), 10));
            // At a depth of 500, the half-width of the view is 500 × tan(22.5°) × 16/9 ≈ 368, so a
            // sphere at x = 800 lies outside.
            Assert.Equal(ViewFrustum.TestResult.SPHERE_OUTSIDE, frustum.TestSphere(new Vector3(800, 500, 0), 10));
            // The frustum's bounds reach 1000 ahead, the far plane, and start in front of the
            // camera.
            Assert.Equal(1000, frustum.Max.Y, 1);
            Assert.True(frustum.Min.Y > 0);
        }
    }
}
