/*
 * Plain record of one block: position, size, colour values, axis and the Kind key of Data.Kinds.
 */
namespace BengYiBeng
{
    internal sealed class Box
    {
        public double X;
        public double Y;
        public double Size;
        public double Hue;
        public double Sat;
        public double Light;
        public double Sv;
        public double Sq;
        public double Flash;
        public double Pop;
        public double Ring;
        public string Axis;
        public string Kind;
    }
}
