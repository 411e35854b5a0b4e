/*
 * Converts pixel bytes between linear row-major order and a bit-interleaved (Morton-style) order,
 * in either direction. MaskSet gives each axis a bit mask, SwizzleAxis spreads one coordinate's
 * bits into its mask, and the buffer overload copies each pixel's bytes between the two positions.
 */
namespace Dark
{
    public class Swizzler
    {
        public byte[] Swizzle(byte[] raw, int pixOffset, int width, int height, int depth, int bitCount, bool deswizzle)
        {
            // Converts bits per pixel to bytes per pixel, e.g. 32 becomes 4.
            bitCount /= 8;

            int start = 0, point = 0;
            byte[] rawNew = new byte[raw.Length];
            MaskSet mask = new MaskSet(width, height, depth);

            pixOffset = 0;

            for (int i = 0; i < height; i++)
            {
                for (int j = 0; j < width; j++)
                {
                    if (deswizzle)
                    {
                        start = (i * width + j) * bitCount;
                        // When deswizzling, bytes are read from the interleaved index and written
                        // at the linear index.
                        point = Swizzle(j, i, -1, mask) * bitCount;
                    }
                    else
                    {
                        point = (i * width + j) * bitCount;
                        start = Swizzle(j, i, -1, mask) * bitCount;

                    }

                    for (int k = pixOffset; k < bitCount + pixOffset; k++)
                        rawNew[start + k] = raw[point + k];
                }
            }

            return rawNew;
        }

        public byte[] Swizzle(byte[] raw, int width, int height, int depth, int bitCount, bool deswizzle)
        {
            return Swizzle(raw, 0, width, height, depth, bitCount, deswizzle);
        }

        int Swizzle(int x, int y, int z, MaskSet masks)
        {
            return SwizzleAxis(x, masks.x) |
                SwizzleAxis(y, masks.y) |
                (z == -1 ? 0 : SwizzleAxis(z, masks.z));
        }

        int SwizzleAxis(int val, int mask)
        {
            int shift = 1, num = 0;
            // Bits outside the mask shift val left so its next bit lines up with the next owned
            // position; with mask 0b0101 and val 3, num becomes 0b0101.
            for (; shift <= mask; shift <<= 1)
            {
                int anded = mask & shift;
                if (anded != 0)
                    num |= val & shift;
                else
                    val <<= 1;
            }
            return num;
        }

        class MaskSet
        {
            public int x, y, z;
            public MaskSet(int w, int h, int d)
            {
                int i = 1, j = 1;
                // Each round hands the next free bit to every axis still wider than i, so 4x4
                // gives x=0b0101 and y=0b1010.
                for (; i < w || i < h || i < d; i <<= 1)
                {
                    if (i < w)
                    {
                        x |= j;
                        j <<= 1;
                    }
                    if (i < h)
                    {
                        y |= j;
                        j <<= 1;
                    }
                    if (i < d)
                    {
                        z |= j;
                        j <<= 1;
                    }
                }
            }
        }
    }
}
