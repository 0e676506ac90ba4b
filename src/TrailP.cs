/*
 * Plain record with doubles X, Y, Z, Life and MaxLife.
 */
namespace BengYiBeng
{
    internal sealed class TrailP
    {
        public double X;
        public double Y;
        public double Z;
        public double Life;
        public double MaxLife;
    }
}
