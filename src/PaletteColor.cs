/*
 * Holds one colour's alpha, red, green and blue parts as ints.
 */
namespace Dark
{
    public struct PaletteColor
    {
        public int a;
        public int r;
        public int g;
        public int b;
    }
}
