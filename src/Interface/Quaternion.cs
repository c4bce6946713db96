/*
 * Represents a quaternion as four floats in w, x, y, z order. Scale, Conjugate, Inverse and the *
 * operator each return a new instance rather than changing this one. ToRotationMatrix turns it
 * into a row-major 3×3 array, and ToMat4 places that array in a GlmNet mat4 for rendering. Only
 * the ComponentArray setter normalizes; the constructors store values as given. The rotation
 * formulas assume unit length, so they give a pure rotation only for unit input.
 */
using System;

namespace RensaTo.Interface
{
    public class Quaternion
    {
        /// <summary>
        /// Float array of w x y z
        /// </summary>
        private float[] _elements;

        public Quaternion()
        {
            // (1, 0, 0, 0) is the identity rotation, and ToRotationMatrix turns it into the
            // identity matrix.
            _elements = new float[] { 1f, 0, 0, 0 };
        }

        public Quaternion(float w, float x, float y, float z)
        {
            _elements = new float[] { w, x, y, z };
        }

        /// <summary>
        /// Copies the four values, so later writes to the caller's array don't reach this instance;
        /// other lengths throw, and a null array throws NullReferenceException at Length.
        /// </summary>
        public Quaternion(float[] elements)
        {
            if (elements.Length != 4)
            {
                throw new Exception(String.Format("Invalid Quaternion initialization. Array only had {0} elements", elements.Length));
            }
            _elements = new float[] { elements[0], elements[1], elements[2], elements[3] };
        }

        public float[] ComponentArray
        {
            // Returns the internal array itself, so writing into it changes this quaternion
            // without any normalizing.
            get => _elements;
            set
            {
                // Example: (2, 0, 0, 0) has magnitude 2 and becomes (1, 0, 0, 0); the given array
                // is kept and divided in place, so the caller's array is normalized too.
                float mag = (float)Math.Sqrt(value[0] * value[0] + value[1] * value[1] + value[2] * value[2] + value[3] * value[3]);
                _elements = value;
                _elements[0] /= mag;
                _elements[1] /= mag;
                _elements[2] /= mag;
                _elements[3] /= mag;
            }
        }
        public float W
        {
            get => _elements[0];
        }
        public float X
        {
            get => _elements[1];
        }
        public float Y
        {
            get => _elements[2];
        }
        public float Z
        {
            get => _elements[3];
        }
        public float Norm
        {
            // This is the sum of squares, not its square root: (1, 1, 1, 1) gives 4, not 2.
            get => W * W + X * X + Y * Y + Z * Z;
        }

        public Quaternion Scale(float factor)
        {
            return new Quaternion(W * factor, X * factor, Y * factor, Z * factor);
        }

        public Quaternion Conjugate()
        {
            return new Quaternion(W, -X, -Y, -Z);
        }

        public Quaternion Inverse()
        {
            // Conjugate divided by the squared length; for (0, 1, 0, 0) Norm is 1 and the inverse
            // is (0, -1, 0, 0), so for unit quaternions it equals the conjugate.
            return Conjugate().Scale(1 / Norm);
        }

        public static Quaternion operator *(Quaternion q1, Quaternion q2)
        {
            // Hamilton product, which is not commutative: (0, 1, 0, 0) * (0, 0, 1, 0) gives (0, 0,
            // 0, 1), while swapping the operands gives (0, 0, 0, -1).
            return new Quaternion(q1.W * q2.W - q1.X * q2.X - q1.Y * q2.Y - q1.Z * q2.Z,
                                  q1.W * q2.X + q1.X * q2.W + q1.Y * q2.Z - q1.Z * q2.Y,
                                  q1.W * q2.Y + q1.Y * q2.W + q1.Z * q2.X - q1.X * q2.Z,
                                  q1.W * q2.Z + q1.Z * q2.W + q1.X * q2.Y - q1.Y * q2.X);
        }

        /// <summary>
        /// Converts this Quaternion into a rotation matrix to be used by OpenGL.
        /// Calculated with the identifier Xij == the element of the rotation matrix at
        /// row i (1 indexed) and column j (1 indexed).
        /// 
        /// These equations are all the same as the ones in this (excellent) writeup:
        /// https://www.euclideanspace.com/maths/geometry/rotations/conversions/quaternionToMatrix/index.htm
        /// And transversely through:
        /// https://en.wikipedia.org/wiki/Quaternions_and_spatial_rotation
        /// </summary>
        public float[] ToRotationMatrix()
        {
            #region CalcRotationMatrix
            // The diagonal uses 2w² − 1 + 2x², which equals 1 − 2y² − 2z² only when the quaternion
            // has unit length; for (1, 0, 0, 0), X11 = 2 − 1 + 0 = 1.
            float X11 = 2 * _elements[0] * _elements[0] - 1 + 2 * _elements[1] * _elements[1];
            float X12 = 2 * (_elements[1] * _elements[2] + _elements[0] * _elements[3]);
            float X13 = 2 * (_elements[1] * _elements[3] - _elements[0] * _elements[2]);

            float X21 = 2 * (_elements[1] * _elements[2] - _elements[0] * _elements[3]);
            float X22 = 2 * _elements[0] * _elements[0] - 1 + 2 * _elements[2] * _elements[2];
            float X23 = 2 * (_elements[2] * _elements[3] + _elements[0] * _elements[1]);

            float X31 = 2 * (_elements[1] * _elements[3] + _elements[0] * _elements[2]);
            float X32 = 2 * (_elements[2] * _elements[3] - _elements[0] * _elements[1]);
            float X33 = 2 * _elements[0] * _elements[0] - 1 + 2 * _elements[3] * _elements[3];
            #endregion

            // Row-major order: the first three entries are row 1, the next three row 2 and the
            // last three row 3.
            return new float[] { X11, X12, X13, X21, X22, X23, X31, X32, X33 };
        }

        public GlmNet.mat4 ToMat4()
        {
            float[] comps = ToRotationMatrix();
            // Starting from identity leaves the fourth row and column as (0, 0, 0, 1), so the
            // result holds no translation.
            GlmNet.mat4 mat = GlmNet.mat4.identity();

            // The 3×3 values fill the upper-left block: comps[3] (X21) goes to index [1, 0],
            // comps[1] (X12) to [0, 1], and so on.
            mat[0, 0] = comps[0];
            mat[1, 0] = comps[3];
            mat[2, 0] = comps[6];

            mat[0, 1] = comps[1];
            mat[1, 1] = comps[4];
            mat[2, 1] = comps[7];

            mat[0, 2] = comps[2];
            mat[1, 2] = comps[5];
            mat[2, 2] = comps[8];

            return mat;
        }
    }
}
