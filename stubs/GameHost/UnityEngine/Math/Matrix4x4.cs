// Stand-in for UnityEngine's Matrix4x4: a row-major 4x4 float matrix for column vectors (translation in the last column).
using System;
using System.Linq;

namespace UnityEngine
{
    [Serializable]
    public partial struct Matrix4x4 : IEquatable<Matrix4x4>
    {
        public float m00, m01, m02, m03;
        public float m10, m11, m12, m13;
        public float m20, m21, m22, m23;
        public float m30, m31, m32, m33;

        /// <summary>
        /// This is internal here, where Unity's Matrix4x4.identity is public, so code outside this
        /// assembly cannot reach it.
        /// </summary>
        internal static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

        // One index runs down the columns: 0-3 is the first column.
        public float this[int index]
        {
            get => this[index % 4, index / 4];
            set => this[index % 4, index / 4] = value;
        }

        public float this[int row, int column]
        {
            get
            {
                switch (row * 4 + column)
                {
                    case 0: return m00; case 1: return m01; case 2: return m02; case 3: return m03;
                    case 4: return m10; case 5: return m11; case 6: return m12; case 7: return m13;
                    case 8: return m20; case 9: return m21; case 10: return m22; case 11: return m23;
                    case 12: return m30; case 13: return m31; case 14: return m32; case 15: return m33;
                    default: throw new IndexOutOfRangeException("Matrix4x4 index out of range");
                }
            }
            set
            {
                switch (row * 4 + column)
                {
                    case 0: m00 = value; break; case 1: m01 = value; break; case 2: m02 = value; break; case 3: m03 = value; break;
                    case 4: m10 = value; break; case 5: m11 = value; break; case 6: m12 = value; break; case 7: m13 = value; break;
                    case 8: m20 = value; break; case 9: m21 = value; break; case 10: m22 = value; break; case 11: m23 = value; break;
                    case 12: m30 = value; break; case 13: m31 = value; break; case 14: m32 = value; break; case 15: m33 = value; break;
                    default: throw new IndexOutOfRangeException("Matrix4x4 index out of range");
                }
            }
        }

        public Vector4 GetColumn(int index) => new Vector4(this[0, index], this[1, index], this[2, index], this[3, index]);

        public Matrix4x4 transpose
        {
            get
            {
                var t = new Matrix4x4();
                for (int i = 0; i < 4; i++)
                    for (int j = 0; j < 4; j++) t[i, j] = this[j, i];
                return t;
            }
        }

