// Stand-in for the Abacus maths library, which no package registry here serves: only the two
// value types that Path Recorder's rotation code uses, with their fields and nothing more.
namespace Abacus.DoublePrecision
{
    public struct Vector3
    {
        public double X;
        public double Y;
        public double Z;
    }

    /// <summary>
    /// I, J, K are the vector part, U the scalar part.
    /// </summary>
    public struct Quaternion
    {
        public double I;
        public double J;
        public double K;
        public double U;
    }
}
