using System;
using Microsoft.Xna.Framework;

namespace GalteZo.SkinnedModel
{
    /// <summary>
    /// A keyframe of animation, storing the name of the target bone, the time
    /// into the animation at which this keyframe occurs, and the desired bone
    /// transform at this time.
    /// </summary>
    public struct Keyframe
    {
        // Two unit vectors are normalized when their lengths lie between tolerances.
        private const float tol = 0.1f;

        /// <summary>
        /// The bone this keyframe should be applied to.
        /// </summary>
        public int bone;

        /// <summary>
        /// The time, measured from the start of the animation, at which
        /// this keyframe occurs.
        /// </summary>
        public TimeSpan time;

        /// <summary>
        /// Storage for the bone transform.
        /// </summary>
        public Matrix transform;

        /// <summary>
        /// Constructs a new Keyframe object.
        /// </summary>
        public Keyframe(int bone, TimeSpan time, Matrix transform)
        {
            this.bone = bone;
            this.time = time;
            this.transform = transform;
        }

        /// <summary>
        /// True when the length is within tol of 1, that is between 0.9 and 1.1: 1.05 passes, 0.85
        /// fails.
        /// </summary>
        public static bool CheckVectorIsNormalized(Vector3 v)
        {
            float l = v.Length();
            if (l > 1.0f + tol)
            {
                return false;
            }
            if (l < 1.0f - tol)
            {
                return false;
            }
            return true;
        }

        public static bool CheckIsOrthoNormalized(Matrix m)
        {
            // Each row holds one axis of the basis.
            Vector3 v1 = new Vector3(m.M11, m.M12, m.M13);
            Vector3 v2 = new Vector3(m.M21, m.M22, m.M23);
            Vector3 v3 = new Vector3(m.M31, m.M32, m.M33);
            // first check magnitudes are 1
            if (!CheckVectorIsNormalized(v1))
            {
                return false;
            }
            if (!CheckVectorIsNormalized(v2))
            {
                return false;
            }
            if (!CheckVectorIsNormalized(v3))
            {
                return false;
            }

            // For a unit, orthogonal, right-handed basis Cross(x, y)·z is 1. A mirrored basis
            // gives -1 and fails, as do clearly skewed axes.
            Vector3 test = Vector3.Cross(v1, v2);
            float dot = Vector3.Dot(test, v3);
            if (dot > 1.0f + tol)
            {
                return false;
            }
            if (dot < 1.0f - tol)
            {
                return false;
            }

            return true;

        }
    }
}
