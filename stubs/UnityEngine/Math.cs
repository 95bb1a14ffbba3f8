// Stand-in for the Unity engine's math types (UnityEngine): only what the project's scripts call,
// with Unity's documented behaviour. Unity's Euler order: Euler(x, y, z) = Ry * Rx * Rz, degrees.
using System;
using System.Globalization;
using System.Xml.Serialization;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);

        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).magnitude < 1e-5f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));

        /// <summary>Unsigned angle in degrees between the two vectors.</summary>
        public static float Angle(Vector3 from, Vector3 to)
        {
            float denominator = from.magnitude * to.magnitude;
            if (denominator < 1e-15f) return 0f;
            float dot = Mathf.Clamp(Dot(from, to) / denominator, -1f, 1f);
            return (float)(Math.Acos(dot) * 180.0 / Math.PI);
        }

        public bool Equals(Vector3 other) => x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z);
        public override bool Equals(object obj) => obj is Vector3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => "(" + F(x) + ", " + F(y) + ", " + F(z) + ")";
        internal static string F(float v) => v.ToString("F1", CultureInfo.InvariantCulture);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // ToMatrix normalises the quaternion first, so a non-unit quaternion still rotates
            // without scaling the vector; Unity's operator applies the quaternion as it stands.
            float[,] m = q.ToMatrix();
            return new Vector3(
                m[0, 0] * v.x + m[0, 1] * v.y + m[0, 2] * v.z,
                m[1, 0] * v.x + m[1, 1] * v.y + m[1, 2] * v.z,
                m[2, 0] * v.x + m[2, 1] * v.y + m[2, 2] * v.z);
        }

        public static Quaternion Euler(float x, float y, float z)
        {
            Quaternion qx = Axis(x, 1, 0, 0), qy = Axis(y, 0, 1, 0), qz = Axis(z, 0, 0, 1);
            return qy * qx * qz;
        }

        public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

        static Quaternion Axis(float degrees, float ax, float ay, float az)
        {
            double half = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(half));
        }

        /// <summary>Euler angles in degrees, each in [0, 360).</summary>
        [XmlIgnore]
        public Vector3 eulerAngles
        {
            get
            {
                float[,] m = ToMatrix();
                double ex = Math.Asin(Math.Clamp(-m[1, 2], -1f, 1f));
                double ey, ez;
                if (Math.Abs(m[1, 2]) < 0.9999f)
                {
                    ey = Math.Atan2(m[0, 2], m[2, 2]);
                    ez = Math.Atan2(m[1, 0], m[1, 1]);
                }
                else
                {
                    ey = Math.Atan2(-m[2, 0], m[0, 0]);
                    ez = 0;
                }
                return new Vector3(Degrees(ex), Degrees(ey), Degrees(ez));
            }
            set { this = Euler(value); }
        }

        static float Degrees(double radians)
        {
            double d = radians * 180.0 / Math.PI % 360.0;
            if (d < 0) d += 360.0;
            return d >= 359.99995 ? 0f : (float)d + 0f;
        }

        /// <summary>The 3x3 rotation matrix, [row, col], of the normalised quaternion.</summary>
        internal float[,] ToMatrix()
        {
            float n = (float)Math.Sqrt(x * x + y * y + z * z + w * w);
            if (n < 1e-12f) n = 1f;
            float qx = x / n, qy = y / n, qz = z / n, qw = w / n;
            return new float[,]
            {
                { 1 - 2 * (qy * qy + qz * qz), 2 * (qx * qy - qz * qw), 2 * (qx * qz + qy * qw) },
                { 2 * (qx * qy + qz * qw), 1 - 2 * (qx * qx + qz * qz), 2 * (qy * qz - qx * qw) },
                { 2 * (qx * qz - qy * qw), 2 * (qy * qz + qx * qw), 1 - 2 * (qx * qx + qy * qy) },
            };
        }

        /// <summary>The rotation of a 3x3 rotation matrix, [row, col].</summary>
        internal static Quaternion FromMatrix(float[,] m)
        {
            double trace = m[0, 0] + m[1, 1] + m[2, 2];
            double qw, qx, qy, qz;
            if (trace > 0)
            {
                double s = Math.Sqrt(trace + 1.0) * 2;
                qw = 0.25 * s; qx = (m[2, 1] - m[1, 2]) / s; qy = (m[0, 2] - m[2, 0]) / s; qz = (m[1, 0] - m[0, 1]) / s;
            }
            else if (m[0, 0] > m[1, 1] && m[0, 0] > m[2, 2])
            {
                double s = Math.Sqrt(1.0 + m[0, 0] - m[1, 1] - m[2, 2]) * 2;
                qw = (m[2, 1] - m[1, 2]) / s; qx = 0.25 * s; qy = (m[0, 1] + m[1, 0]) / s; qz = (m[0, 2] + m[2, 0]) / s;
            }
            else if (m[1, 1] > m[2, 2])
            {
                double s = Math.Sqrt(1.0 + m[1, 1] - m[0, 0] - m[2, 2]) * 2;
                qw = (m[0, 2] - m[2, 0]) / s; qx = (m[0, 1] + m[1, 0]) / s; qy = 0.25 * s; qz = (m[1, 2] + m[2, 1]) / s;
            }
            else
            {
                double s = Math.Sqrt(1.0 + m[2, 2] - m[0, 0] - m[1, 1]) * 2;
                qw = (m[1, 0] - m[0, 1]) / s; qx = (m[0, 2] + m[2, 0]) / s; qy = (m[1, 2] + m[2, 1]) / s; qz = 0.25 * s;
            }
            double n = Math.Sqrt(qx * qx + qy * qy + qz * qz + qw * qw);
            return new Quaternion((float)(qx / n), (float)(qy / n), (float)(qz / n), (float)(qw / n));
        }

        public override string ToString() =>
            "(" + Vector3.F(x) + ", " + Vector3.F(y) + ", " + Vector3.F(z) + ", " + Vector3.F(w) + ")";
    }

    public struct Matrix4x4
    {
        /// <summary>
        /// The elements live in an array, so copies of a matrix share them once it has been
        /// written, unlike Unity's Matrix4x4, whose sixteen float fields are copied with the
        /// struct.
        /// </summary>
        float[] m; // [row * 4 + col]

        public float this[int row, int col]
        {
            // A matrix never written (null array) reads as identity, so new Matrix4x4() is the
            // identity here, whereas in Unity it is all zeros and only Matrix4x4.identity gives
            // the identity.
            get => m == null ? (row == col ? 1f : 0f) : m[row * 4 + col];
            set { if (m == null) m = new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }; m[row * 4 + col] = value; }
        }

        public static Matrix4x4 identity => new Matrix4x4();

        /// <summary>Translation * rotation * scale.</summary>
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            float[,] r = q.ToMatrix();
            float[] scale = { s.x, s.y, s.z }, translation = { pos.x, pos.y, pos.z };
            Matrix4x4 m = identity;
            for (int row = 0; row < 3; row++)
            {
                for (int col = 0; col < 3; col++) m[row, col] = r[row, col] * scale[col];
                m[row, 3] = translation[row];
            }
            return m;
        }

        /// <summary>The rotation of the upper 3x3.</summary>
        public Quaternion rotation
        {
            get
            {
                float[,] r = new float[3, 3];
                for (int row = 0; row < 3; row++)
                    for (int col = 0; col < 3; col++) r[row, col] = this[row, col];
                return Quaternion.FromMatrix(r);
            }
        }

        /// <summary>Rotation and translation applied to a point; the projective row is ignored.</summary>
        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            this[0, 0] * p.x + this[0, 1] * p.y + this[0, 2] * p.z + this[0, 3],
            this[1, 0] * p.x + this[1, 1] * p.y + this[1, 2] * p.z + this[1, 3],
            this[2, 0] * p.x + this[2, 1] * p.y + this[2, 2] * p.z + this[2, 3]);
    }

    public static class Mathf
    {
        public const float Infinity = float.PositiveInfinity;
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    }

    public static class Random
    {
        static readonly System.Random generator = new System.Random();
        /// <summary>
        /// NextDouble never returns 1, so max itself is never returned; Unity documents both ends
        /// of the float range as inclusive.
        /// </summary>
        public static float Range(float min, float max) => min + (float)generator.NextDouble() * (max - min);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color red => new Color(1, 0, 0);
        public static Color blue => new Color(0, 0, 1);
        public static Color white => new Color(1, 1, 1);
        public static Color black => new Color(0, 0, 0);
        public static Color clear => new Color(0, 0, 0, 0);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }
}
