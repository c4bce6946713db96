// Stand-in for the GlmNet package (not served here): only the vector and matrix members the
// application calls, with glm's conventions (column-major storage, indexer [column, row]).
using System;

namespace GlmNet
{
    public struct vec2
    {
        public float x;
        public float y;

        public vec2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct vec3
    {
        public float x;
        public float y;
        public float z;

        public vec3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static vec3 operator -(vec3 lhs, vec3 rhs) => new vec3(lhs.x - rhs.x, lhs.y - rhs.y, lhs.z - rhs.z);

        public static vec3 operator +(vec3 lhs, vec3 rhs) => new vec3(lhs.x + rhs.x, lhs.y + rhs.y, lhs.z + rhs.z);

        public static vec3 operator *(vec3 lhs, float rhs) => new vec3(lhs.x * rhs, lhs.y * rhs, lhs.z * rhs);

        public float[] to_array() => new[] { x, y, z };
    }

    public struct vec4
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public vec4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public float[] to_array() => new[] { x, y, z, w };
    }

    /// <summary>
    /// 3x3 matrix stored as three columns.
    /// </summary>
    public struct mat3
    {
        private readonly float[] _cols;

        public mat3(float diagonal)
        {
            _cols = new float[9];
            _cols[0] = _cols[4] = _cols[8] = diagonal;
        }

        public float this[int column, int row]
        {
            get => _cols[column * 3 + row];
            set => _cols[column * 3 + row] = value;
        }

        public float[] to_array() => (float[])_cols.Clone();
    }

    /// <summary>
    /// 4x4 matrix stored as four columns.
    /// </summary>
    public struct mat4
    {
        private readonly float[] _cols;

        public mat4(float diagonal)
        {
            _cols = new float[16];
            _cols[0] = _cols[5] = _cols[10] = _cols[15] = diagonal;
        }

        public static mat4 identity() => new mat4(1f);

        public float this[int column, int row]
        {
            get => _cols[column * 4 + row];
            set => _cols[column * 4 + row] = value;
        }

        public float[] to_array() => (float[])_cols.Clone();
    }

    public static class glm
    {
        /// <summary>
        /// Right-handed view matrix looking from eye at center, with up giving the vertical.
        /// </summary>
        public static mat4 lookAt(vec3 eye, vec3 center, vec3 up)
        {
            vec3 f = normalize(center - eye);
            vec3 s = normalize(cross(f, up));
            vec3 u = cross(s, f);
            var result = mat4.identity();
            result[0, 0] = s.x;
            result[1, 0] = s.y;
            result[2, 0] = s.z;
            result[0, 1] = u.x;
            result[1, 1] = u.y;
            result[2, 1] = u.z;
            result[0, 2] = -f.x;
            result[1, 2] = -f.y;
            result[2, 2] = -f.z;
            result[3, 0] = -dot(s, eye);
            result[3, 1] = -dot(u, eye);
            result[3, 2] = dot(f, eye);
            return result;
        }

        public static float dot(vec3 a, vec3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public static vec3 cross(vec3 a, vec3 b) => new vec3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public static vec3 normalize(vec3 v) => v * (1f / (float)Math.Sqrt(dot(v, v)));

        public static float radians(float degrees) => degrees * (float)Math.PI / 180f;

        /// <summary>
        /// Right-handed perspective projection with a depth range of -1 to 1.
        /// </summary>
        public static mat4 perspective(float fovy, float aspect, float zNear, float zFar)
        {
            float tanHalf = (float)Math.Tan(fovy / 2f);
            var result = new mat4(0f);
            result[0, 0] = 1f / (aspect * tanHalf);
            result[1, 1] = 1f / tanHalf;
            result[2, 2] = -(zFar + zNear) / (zFar - zNear);
            result[2, 3] = -1f;
            result[3, 2] = -(2f * zFar * zNear) / (zFar - zNear);
            return result;
        }
    }
}