        // By elimination with partial pivoting: the product of the pivots, signed by the row swaps.
        public float determinant
        {
            get
            {
                var a = new double[4, 4];
                for (int i = 0; i < 4; i++)
                    for (int j = 0; j < 4; j++) a[i, j] = this[i, j];
                double det = 1.0;
                for (int col = 0; col < 4; col++)
                {
                    int pivot = col;
                    for (int r = col + 1; r < 4; r++)
                        if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col])) pivot = r;
                    if (a[pivot, col] == 0.0) return 0f;
                    if (pivot != col)
                    {
                        for (int j = 0; j < 4; j++) (a[col, j], a[pivot, j]) = (a[pivot, j], a[col, j]);
                        det = -det;
                    }
                    det *= a[col, col];
                    for (int r = col + 1; r < 4; r++)
                    {
                        double f = a[r, col] / a[col, col];
                        for (int j = col; j < 4; j++) a[r, j] -= f * a[col, j];
                    }
                }
                return (float)det;
            }
        }

        // Translation, then rotation, then scale applied to a point: T * R * S.
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Matrix4x4 m = Rotate(q);
            m.m00 *= s.x; m.m10 *= s.x; m.m20 *= s.x;
            m.m01 *= s.y; m.m11 *= s.y; m.m21 *= s.y;
            m.m02 *= s.z; m.m12 *= s.z; m.m22 *= s.z;
            m.m03 = pos.x; m.m13 = pos.y; m.m23 = pos.z;
            return m;
        }

        public static Matrix4x4 Translate(Vector3 vector)
        {
            Matrix4x4 m = identity;
            m.m03 = vector.x; m.m13 = vector.y; m.m23 = vector.z;
            return m;
        }

        public static Matrix4x4 Rotate(Quaternion q)
        {
            float xx = q.x * q.x, yy = q.y * q.y, zz = q.z * q.z;
            float xy = q.x * q.y, xz = q.x * q.z, yz = q.y * q.z;
            float wx = q.w * q.x, wy = q.w * q.y, wz = q.w * q.z;
            return new Matrix4x4
            {
                m00 = 1f - 2f * (yy + zz), m01 = 2f * (xy - wz), m02 = 2f * (xz + wy),
                m10 = 2f * (xy + wz), m11 = 1f - 2f * (xx + zz), m12 = 2f * (yz - wx),
                m20 = 2f * (xz - wy), m21 = 2f * (yz + wx), m22 = 1f - 2f * (xx + yy),
                m33 = 1f
            };
        }

        // Affine transform of a point (ignores the bottom row).
        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            m00 * p.x + m01 * p.y + m02 * p.z + m03,
            m10 * p.x + m11 * p.y + m12 * p.z + m13,
            m20 * p.x + m21 * p.y + m22 * p.z + m23);

        // Transforms a direction (no translation).
        public Vector3 MultiplyVector(Vector3 v) => new Vector3(
            m00 * v.x + m01 * v.y + m02 * v.z,
            m10 * v.x + m11 * v.y + m12 * v.z,
            m20 * v.x + m21 * v.y + m22 * v.z);

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var r = new Matrix4x4();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    r[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + a[i, 3] * b[3, j];
            return r;
        }

        // Gauss-Jordan elimination with partial pivoting; a singular matrix gives the zero matrix.
        public Matrix4x4 inverse
        {
            get
            {
                var a = new double[4, 8];
                for (int i = 0; i < 4; i++)
                {
                    for (int j = 0; j < 4; j++) a[i, j] = this[i, j];
                    a[i, 4 + i] = 1.0;
                }
                for (int col = 0; col < 4; col++)
                {
                    int pivot = col;
                    for (int r = col + 1; r < 4; r++)
                        if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col])) pivot = r;
                    if (Math.Abs(a[pivot, col]) < 1e-12) return new Matrix4x4();
                    if (pivot != col)
                        for (int j = 0; j < 8; j++) (a[col, j], a[pivot, j]) = (a[pivot, j], a[col, j]);
                    double d = a[col, col];
                    for (int j = 0; j < 8; j++) a[col, j] /= d;
                    for (int r = 0; r < 4; r++)
                    {
                        if (r == col || a[r, col] == 0.0) continue;
                        double f = a[r, col];
                        for (int j = 0; j < 8; j++) a[r, j] -= f * a[col, j];
                    }
                }
                var m = new Matrix4x4();
                for (int i = 0; i < 4; i++)
                    for (int j = 0; j < 4; j++) m[i, j] = (float)a[i, 4 + j];
                return m;
            }
        }

        // Equal when every column agrees up to float noise.
        public static bool operator ==(Matrix4x4 a, Matrix4x4 b)
        {
            for (int column = 0; column < 4; column++)
            {
                float sum = 0f;
                for (int row = 0; row < 4; row++)
                {
                    float d = a[row, column] - b[row, column];
                    sum += d * d;
                }
                if (sum >= 1e-10f) return false;
            }
            return true;
        }
        public static bool operator !=(Matrix4x4 a, Matrix4x4 b) => !(a == b);

        public bool Equals(Matrix4x4 other)
        {
            for (int i = 0; i < 16; i++)
                if (!this[i / 4, i % 4].Equals(other[i / 4, i % 4])) return false;
            return true;
        }
        public override bool Equals(object other) => other is Matrix4x4 m && Equals(m);

        /// <summary>Four rows of four formatted values, tab-separated, each row ending in a newline.</summary>
        public string ToString(string format)
        {
            var text = new System.Text.StringBuilder();
            for (int row = 0; row < 4; row++)
                text.Append(string.Join("\t", new[] { this[row, 0], this[row, 1], this[row, 2], this[row, 3] }
                    .Select(v => v.ToString(format, System.Globalization.CultureInfo.InvariantCulture)))).Append('\n');
            return text.ToString();
        }
        public override int GetHashCode() => HashCode.Combine(HashCode.Combine(m00, m01, m02, m03, m10, m11, m12, m13), HashCode.Combine(m20, m21, m22, m23, m30, m31, m32, m33));
    }
}
