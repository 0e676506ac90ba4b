/*
 * Plain record of floating text: world position, size, text, colour and lifetime.
 */
using System.Drawing;

namespace BengYiBeng
{
    internal sealed class FloatText
    {
        public double Wx;
        public double Wy;
        public double Wz;
        public double Size;
        public double Life;
        public double MaxLife;
        public string Text;
        public Color Col;
    }
}
