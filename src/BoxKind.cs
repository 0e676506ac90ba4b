/*
 * Per-kind block colour, score bonus, label text and decoration name.
 */
namespace BengYiBeng
{
    internal sealed class BoxKind
    {
        public double Hue;
        public double Sat;
        public double Light;
        public int Bonus;
        public string Label;
        public string Deco;
    }
}
