/*
 * Plain record of a banner: text, subtext and lifetime.
 */
namespace BengYiBeng
{
    internal sealed class Banner
    {
        public string Text;
        public string Sub;
        public double Life;
        public double MaxLife;
    }
}
