// Stands in for the Unity engine's math types, computed for real (System.Numerics does the matrix work).
using System;
using N = System.Numerics;

namespace UnityEngine {
    public struct Vector2 {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 one => new Vector2(1, 1);
    }

    public struct Vector3 {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static float SqrMagnitude(Vector3 v) => v.x * v.x + v.y * v.y + v.z * v.z;
        public static implicit operator Vector4(Vector3 v) => new Vector4(v.x, v.y, v.z, 0);
    }

    public struct Vector4 {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Color {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Quaternion {
        N.Quaternion q;
        public static Quaternion identity => new Quaternion { q = N.Quaternion.Identity };

        // Unity's order: z, then x, then y degrees.
        public static Quaternion Euler(float x, float y, float z) =>
            new Quaternion { q = N.Quaternion.CreateFromYawPitchRoll(y * Mathf.Deg2Rad, x * Mathf.Deg2Rad, z * Mathf.Deg2Rad) };

        public static Vector3 operator *(Quaternion rotation, Vector3 point) {
            N.Vector3 v = N.Vector3.Transform(new N.Vector3(point.x, point.y, point.z), rotation.q);
            return new Vector3(v.X, v.Y, v.Z);
        }

        internal N.Matrix4x4 Matrix => N.Matrix4x4.CreateFromQuaternion(q);
    }

    // Column vectors as in Unity: m.Mrc is row r, column c.
    public struct Matrix4x4 {
        internal N.Matrix4x4 m;
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4 { m = a.m * b.m };

        public Matrix4x4 inverse {
            get {
                N.Matrix4x4.Invert(m, out N.Matrix4x4 result);
                return new Matrix4x4 { m = result };
            }
        }

        /// <summary>
        /// Takes no scale argument, unlike Unity's TRS, so the result always has unit scale.
        /// </summary>
        public static Matrix4x4 TRS(Vector3 position, Quaternion rotation) =>
            new Matrix4x4 { m = N.Matrix4x4.Transpose(rotation.Matrix * N.Matrix4x4.CreateTranslation(position.x, position.y, position.z)) };

        public static Matrix4x4 Scale(Vector3 s) => new Matrix4x4 { m = N.Matrix4x4.CreateScale(s.x, s.y, s.z) };

        public static Matrix4x4 Perspective(float fov, float aspect, float zNear, float zFar) {
            float f = 1f / MathF.Tan(fov * Mathf.Deg2Rad / 2f);
            return new Matrix4x4 { m = new N.Matrix4x4(
                f / aspect, 0, 0, 0,
                0, f, 0, 0,
                0, 0, -(zFar + zNear) / (zFar - zNear), -2f * zFar * zNear / (zFar - zNear),
                0, 0, -1, 0) };
        }
    }

    public struct Plane {
        public Vector3 normal;
        public float distance;
    }

    public struct Bounds {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
    }

    public struct LayerMask {
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };
    }

    public static class Mathf {
        public const float Deg2Rad = MathF.PI / 180f;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
        public static float Pow(float f, float p) => MathF.Pow(f, p);
        public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
    }

    public static class GeometryUtility {
        // Left, right, bottom, top, near, far, facing inwards, from the rows of projection * view.
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes) {
            N.Matrix4x4 m = (camera.projectionMatrix * camera.worldToCameraMatrix).m;
            N.Vector4[] rows = { new N.Vector4(m.M11, m.M12, m.M13, m.M14), new N.Vector4(m.M21, m.M22, m.M23, m.M24),
                                 new N.Vector4(m.M31, m.M32, m.M33, m.M34), new N.Vector4(m.M41, m.M42, m.M43, m.M44) };
            for (int i = 0; i < 6; i++) {
                N.Vector4 p = rows[3] + (i % 2 == 0 ? rows[i / 2] : -rows[i / 2]);
                float length = new N.Vector3(p.X, p.Y, p.Z).Length();
                planes[i] = new Plane { normal = new Vector3(p.X / length, p.Y / length, p.Z / length), distance = p.W / length };
            }
        }

        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds) {
            foreach (Plane p in planes) {
                Vector3 n = p.normal, c = bounds.center, e = bounds.extents;
                float radius = MathF.Abs(n.x) * e.x + MathF.Abs(n.y) * e.y + MathF.Abs(n.z) * e.z;
                if (n.x * c.x + n.y * c.y + n.z * c.z + p.distance < -radius) return false;
            }
            return true;
        }
    }
}
