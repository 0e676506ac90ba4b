/*
 * Holds mutable jump fields with no logic; callers read and write them directly.
 */
namespace BengYiBeng
{
    internal sealed class JumpState
    {
        public double Sx;
        public double Sy;
        public double Ex;
        public double Ey;
        public double Dist;
        public double Need;
        public double T;
        public double Dur;
        public double Amp;
        public double Power;
        public double DirSign;
        /// <summary>
        /// Starts null, unlike the doubles, which start at zero.
        /// </summary>
        public string Axis;
    }
}
