/*
 * Expands DXT1, DXT2/3 and DXT4/5 block-compressed data into a flat buffer of width × height
 * pixels, four bytes each in blue, green, red, alpha order. Each method walks the source one 4×4
 * block at a time. It builds a four-entry colour palette through ImageLib's 565 expansion and
 * gradient helpers, then writes the block's sixteen pixels into their place in the row-major
 * output. Blocks are taken in row order, with width/4 blocks per row.
 */
using System;

namespace Dark
{
    /// <summary>
    /// Used by BitmapSpecific to decode DXT-compressed bitmaps.
    /// </summary>
    public class DecodeDXT
    {
        /// <summary>
        /// Shared helper for 565 conversion and palette mixing; ImageLib has no fields, so one
        /// instance serves every call.
        /// </summary>
        private ImageLib il=new ImageLib();

        /// <summary>
        /// SourceData holds 8 bytes per block: two little-endian 565 endpoint colours, then 32 bits
        /// of 2-bit palette indices. py counts output pixels, 16 per block, while count tracks the
        /// source byte offset separately because a block is only 8 bytes here.
        /// </summary>
        public byte[] DecodeDXT1(int height, int width, byte[] SourceData)
        {
            ImageLib.RGBA_IntColor[] ColourPalette = new ImageLib.RGBA_IntColor[5];
            ImageLib.RGBA_IntColor colour;

            int count = 0;

            byte[] bDecompBuffer = new byte[width * height * 4];
            // Number of blocks across one row of the image; images narrower than 4 pixels still
            // count as one block per row, so the modulo and division below never divide by zero.
            int iColsPerGroup = width / 4;
            if (iColsPerGroup == 0)
            {
                iColsPerGroup = 1;
            }
            for (int py = 0; py < width * height; py += 16)
            {
                int iColor0 = SourceData[count + 1] << 8 | SourceData[count];
                int iColor1 = SourceData[count + 3] << 8 | SourceData[count + 2];

                // When color0 is not greater than color1, the block uses three colors plus a
                // fourth entry of transparent black.
                bool threeColours = iColor0 <= iColor1;

                ColourPalette[0] = il.short_to_rgba(iColor0);
                ColourPalette[1] = il.short_to_rgba(iColor1);
                if (!threeColours)
                {
                    ColourPalette[2] = il.GradientColors(ColourPalette[0], ColourPalette[1]);
                    ColourPalette[3] = il.GradientColors(ColourPalette[1], ColourPalette[0]);
                }
                else
                {
                    ColourPalette[2] = il.GradientColorsHalf(ColourPalette[0], ColourPalette[1]);
                    ColourPalette[3] = new ImageLib.RGBA_IntColor();
                }

                // The pixel indices are read little-endian, so the lowest two bits belong to the
                // block's top-left pixel.
                int iCode = SourceData[count + 4] | SourceData[count + 5] << 8 | SourceData[count + 6] << 16 | SourceData[count + 7] << 24;
                
                // pixnum is the block number, and widthIdx and heightIdx are its column and row
                // counted in blocks. With width 8 (two blocks per row), block 3 is column 1, row
                // 1, so its pixels start at image row 4, column 4.
                int pixnum = py / 16;
                long widthIdx = pixnum % iColsPerGroup;
                long heightIdx = (pixnum - widthIdx) / iColsPerGroup;

                // x is the row inside the block and y the column, so the indices are consumed row
                // by row; both loops stop at the image size when it is under 4.
                for (int x = 0; x < (height < 4 ? height : 4); x++)
                {
                    for (int y = 0; y < (width < 4 ? width : 4); y++)
                    {
                        colour = ColourPalette[iCode & 3];
                        iCode >>= 2;

                        // Byte offset of the pixel: for width 8, block row 1, column 1 and
                        // in-block pixel (0,0), ((4 * 8) + 4) * 4 = 144.
                        long index = ((heightIdx * 4 + x) * width + widthIdx * 4 + y) * 4;
                        bDecompBuffer[index] = Convert.ToByte(colour.b);       //blue
                        bDecompBuffer[index + 1] = Convert.ToByte(colour.g); //green
                        bDecompBuffer[index + 2] = Convert.ToByte(colour.r); //red
                        bDecompBuffer[index + 3] = Convert.ToByte(colour.a); //alpha
                    }
                }
                // Moves on to the next 8-byte source block.
                count += 8;
            }
            
            return bDecompBuffer;
        }
        /// <summary>
        /// Blocks here are 16 bytes: eight bytes of explicit alpha followed by the same colour
        /// layout as DXT1, so py serves as both the pixel counter and the source byte offset. The
        /// colour part always uses the four-colour palette, with no transparent-black mode.
        /// </summary>
        public byte[] DecodeDXT23(int height, int width, byte[] SourceData)
        {
            ImageLib.RGBA_IntColor[] ColourPalette = new ImageLib.RGBA_IntColor[5];
            ImageLib.RGBA_IntColor colour;
            ImageLib.RGBA_IntColor color1, color2, colorH1, colorH2;

            int code;

            byte[] bDecompBuffer = new byte[width * height * 4];
            int iColsPerGroup = width / 4;
            if (iColsPerGroup == 0)
            {
                iColsPerGroup = 1;
            }

            // Loop over tiles
            for (int py = 0; py < width * height; py += 16)
            {
                color1 = il.short_to_rgba(SourceData[py + 8] | SourceData[py + 9] << 8);
                color2 = il.short_to_rgba(SourceData[py + 10] | SourceData[py + 11] << 8);
                // The two interpolated colours sit one third and two thirds of the way between the
                // endpoints.
                colorH1 = il.GradientColors(color1, color2);
                colorH2 = il.GradientColors(color2, color1);

                ColourPalette[0] = color1;
                ColourPalette[1] = color2;
                ColourPalette[2] = colorH1;
                ColourPalette[3] = colorH2;

                // Load whole code in
                code = SourceData[py + 12] | SourceData[py + 13] << 8 | SourceData[py + 14] << 16 | SourceData[py + 15] << 24;

                int pixnum = py / 16;
                long widthIdx = pixnum % iColsPerGroup;
                long heightIdx = (pixnum - widthIdx) / iColsPerGroup;

                for (int j = 0; j < (height < 4 ? height : 4); j++)
                {
                    // Row j's alpha comes from bytes 2j and 2j+1 of the block as a 16-bit value,
                    // with four bits per pixel and the leftmost pixel in the lowest nibble. For
                    // 0x00F3 the first pixel gets 3 * 17 = 51 and the second 255.
                    int iAlpha = SourceData[py+2 * j] | SourceData[py+2 * j + 1] << 8;

                    for (int i = 0; i < (width < 4 ? width : 4); i++)
                    {
                        // Read current color
                        colour = ColourPalette[code & 3];
                        code >>= 2;
                        // Plug in alpha info: 4 bits scaled to 0-255, so 15 is opaque.
                        colour.a = (iAlpha & 0xf) * 17;
                        iAlpha >>= 4;

                        // Set pixel data
                        long index = ((heightIdx * 4 + j) * width + widthIdx * 4 + i) * 4;
                        bDecompBuffer[index] = (byte)colour.b;     //blue
                        bDecompBuffer[index + 1] = (byte)colour.g; //green
                        bDecompBuffer[index + 2] = (byte)colour.r; //red
                        bDecompBuffer[index + 3] = (byte)colour.a; //alpha
                    }
                }
            }
            

            return bDecompBuffer;
        }
        /// <summary>
        /// Blocks are 16 bytes: two alpha endpoints, 48 bits of 3-bit alpha indices, then the
        /// DXT1-style colour part, which again always uses the four-colour palette. As in
        /// DecodeDXT23, py is both the pixel counter and the source byte offset.
        /// </summary>
        public byte[] DecodeDXT45(int height, int width, byte[] SourceData)
        {
            ImageLib.RGBA_IntColor[] ColourPalette = new ImageLib.RGBA_IntColor[4];
            ImageLib.RGBA_IntColor colour;

            // Allocare destination data
            byte[] bDecompBuffer = new byte[width * height * 4];
            int iColsPerGroup = width / 4;
            if (iColsPerGroup == 0)
            {
                iColsPerGroup = 1;
            }


            // Loop over tiles
            for (int py = 0; py < width * height; py += 16)
            {
                ColourPalette[0] = il.short_to_rgba((SourceData[py + 8] | SourceData[py + 9] << 8));
                ColourPalette[1] = il.short_to_rgba((SourceData[py + 10] | SourceData[py + 11] << 8));
                ColourPalette[2] = il.GradientColors(ColourPalette[0], ColourPalette[1]);
                ColourPalette[3] = il.GradientColors(ColourPalette[1], ColourPalette[0]);

                int iCode = SourceData[py + 12] | SourceData[py + 13] << 8 | SourceData[py + 14] << 16 | SourceData[py + 15] << 24;

                #region Alpha Block Decoding
                byte[] iAlpha = new byte[8];
                
                iAlpha[0] = SourceData[py + 0];
                iAlpha[1] = SourceData[py + 1];

                // When the first endpoint is larger, six values are interpolated in sevenths with
                // +3 rounding; endpoints 255 and 0 give iAlpha[2] = (1530 + 3) / 7 = 219.
                if (iAlpha[0] > iAlpha[1])
                {
                    iAlpha[2] = (byte)((6 * iAlpha[0] + iAlpha[1] + 3) / 7);
                    iAlpha[3] = (byte)((5 * iAlpha[0] + 2 * iAlpha[1] + 3) / 7);
                    iAlpha[4] = (byte)((4 * iAlpha[0] + 3 * iAlpha[1] + 3) / 7);
                    iAlpha[5] = (byte)((3 * iAlpha[0] + 4 * iAlpha[1] + 3) / 7);
                    iAlpha[6] = (byte)((2 * iAlpha[0] + 5 * iAlpha[1] + 3) / 7);
                    iAlpha[7] = (byte)((1 * iAlpha[0] + 6 * iAlpha[1] + 3) / 7);
                }
                else
                {
                    // Otherwise four values are interpolated in fifths with +2 rounding, and
                    // indices 6 and 7 map to fully transparent and fully opaque; endpoints 0 and
                    // 255 give iAlpha[2] = 257 / 5 = 51.
                    iAlpha[2] = (byte)((4 * iAlpha[0] + iAlpha[1] + 2) / 5);
                    iAlpha[3] = (byte)((3 * iAlpha[0] + 2 * iAlpha[1] + 2) / 5);
                    iAlpha[4] = (byte)((2 * iAlpha[0] + 3 * iAlpha[1] + 2) / 5);
                    iAlpha[5] = (byte)((1 * iAlpha[0] + 4 * iAlpha[1] + 2) / 5);
                    iAlpha[6] = 0;
                    iAlpha[7] = 255;
                }
                
                int iAlphaL = (SourceData[py+2]) | (SourceData[py+3] << 8);
                // A long is used because 48 bits of index need more than an int. The lower 16 bits
                // come from bytes 2-3 and the upper 32 bits from bytes 4-7.
                // The byte at py+7 shifted by 24 is an int expression, so a high bit there
                // sign-extends before the widening to long.
                long iAlphaH = (SourceData[py + 4]) | (SourceData[py + 5] << 8) | (SourceData[py + 6] << 16) | (SourceData[py + 7] << 24);
                // Moves bytes 4-7 above the 16 bits taken from bytes 2-3, so the pixel indices
                // read as one 48-bit little-endian number.
                iAlphaH <<= 16;
                long iAlphaCode = iAlphaL | iAlphaH;
                #endregion

                int pixnum = py / 16;
                long widthIdx = pixnum % iColsPerGroup;
                long heightIdx = (pixnum - widthIdx) / iColsPerGroup;

                for (int y = 0; y < (height < 4 ? height : 4); y++)
                {
                    for (int x = 0; x < (width < 4 ? width : 4); x++)
                    {
                        // Read current color
                        colour = ColourPalette[iCode & 3];
                        iCode >>= 2;
                        // Plug in alpha info
                        colour.a = iAlpha[iAlphaCode & 7];
                        // Three bits per pixel; the 16 pixels of a block use up all 48 bits.
                        iAlphaCode >>= 3;

                        // Set pixel data
                        long index = ((heightIdx * 4 + y) * width + widthIdx * 4 + x) * 4;
                        bDecompBuffer[index] = (byte)colour.b;       //blue
                        bDecompBuffer[index + 1] = (byte)colour.g; //green
                        bDecompBuffer[index + 2] = (byte)colour.r; //red
                        bDecompBuffer[index + 3] = (byte)colour.a; //alpha
                    }
                }
            }

            return bDecompBuffer;
        }
    }
    
}
