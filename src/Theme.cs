/*
 * One scene's name, background colours, glow, block hues, saturation and lightness.
 */
using System.Drawing;

namespace BengYiBeng
{
    internal sealed class Theme
    {
        public string Name;
        public Color[] Bg;
        public Color Glow;
        public int[] Hues;
        public double Sat;
        public double Light;
    }
}
