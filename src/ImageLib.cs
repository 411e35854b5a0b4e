/*
 * Converts 16-bit 565 colours to 8-bit channels and mixes palette colours for the DXT decoder.
 */
using System;

namespace Dark
{
    public class ImageLib
    {
        public struct RGBA_ByteColor
        {
            public byte r, g, b, a;
        }
        public struct RGBA_IntColor
        {
            public int r, g, b, a;
        }
        /// <summary>
        /// Scales each field to 0-255: 0xF800 gives red 31*255/31 = 255, with green and blue 0.
        /// Convert.ToUInt16 throws for values outside 0-65535.
        /// </summary>
        public RGBA_IntColor short_to_rgba(int color)
        {
            color = Convert.ToUInt16(color);
            RGBA_IntColor rcs;
            rcs.r = (((color >> 11) & 0x1F) * 255) / 31;
            rcs.g = (((color >> 5) & 0x3F) * 255) / 63;
            rcs.b = ((color & 0x1F) * 255) / 31;
            rcs.a = 0xFF;
            return rcs;
        }
        public int rgba_to_int(RGBA_IntColor rcs)
        {
            return ((int)((uint)(rcs.a << 24) + (uint)(rcs.r << 16) + (uint)(rcs.g << 8) + (uint)rcs.b));
        }
        /// <summary>
        /// Two thirds of Col1 plus one third of Col2: red 255 and 0 give 170.
        /// </summary>
        public RGBA_IntColor GradientColors(RGBA_IntColor Col1, RGBA_IntColor Col2)
        {
            RGBA_IntColor rcs;
            rcs.r = (Col1.r * 2 + Col2.r) / 3;
            rcs.g = (Col1.g * 2 + Col2.g) / 3;
            rcs.b = (Col1.b * 2 + Col2.b) / 3;
            rcs.a = 255;
            return rcs;
        }
        /// <summary>
        /// Halves each channel before adding, so 255 and 255 give 254.
        /// </summary>
        public RGBA_IntColor GradientColorsHalf(RGBA_IntColor Col1, RGBA_IntColor Col2)
        {
            RGBA_IntColor rcs;
            rcs.r = (Col1.r / 2) + (Col2.r / 2);
            rcs.g = (Col1.g / 2) + (Col2.g / 2);
            rcs.b = (Col1.b / 2) + (Col2.b / 2);
            rcs.a = 255;
            return rcs;
        }
    }
}
