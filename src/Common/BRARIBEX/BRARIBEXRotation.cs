using System;
using Abacus.DoublePrecision;

namespace PathRecorder.Common.BRARIBEX
{
    /// <summary>
    /// Angle helpers for the FreeD D1 payload: Euler angles in radians to a unit quaternion.
    /// </summary>
    class BRARIBEXRotation
    {
        public static double DegreesToRadians(double degrees)
        {
            return degrees * Math.PI / 180.0;
        }

        /// <summary>
        /// Composes the three axis rotations in the order the string names them, left to right:
        /// "ZYX" gives qZ * qY * qX, so X is applied first.
        /// </summary>
        public static Quaternion EulerToQuat(Vector3 euler, string order)
        {
            Quaternion result = new Quaternion { I = 0, J = 0, K = 0, U = 1 };
            foreach (char axis in order.ToUpperInvariant())
            {
                double angle = axis == 'X' ? euler.X : axis == 'Y' ? euler.Y : euler.Z;
                double s = Math.Sin(angle / 2);
                Quaternion q = new Quaternion
                {
                    I = axis == 'X' ? s : 0,
                    J = axis == 'Y' ? s : 0,
                    K = axis == 'Z' ? s : 0,
                    U = Math.Cos(angle / 2)
                };
                result = Multiply(result, q);
            }
            return result;
        }

        private static Quaternion Multiply(Quaternion a, Quaternion b)
        {
            return new Quaternion
            {
                I = a.U * b.I + a.I * b.U + a.J * b.K - a.K * b.J,
                J = a.U * b.J - a.I * b.K + a.J * b.U + a.K * b.I,
                K = a.U * b.K + a.I * b.J - a.J * b.I + a.K * b.U,
                U = a.U * b.U - a.I * b.I - a.J * b.J - a.K * b.K
            };
        }
    }
}
