/*
 * Plain record of one particle: double-valued fields, Life with its MaxLife, and a colour.
 */
using System.Drawing;

namespace BengYiBeng
{
    internal sealed class Particle
    {
        public double X;
        public double Y;
        public double Vx;
        public double Vy;
        public double G;
        public double R;
        public double Life;
        public double MaxLife;
        public Color Col;
    }
}
