/*
 * Plain record of one ring effect: double-valued fields, Life with MaxLife, and a colour.
 */
using System.Drawing;

namespace BengYiBeng
{
    internal sealed class Ring
    {
        public double X;
        public double Y;
        public double R;
        public double MaxR;
        public double Flat;
        public double W;
        public double Life;
        public double MaxLife;
        public Color Col;
    }
}
