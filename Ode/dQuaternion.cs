/*
 * Stores a quaternion as W plus an X, Y, Z vector part and converts implicitly to and from the XNA
 * Quaternion. Indexing puts W at 0, and equality compares all four floats exactly. Transpose
 * negates the vector part.
 */
using System;
using Microsoft.Xna.Framework;

namespace Ode {
    // W + Xi + Yj + Zk
    public struct dQuaternion {
        public float W;
        public float X;
        public float Y;
        public float Z;

        public dQuaternion(float W, float X, float Y, float Z) {
            this.W = W;
            this.X = X;
            this.Y = Y;
            this.Z = Z;
        }

        public dQuaternion(Quaternion q) {
            W = q.W;
            X = q.X;
            Y = q.Y;
            Z = q.Z;
        }
        public static implicit operator dQuaternion(Quaternion q) {
            return new dQuaternion(q);
        }
        
        public static implicit operator Quaternion (dQuaternion q) {
            // XNA's constructor takes W last, so the fields are reordered here.
            return new Quaternion(q.X, q.Y, q.Z, q.W);
        }

        public float this[int index]
        {
            get
            {
                switch (index) {
                    case 0: return W;
                    case 1: return X;
                    case 2: return Y;
                    case 3: return Z;
                }
                // Indices outside 0 to 3 read as 0, and the setter ignores them.
                return 0;
            }
            set
            {
                switch (index) {
                    case 0: W = value; break;
                    case 1: X = value; break;
                    case 2: Y = value; break;
                    case 3: Z = value; break;
                }
            }
        }
        public static bool operator ==(dQuaternion b, dQuaternion c) {
            return b.Equals(c);
        }
        public static bool operator !=(dQuaternion b, dQuaternion c) {
            return !b.Equals(c);
        }

        public override bool Equals(object obj) {
            return Equals((dQuaternion)obj);
        }

        public bool Equals(dQuaternion other) {
            return W == other.W
                && X == other.X
                && Y == other.Y
                && Z == other.Z;
        }
        public override int GetHashCode()
        {
            // Each component has its own weight, so swapping two components usually changes the
            // hash.
            return W.GetHashCode()
                + 2 * X.GetHashCode()
                + 3 * Y.GetHashCode()
                + 4 * Z.GetHashCode();
        }
        public static dQuaternion Identity
        {
            get {
                return new dQuaternion(1, 0, 0, 0);
            }
        }
        public static dQuaternion Zero
        {
            get
            {
                return new dQuaternion(0, 0, 0, 0);
            }
        }

        public void SetZero()
        {
            W = 0;
            X = 0;
            Y = 0;
            Z = 0;
        }
        
        public void SetIdentity()
        {
            this = Identity;
        }

        public dVector3 Vector
        {
            get
            {
                return new dVector3(X, Y, Z);
            }
        }
        
        /// <summary>
        /// Negating X, Y and Z gives the conjugate, which for a unit quaternion is also its
        /// inverse.
        /// </summary>
        public void Transpose()
        {
            X = -X;
            Y = -Y;
            Z = -Z;
        }

        public static dQuaternion Transpose(dQuaternion value)
        {
            // value arrives by value, so the caller's quaternion is unchanged.
            value.Transpose();
            return value;
        }
    }
}
