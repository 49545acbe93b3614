// Stand-in for Unity's managed API, written for this project: Matrix4x4, column-major like
// Unity's (index = row + column * 4), acting on column vectors.
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Matrix4x4 : IEquatable<Matrix4x4>
    {
        // Field names mRC: row R, column C, declared in column order as Unity does.
        public float m00, m10, m20, m30;
        public float m01, m11, m21, m31;
        public float m02, m12, m22, m32;
        public float m03, m13, m23, m33;

        public float this[int row, int column]
        {
            get { return this[row + column * 4]; }
            set { this[row + column * 4] = value; }
        }

        public float this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return m00;
                    case 1: return m10;
                    case 2: return m20;
                    case 3: return m30;
                    case 4: return m01;
                    case 5: return m11;
                    case 6: return m21;
                    case 7: return m31;
                    case 8: return m02;
                    case 9: return m12;
                    case 10: return m22;
                    case 11: return m32;
                    case 12: return m03;
                    case 13: return m13;
                    case 14: return m23;
                    case 15: return m33;
                    default: throw new IndexOutOfRangeException("Invalid matrix index!");
                }
            }
            set
            {
                switch (index)
                {
                    case 0: m00 = value; break;
                    case 1: m10 = value; break;
                    case 2: m20 = value; break;
                    case 3: m30 = value; break;
                    case 4: m01 = value; break;
                    case 5: m11 = value; break;
                    case 6: m21 = value; break;
                    case 7: m31 = value; break;
                    case 8: m02 = value; break;
                    case 9: m12 = value; break;
                    case 10: m22 = value; break;
                    case 11: m32 = value; break;
                    case 12: m03 = value; break;
                    case 13: m13 = value; break;
                    case 14: m23 = value; break;
                    case 15: m33 = value; break;
                    default: throw new IndexOutOfRangeException("Invalid matrix index!");
                }
            }
        }

        public static Matrix4x4 zero => new Matrix4x4();

        public static Matrix4x4 identity
            => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

        public bool isIdentity => Equals(identity);

        public Vector4 GetColumn(int index)
            => new Vector4(this[0, index], this[1, index], this[2, index], this[3, index]);

        /// <summary>Translation, then rotation, then scale, applied to a point right to left: S first.</summary>
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            var m = Rotate(q);
            m.m00 *= s.x; m.m10 *= s.x; m.m20 *= s.x;
            m.m01 *= s.y; m.m11 *= s.y; m.m21 *= s.y;
            m.m02 *= s.z; m.m12 *= s.z; m.m22 *= s.z;
            m.m03 = pos.x; m.m13 = pos.y; m.m23 = pos.z;
            return m;
        }

        public static Matrix4x4 Rotate(Quaternion q)
        {
            float x2 = q.x * 2f, y2 = q.y * 2f, z2 = q.z * 2f;
            float xx = q.x * x2, yy = q.y * y2, zz = q.z * z2;
            float xy = q.x * y2, xz = q.x * z2, yz = q.y * z2;
            float wx = q.w * x2, wy = q.w * y2, wz = q.w * z2;
            var m = new Matrix4x4();
            m.m00 = 1f - (yy + zz); m.m01 = xy - wz; m.m02 = xz + wy;
            m.m10 = xy + wz; m.m11 = 1f - (xx + zz); m.m12 = yz - wx;
            m.m20 = xz - wy; m.m21 = yz + wx; m.m22 = 1f - (xx + yy);
            m.m33 = 1f;
            return m;
        }

        public float determinant
        {
            get
            {
                Cofactors(out _, out float det);
                return det;
            }
        }

        /// <summary>The inverse matrix; a singular matrix gives the zero matrix, as in Unity.</summary>
        public Matrix4x4 inverse
        {
            get
            {
                Cofactors(out var adj, out float det);
                if (det == 0f || float.IsNaN(det))
                {
                    return zero;
                }
                float inv = 1f / det;
                var r = new Matrix4x4();
                for (int i = 0; i < 16; i++)
                {
                    r[i] = adj[i] * inv;
                }
                return r;
            }
        }

        /// <summary>
        /// The adjugate (transposed cofactors, laid out in the same column-major order) and the
        /// determinant, by expansion in 2x2 minors, computed in double for accuracy.
        /// </summary>
        private void Cofactors(out float[] adjugate, out float det)
        {
            double a00 = m00, a01 = m01, a02 = m02, a03 = m03;
            double a10 = m10, a11 = m11, a12 = m12, a13 = m13;
            double a20 = m20, a21 = m21, a22 = m22, a23 = m23;
            double a30 = m30, a31 = m31, a32 = m32, a33 = m33;

            double s0 = a00 * a11 - a10 * a01;
            double s1 = a00 * a12 - a10 * a02;
            double s2 = a00 * a13 - a10 * a03;
            double s3 = a01 * a12 - a11 * a02;
            double s4 = a01 * a13 - a11 * a03;
            double s5 = a02 * a13 - a12 * a03;

            double c5 = a22 * a33 - a32 * a23;
            double c4 = a21 * a33 - a31 * a23;
            double c3 = a21 * a32 - a31 * a22;
            double c2 = a20 * a33 - a30 * a23;
            double c1 = a20 * a32 - a30 * a22;
            double c0 = a20 * a31 - a30 * a21;

            double d = s0 * c5 - s1 * c4 + s2 * c3 + s3 * c2 - s4 * c1 + s5 * c0;
            det = (float)d;

            // Row-major adjugate b[r][c], stored column-major.
            var b = new double[4, 4];
            b[0, 0] = a11 * c5 - a12 * c4 + a13 * c3;
            b[0, 1] = -a01 * c5 + a02 * c4 - a03 * c3;
            b[0, 2] = a31 * s5 - a32 * s4 + a33 * s3;
            b[0, 3] = -a21 * s5 + a22 * s4 - a23 * s3;
            b[1, 0] = -a10 * c5 + a12 * c2 - a13 * c1;
            b[1, 1] = a00 * c5 - a02 * c2 + a03 * c1;
            b[1, 2] = -a30 * s5 + a32 * s2 - a33 * s1;
            b[1, 3] = a20 * s5 - a22 * s2 + a23 * s1;
            b[2, 0] = a10 * c4 - a11 * c2 + a13 * c0;
            b[2, 1] = -a00 * c4 + a01 * c2 - a03 * c0;
            b[2, 2] = a30 * s4 - a31 * s2 + a33 * s0;
            b[2, 3] = -a20 * s4 + a21 * s2 - a23 * s0;
            b[3, 0] = -a10 * c3 + a11 * c1 - a12 * c0;
            b[3, 1] = a00 * c3 - a01 * c1 + a02 * c0;
            b[3, 2] = -a30 * s3 + a31 * s1 - a32 * s0;
            b[3, 3] = a20 * s3 - a21 * s1 + a22 * s0;

            adjugate = new float[16];
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    adjugate[r + c * 4] = (float)b[r, c];
                }
            }
        }

        /// <summary>Transforms a point by the affine part only (no projective row).</summary>
        public Vector3 MultiplyPoint3x4(Vector3 p)
            => new Vector3(m00 * p.x + m01 * p.y + m02 * p.z + m03,
                           m10 * p.x + m11 * p.y + m12 * p.z + m13,
                           m20 * p.x + m21 * p.y + m22 * p.z + m23);

        /// <summary>Transforms a direction: no translation.</summary>
        public Vector3 MultiplyVector(Vector3 v)
            => new Vector3(m00 * v.x + m01 * v.y + m02 * v.z,
                           m10 * v.x + m11 * v.y + m12 * v.z,
                           m20 * v.x + m21 * v.y + m22 * v.z);

        /// <summary>
        /// Only matrix-by-matrix multiplication is defined here. Unity also has
        /// operator*(Matrix4x4, Vector4), so code that multiplies a matrix by a Vector4 with * will
        /// not compile against this stub.
        /// </summary>
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var r = new Matrix4x4();
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    r[row, col] = a[row, 0] * b[0, col] + a[row, 1] * b[1, col]
                                + a[row, 2] * b[2, col] + a[row, 3] * b[3, col];
                }
            }
            return r;
        }

        /// <summary>
        /// Here == compares all 16 floats exactly through Equals. Unity's == compares the four
        /// columns with Vector4's ==, which treats very small differences as equal. As a result,
        /// two matrices that differ only by float rounding are equal in Unity but unequal here.
        /// </summary>
        public static bool operator ==(Matrix4x4 a, Matrix4x4 b) => a.Equals(b);
        public static bool operator !=(Matrix4x4 a, Matrix4x4 b) => !a.Equals(b);

        public bool Equals(Matrix4x4 other)
        {
            for (int i = 0; i < 16; i++)
            {
                if (!this[i].Equals(other[i]))
                {
                    return false;
                }
            }
            return true;
        }

        public override bool Equals(object other) => other is Matrix4x4 m && Equals(m);

        public override int GetHashCode()
            => GetColumn(0).GetHashCode() ^ (GetColumn(1).GetHashCode() << 2)
             ^ (GetColumn(2).GetHashCode() >> 2) ^ (GetColumn(3).GetHashCode() >> 1);

        public override string ToString()
        {
            // Unity prints one row per line, tab separated, with five decimals.
            var sb = new System.Text.StringBuilder();
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    if (c > 0)
                    {
                        sb.Append('\t');
                    }
                    sb.Append(this[r, c].ToString("F5", CultureInfo.InvariantCulture));
                }
                sb.Append('\n');
            }
            return sb.ToString();
        }
    }
}
