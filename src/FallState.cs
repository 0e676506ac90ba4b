/*
 * Holds mutable fall fields with no logic; callers read and write them directly.
 */
namespace BengYiBeng
{
    internal sealed class FallState
    {
        public double X;
        public double Y;
        public double Vx;
        public double Vy;
        public double Rot;
        public double Vrot;
        public double T;
        public double Ground;
    }
}
