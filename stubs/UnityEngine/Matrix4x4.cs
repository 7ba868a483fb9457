// Stand-in for the Unity engine: Matrix4x4.
using System;

namespace UnityEngine
{
    /// <summary>A 4x4 matrix, row r column c in m[r, c].</summary>
    [Serializable]
    public struct Matrix4x4
    {
        public float m00, m01, m02, m03;
        public float m10, m11, m12, m13;
        public float m20, m21, m22, m23;
        public float m30, m31, m32, m33;

        internal static Matrix4x4 identity { get { return new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f }; } }

        /// <summary>Orthographic projection of the box onto clip space [-1, 1].</summary>
        public static Matrix4x4 Ortho(float left, float right, float bottom, float top, float zNear, float zFar)
        {
            return new Matrix4x4
            {
                m00 = 2f / (right - left),
                m03 = -(right + left) / (right - left),
                m11 = 2f / (top - bottom),
                m13 = -(top + bottom) / (top - bottom),
                m22 = -2f / (zFar - zNear),
                m23 = -(zFar + zNear) / (zFar - zNear),
                m33 = 1f,
            };
        }
    }
}
