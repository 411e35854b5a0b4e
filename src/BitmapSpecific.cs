/*
 * Reads the bitmap records of a tag from a map file, turns each raw pixel chunk into a viewable
 * Bitmap or a byte array, and converts edited pixels back into the stored layout. LoadBitmap must
 * run first: it fills BitmapInfoList, which ReturnBitmap indexes by chunk number before handing
 * the bytes to the decoder. Decoding unswizzles where the flags say so. Some formats are widened
 * to four bytes per pixel, and indexed pixels are looked up in a palette that is read from disk on
 * first use. InternalizeSelectedBitmap rewrites the map so that every raw chunk sits before the
 * index, then shifts every offset that depends on that position. BitmapInfo parses and writes back
 * one bitmap record.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using static Dark.ImageLib;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Dark
{
    /// <summary>
    /// Holds the map it works on, the decoders it delegates to, the parsed bitmap records and the
    /// palette. These are kept as shared state across calls, not per call.
    /// </summary>
    public class BitmapSpecific
    {
        /// <summary>
        /// Supplies the file path, tag list, index magic values and raw-chunk table used by the
        /// load and internalize steps.
        /// </summary>
        public Map map;
        public DecodeDXT decodeDXT = new DecodeDXT();
        public DDS dds;
        public Swizzler swizzler = new Swizzler();
        /// <summary>
        /// File offset of the first bitmap record, set by LoadBitmap.
        /// </summary>
        public int headerSize;

        /// <summary>
        /// One entry per bitmap record, in file order. ReturnBitmap picks the entry by chunk
        /// number, so it stays empty until LoadBitmap has run.
        /// </summary>
        public BitmapInfo[] BitmapInfoList;

        /// <summary>
        /// Position in the raw-chunk list of the last chunk ReturnBitmap matched. It is unchanged
        /// when no chunk matches.
        /// </summary>
        public int selectedChunkIndex;

        /// <summary>
        /// Copies Count bytes from a managed array to an unmanaged address. It is used to fill the
        /// buffer that backs the decoded Bitmap.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
        static extern void RtlMoveMemory(IntPtr Pointer, byte[] ByteArray, int Count);

        /// <summary>
        /// 256 entries, each read as r, g, b, a bytes. It is indexed directly by a P8 pixel byte,
        /// so any byte value 0–255 is a valid index.
        /// </summary>
        public RGBA_ByteColor[] H2Palette;
        /// <summary>
        /// Set only after all 256 entries are read, so a failed read leaves it false and the next
        /// P8 decode or encode tries again.
        /// </summary>
        public bool H2PaletteLoaded;

        public BitmapSpecific(Map map)
        {
            this.map = map;
            dds = new DDS(map);
        }

        /// <summary>
        /// Loads the Halo 2's Color Palette for indexed images. (Primaraly used for cubemaps)
        /// </summary>
        public void LoadHalo2Palette()
        {
            // Reads H2Palette.pal from the application's startup folder. The file needs at least
            // 1024 bytes (256 × 4); a shorter file makes ReadByte throw before the loaded flag is
            // set.
            BinaryReader br = new BinaryReader(new FileStream(Application.StartupPath + "\\H2Palette.pal", FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            H2Palette = new RGBA_ByteColor[256];
            for (int i = 0; i < 256; i++)
            {
                H2Palette[i].r = br.ReadByte();
                H2Palette[i].g = br.ReadByte();
                H2Palette[i].b = br.ReadByte();
                H2Palette[i].a = br.ReadByte();
            }
            br.Close();
            H2PaletteLoaded = true;
        }

        /// <summary>
        /// Loads all bitmap data from the map and into a struct.
        /// </summary>
        /// <param name="TagIndx">Specifies the bitmap tag index.</param>
        public void LoadBitmap(int TagIndx)
        {
            // The file is opened read/write with shared access, though this method only reads.
            BinaryReader br = new BinaryReader(new FileStream(map.path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite));

            // The bitmap block's count and pointer sit 68 bytes into the tag's meta.
            br.BaseStream.Position = map.tags.tagsList[TagIndx].MetaOffset + 68;
            int bitmCount = br.ReadInt32();
            // The stored value is a pointer, so secondaryMagic is subtracted to get a file offset.
            // For example, pointer 0x5000 with magic 0x3000 gives file offset 0x2000.
            int bitmOffset = br.ReadInt32() - map.index.secondaryMagic;
            headerSize = bitmOffset;
            BitmapInfoList = new BitmapInfo[bitmCount];
            br.BaseStream.Position = bitmOffset;
            for (int i = 0; i < bitmCount; i++)
            {
                BitmapInfoList[i] = new BitmapInfo(br);
                // Records are 0x74 bytes apart, but the BitmapInfo constructor consumes only 24,
                // so the reader is moved to the next record explicitly. Record 2, for instance,
                // starts at bitmOffset + 0xE8.
                br.BaseStream.Position = bitmOffset + (i + 1) * 0x74;
            }
            br.Close();
        }

        /// <summary>
        /// Returns a formatted and viewable bitmap.
        /// </summary>
        /// <param name="chunkNum">Select the Bitmap Chunk Number.</param>
        /// <param name="innerChunkNum">Select the Bitmap InnerChunk Number.</param>
        /// <returns>A viewable bitmap.</returns>
        public Bitmap ReturnBitmap(int chunkNum, int innerChunkNum, int visualchunkindex, int bspnumber, List<RawDataChunk> rawChunks)
        {
            // Linear search over the supplied chunks; every element is cast to BitmapRawDataChunk,
            // so any other element type throws.
            for (int i = 0; i < rawChunks.Count; i++)
            {
                BitmapRawDataChunk myChunk = (BitmapRawDataChunk)rawChunks[i];
                if (myChunk.chunkNum == chunkNum && myChunk.innerChunkNum == innerChunkNum)
                {
                    selectedChunkIndex = i;
                    // The chunk number doubles as the index into BitmapInfoList, so the header
                    // list must already be loaded for the same tag.
                    return DecodeByteArrayAndReturnBitmap(myChunk.MS.ToArray(), BitmapInfoList[chunkNum], visualchunkindex, bspnumber);
                }
            }
            // No chunk with that chunk/inner-chunk pair exists.
            return null;
        }

        /// <summary>
        /// Format, Filter, and Return a decoded bitmap with the supplied parameters
        /// </summary>
        public Bitmap DecodeByteArrayAndReturnBitmap(byte[] byteArray, BitmapInfo bitmapInfo, int visChunkIndx, int ID)
        {
            IntPtr unmanagedPointer = new IntPtr();
            // Starts as the pixel width and is multiplied per format into the row stride in bytes,
            // e.g. 64 pixels at 4 bytes gives 256. BitmapInfo pads the width to a multiple of 8,
            // so every stride here is a multiple of 4, as the scan0 Bitmap constructor requires.
            int width = bitmapInfo.Width;
            PixelFormat pixelFormat = PixelFormat.Undefined;

            int imgLength;
            byte[] newBMFormatted;
            switch (bitmapInfo.bitmFormat)
            {
                /////////////////////////////
                ////////    D X T    ////////
                /////////////////////////////
                case BitmapFormat.DXT1:
                    // The DXT decoders' output is treated as four bytes per pixel, hence the ×4
                    // stride and the 32-bit ARGB format.
                    byteArray = decodeDXT.DecodeDXT1(bitmapInfo.Height, bitmapInfo.Width, byteArray);
                    width *= 4;
                    pixelFormat = PixelFormat.Format32bppArgb;
                    break;

                case BitmapFormat.DXT2_3:
                    byteArray = decodeDXT.DecodeDXT23(bitmapInfo.Height, bitmapInfo.Width, byteArray);
                    width *= 4;
                    pixelFormat = PixelFormat.Format32bppArgb;
                    break;

                case BitmapFormat.DXT4_5:
                    byteArray = decodeDXT.DecodeDXT45(bitmapInfo.Height, bitmapInfo.Width, byteArray);
                    width *= 4;
                    pixelFormat = PixelFormat.Format32bppArgb;
                    break;

                ///////////////////////////////
                ////////    R A W    ////////
                ///////////////////////////////
                case BitmapFormat.A8R8G8B8:
                    if (bitmapInfo.Swizzled)
                    {
                        // The 32-bit formats use the Swizzle overload without PixelOffset. The
                        // final true here pairs with false in EncodeByteArray for the same format.
                        byteArray = swizzler.Swizzle(byteArray, bitmapInfo.Width, bitmapInfo.Height, bitmapInfo.Depth, 32, true);
                    }
                    width *= 4;
                    pixelFormat = PixelFormat.Format32bppArgb;
                    break;

                case BitmapFormat.X8R8G8B8:
                    if (bitmapInfo.Swizzled)
                    {
                        byteArray = swizzler.Swizzle(byteArray, bitmapInfo.Width, bitmapInfo.Height, -1, 32, true);
                    }
                    width *= 4;
                    pixelFormat = PixelFormat.Format32bppArgb;
                    break;

                case BitmapFormat.A4R4G4B4:
                    if (bitmapInfo.Swizzled)
                    {
                        // 16-bit pixels keep their size, so the stride is the width × 2.
                        byteArray = swizzler.Swizzle(byteArray, bitmapInfo.PixelOffset, bitmapInfo.Width, bitmapInfo.Height, -1, 16, true);
                    }
                    width *= 2;
                    pixelFormat = PixelFormat.Format16bppRgb565;
                    break;

                case BitmapFormat.Unknown:
                    //in A4R4G4B4 format
                    if (bitmapInfo.Swizzled)
                    {
                        byteArray = swizzler.Swizzle(byteArray, 0, bitmapInfo.Width, bitmapInfo.Height, -1, 16, true);
                    }
                    width *= 4;
                    pixelFormat = PixelFormat.Format32bppArgb;
                    // Each 2-byte pixel becomes 4 bytes, and an odd trailing byte is dropped by
                    // the integer division.
                    imgLength = (byteArray.Length / 2);
                    newBMFormatted = new byte[imgLength * 4];
                    for (int i = 0; i < imgLength; i++)
                    {
                        // ii is the input offset (i × 2), and ii × 2 is the output offset (i × 4).
                        // Input bytes [0x40, 0x90] become [0x90, 0x90, 0x90, 0x40]. In 32bpp ARGB
                        // memory order (B, G, R, A), byte 1 is the gray level and byte 0 the
                        // alpha.
                        int ii = (i * 2);
                        newBMFormatted[ii * 2] = byteArray[ii + 1];
                        newBMFormatted[ii * 2 + 1] = byteArray[ii + 1];
                        newBMFormatted[ii * 2 + 2] = byteArray[ii + 1];
                        newBMFormatted[ii * 2 + 3] = byteArray[ii];
                    }
                    byteArray = newBMFormatted;
                    break;

                case BitmapFormat.A1R5G5B5:
                    if (bitmapInfo.Swizzled)
                    {
                        byteArray = swizzler.Swizzle(byteArray, bitmapInfo.PixelOffset, bitmapInfo.Width, bitmapInfo.Height, -1, 16, true);
                    }
                    width *= 2;
                    pixelFormat = PixelFormat.Format16bppRgb555;
                    break;

                case BitmapFormat.R5G6B5:
                    if (bitmapInfo.Swizzled)
                    {
                        byteArray = swizzler.Swizzle(byteArray, bitmapInfo.PixelOffset, bitmapInfo.Width, bitmapInfo.Height, -1, 16, true);
                    }
                    width *= 2;
                    pixelFormat = PixelFormat.Format16bppRgb565;
                    break;

                case BitmapFormat.A8Y8:
                    if (bitmapInfo.Swizzled)
                    {
                        byteArray = swizzler.Swizzle(byteArray, bitmapInfo.PixelOffset, bitmapInfo.Width, bitmapInfo.Height, bitmapInfo.Depth, 16, true);
                    }
                    width *= 4;
                    pixelFormat = PixelFormat.Format32bppArgb;
                    // Same widening as the Unknown case: byte 1 fills the three color bytes and
                    // byte 0 becomes the fourth.
                    imgLength = (byteArray.Length / 2);
                    newBMFormatted = new byte[imgLength * 4];
                    for (int i = 0; i < imgLength; i++)
                    {
                        int ii = (i * 2);
                        newBMFormatted[ii * 2] = byteArray[ii + 1];
                        newBMFormatted[ii * 2 + 1] = byteArray[ii + 1];
                        newBMFormatted[ii * 2 + 2] = byteArray[ii + 1];
                        newBMFormatted[ii * 2 + 3] = byteArray[ii];
                    }
                    byteArray = newBMFormatted;
                    break;

                case BitmapFormat.P8:
                    if (bitmapInfo.Swizzled)
                    {
                        byteArray = swizzler.Swizzle(byteArray, bitmapInfo.PixelOffset, bitmapInfo.Width, bitmapInfo.Height, bitmapInfo.Depth, 8, true);
                    }
                    width *= 4;
                    pixelFormat = PixelFormat.Format32bppArgb;
                    // The palette is loaded lazily, once, on the first P8 image.
                    if (!H2PaletteLoaded)
                    {
                        LoadHalo2Palette();
                    }
                    newBMFormatted = new byte[byteArray.Length * 4];
                    for (int i = 0; i < byteArray.Length; i++)
                    {
                        int ii = (i * 4);
                        // Each index byte becomes four bytes copied from the palette entry, in the
                        // entry's r, g, b, a order.
                        newBMFormatted[ii] = H2Palette[byteArray[i]].r;
                        newBMFormatted[ii + 1] = H2Palette[byteArray[i]].g;
                        newBMFormatted[ii + 2] = H2Palette[byteArray[i]].b;
                        newBMFormatted[ii + 3] = H2Palette[byteArray[i]].a;
                    }
                    byteArray = newBMFormatted;
                    break;

                case BitmapFormat.Y8:
                    if (bitmapInfo.Swizzled)
                    {
                        byteArray = swizzler.Swizzle(byteArray, bitmapInfo.PixelOffset, bitmapInfo.Width, bitmapInfo.Height, bitmapInfo.Depth, 8, true);
                    }
                    width *= 4;
                    pixelFormat = PixelFormat.Format32bppArgb;
                    newBMFormatted = new byte[byteArray.Length * 4];
                    for (int i = 0; i < byteArray.Length; i++)
                    {
                        int ii = (i * 4);
                        // The gray byte is copied into the three color bytes, and the fourth is
                        // forced to 255, so 0x7F becomes [0x7F, 0x7F, 0x7F, 0xFF].
                        newBMFormatted[ii] = byteArray[i];
                        newBMFormatted[ii + 1] = byteArray[i];
                        newBMFormatted[ii + 2] = byteArray[i];
                        newBMFormatted[ii + 3] = 255;
                    }
                    byteArray = newBMFormatted;
                    break;

                default:
                    // Unlisted formats return before any unmanaged memory is allocated.
                    return null;
            }

            // Computed in long so that stride × height cannot wrap. For instance, a 4096-pixel
            // width at 4 bytes and 4096 rows gives 67,108,864, well under int.MaxValue.
            long requiredLength = (long)width * bitmapInfo.Height;
            if (requiredLength > int.MaxValue)
            {
                return null;
            }
            // A short buffer is zero-padded so the Bitmap never reads past the copied data. A
            // longer one is copied whole, and the extra bytes are simply not addressed.
            if (byteArray.Length < requiredLength)
            {
                Array.Resize(ref byteArray, (int)requiredLength);
            }

            // unmanagedPointer is still zero at this point, and FreeHGlobal does nothing for a
            // zero pointer.
            Marshal.FreeHGlobal(unmanagedPointer);
            // The Bitmap below wraps this block directly through scan0, so the pixels must sit in
            // memory that the garbage collector cannot move.
            unmanagedPointer = Marshal.AllocHGlobal(byteArray.Length);
            RtlMoveMemory(unmanagedPointer, byteArray, byteArray.Length);
            // The image is copied out of the unmanaged buffer, so the buffer can be freed.
            Bitmap bitmap = new Bitmap(bitmapInfo.Width, bitmapInfo.Height, width, pixelFormat, unmanagedPointer);
            Bitmap copy = bitmap.Clone(new Rectangle(0, 0, bitmap.Width, bitmap.Height), pixelFormat);
            bitmap.Dispose();
            // The block is released only after the wrapping bitmap is disposed, because that
            // bitmap reads straight from it.
            Marshal.FreeHGlobal(unmanagedPointer);
            return copy;
        }

        /// <summary>
        /// Format, Filter, and Return a byte array based on the BitmapInfo
        /// </summary>
        public byte[] DecodeByteArray(byte[] byteArray, BitmapInfo bitmapInfo, int visChunkIndx, int ID)
        {
            // Applies the same per-format unswizzling and widening as
            // DecodeByteArrayAndReturnBitmap but returns the bytes as they are, with no stride,
            // Bitmap or length padding. The 32-bit and 16-bit raw formats keep their size.
            // Unknown, A8Y8, P8 and Y8 come back at four bytes per pixel, and the DXT formats and
            // any other value fall through unchanged.
            int imgLength;
            byte[] newBMFormatted;
            switch (bitmapInfo.bitmFormat)
            {
                ///////////////////////////////
                ////////    R A W    ////////
                ///////////////////////////////
                case BitmapFormat.A8R8G8B8:
                    if (bitmapInfo.Swizzled)
                    {
                        byteArray = swizzler.Swizzle(byteArray, bitmapInfo.Width, bitmapInfo.Height, bitmapInfo.Depth, 32, true);
                    }
                    break;

                case BitmapFormat.X8R8G8B8:
                    if (bitmapInfo.Swizzled)
                    {
                        // This decode path passes the record's Depth for X8R8G8B8, the same as for
                        // A8R8G8B8.
                        byteArray = swizzler.Swizzle(byteArray, bitmapInfo.Width, bitmapInfo.Height, bitmapInfo.Depth, 32, true);
                    }
                    break;

                case BitmapFormat.A4R4G4B4:
                    if (bitmapInfo.Swizzled)
                    {
                        byteArray = swizzler.Swizzle(byteArray, bitmapInfo.PixelOffset, bitmapInfo.Width, bitmapInfo.Height, -1, 16, true);
                    }
                    break;

                case BitmapFormat.Unknown:
                    //in A4R4G4B4 format
                    if (bitmapInfo.Swizzled)
                    {
                        byteArray = swizzler.Swizzle(byteArray, 0, bitmapInfo.Width, bitmapInfo.Height, -1, 16, true);
                    }
                    // The same 2-to-4 byte widening as the Bitmap path, so [0x40, 0x90] becomes
                    // [0x90, 0x90, 0x90, 0x40].
                    imgLength = (byteArray.Length / 2);
                    newBMFormatted = new byte[imgLength * 4];
                    for (int i = 0; i < imgLength; i++)
                    {
                        int ii = (i * 2);
                        newBMFormatted[ii * 2] = byteArray[ii + 1];
                        newBMFormatted[ii * 2 + 1] = byteArray[ii + 1];
                        newBMFormatted[ii * 2 + 2] = byteArray[ii + 1];
                        newBMFormatted[ii * 2 + 3] = byteArray[ii];
                    }
                    byteArray = newBMFormatted;
                    break;

                case BitmapFormat.A1R5G5B5:
                    if (bitmapInfo.Swizzled)
                    {
                        byteArray = swizzler.Swizzle(byteArray, bitmapInfo.PixelOffset, bitmapInfo.Width, bitmapInfo.Height, -1, 16, true);
                    }
                    break;

                case BitmapFormat.R5G6B5:
                    if (bitmapInfo.Swizzled)
                    {
                        byteArray = swizzler.Swizzle(byteArray, bitmapInfo.PixelOffset, bitmapInfo.Width, bitmapInfo.Height, -1, 16, true);
                    }
                    break;

                case BitmapFormat.A8Y8:
                    if (bitmapInfo.Swizzled)
                    {
                        byteArray = swizzler.Swizzle(byteArray, bitmapInfo.PixelOffset, bitmapInfo.Width, bitmapInfo.Height, bitmapInfo.Depth, 16, true);
                    }
                    imgLength = (byteArray.Length / 2);
                    newBMFormatted = new byte[imgLength * 4];
                    for (int i = 0; i < imgLength; i++)
                    {
                        int ii = (i * 2);
                        newBMFormatted[ii * 2] = byteArray[ii + 1];
                        newBMFormatted[ii * 2 + 1] = byteArray[ii + 1];
                        newBMFormatted[ii * 2 + 2] = byteArray[ii + 1];
                        newBMFormatted[ii * 2 + 3] = byteArray[ii];
                    }
                    byteArray = newBMFormatted;
                    break;

                case BitmapFormat.P8:
                    if (bitmapInfo.Swizzled)
                    {
                        byteArray = swizzler.Swizzle(byteArray, bitmapInfo.PixelOffset, bitmapInfo.Width, bitmapInfo.Height, bitmapInfo.Depth, 8, true);
                    }
                    // The palette is shared with the other paths and loaded only once.
                    if (!H2PaletteLoaded)
                    {
                        LoadHalo2Palette();
                    }
                    newBMFormatted = new byte[byteArray.Length * 4];
                    for (int i = 0; i < byteArray.Length; i++)
                    {
                        int ii = (i * 4);
                        newBMFormatted[ii] = H2Palette[byteArray[i]].r;
                        newBMFormatted[ii + 1] = H2Palette[byteArray[i]].g;
                        newBMFormatted[ii + 2] = H2Palette[byteArray[i]].b;
                        newBMFormatted[ii + 3] = H2Palette[byteArray[i]].a;
                    }
                    byteArray = newBMFormatted;
                    break;

                case BitmapFormat.Y8:
                    if (bitmapInfo.Swizzled)
                    {
                        byteArray = swizzler.Swizzle(byteArray, bitmapInfo.PixelOffset, bitmapInfo.Width, bitmapInfo.Height, bitmapInfo.Depth, 8, true);
                    }
                    newBMFormatted = new byte[byteArray.Length * 4];
                    for (int i = 0; i < byteArray.Length; i++)
                    {
                        int ii = (i * 4);
                        // Each gray byte becomes three copies plus an opaque 255.
                        newBMFormatted[ii] = byteArray[i];
                        newBMFormatted[ii + 1] = byteArray[i];
                        newBMFormatted[ii + 2] = byteArray[i];
                        newBMFormatted[ii + 3] = 255;
                    }
                    byteArray = newBMFormatted;
                    break;
            }
            return byteArray;
        }

        /// <summary>
        /// Format, Filter, and Return a raw array based on the BitmapInfo
        /// </summary>
        public byte[] EncodeByteArray(byte[] byteArray, BitmapInfo bitmapInfo, int visChunkIndx, int ID)
        {
            // Converts four-byte-per-pixel data back to the stored layout. Every Swizzle call here
            // passes false. For the formats that decoding widens, the packing runs first and the
            // swizzle second, the reverse of the decode order.
            int imgLength;
            byte[] newBMFormatted;
            switch (bitmapInfo.bitmFormat)
            {
                ///////////////////////////////
                ////////    R A W    ////////
                ///////////////////////////////
                case BitmapFormat.A8R8G8B8:
                    if (bitmapInfo.Swizzled)
                    {
                        byteArray = swizzler.Swizzle(byteArray, bitmapInfo.Width, bitmapInfo.Height, bitmapInfo.Depth, 32, false);
                    }
                    break;

                case BitmapFormat.X8R8G8B8:
                    if (bitmapInfo.Swizzled)
                    {
                        byteArray = swizzler.Swizzle(byteArray, bitmapInfo.Width, bitmapInfo.Height, bitmapInfo.Depth, 32, false);
                    }
                    break;

                case BitmapFormat.A4R4G4B4:
                    if (bitmapInfo.Swizzled)
                    {
                        byteArray = swizzler.Swizzle(byteArray, bitmapInfo.PixelOffset, bitmapInfo.Width, bitmapInfo.Height, -1, 16, false);
                    }
                    break;

                case BitmapFormat.Unknown:
                    //in A4R4G4B4 format
                    imgLength = (byteArray.Length * 2);
                    newBMFormatted = new byte[(imgLength / 4)];
                    for (int i = 0; i < (byteArray.Length / 4); i++)
                    {
                        // ii is the output offset (i × 2), and ii × 2 is the input offset (i × 4).
                        // Of the writes to ii + 1, the last one, input byte 2, is what remains. So
                        // [0x90, 0x90, 0x90, 0x40] packs back to [0x40, 0x90], matching the decode
                        // order.
                        int ii = (i * 2);
                        newBMFormatted[ii + 1] = byteArray[ii * 2];
                        newBMFormatted[ii + 1] = byteArray[ii * 2 + 1];
                        newBMFormatted[ii + 1] = byteArray[ii * 2 + 2];
                        newBMFormatted[ii] = byteArray[ii * 2 + 3];
                    }
                    byteArray = newBMFormatted;
                    // Swizzling runs after packing, because the swizzler is given 16-bit pixels.
                    if (bitmapInfo.Swizzled)
                    {
                        byteArray = swizzler.Swizzle(byteArray, 0, bitmapInfo.Width, bitmapInfo.Height, -1, 16, false);
                    }
                    break;

                case BitmapFormat.A1R5G5B5:
                    if (bitmapInfo.Swizzled)
                    {
                        byteArray = swizzler.Swizzle(byteArray, bitmapInfo.PixelOffset, bitmapInfo.Width, bitmapInfo.Height, -1, 16, false);
                    }
                    break;

                case BitmapFormat.R5G6B5:
                    if (bitmapInfo.Swizzled)
                    {
                        byteArray = swizzler.Swizzle(byteArray, bitmapInfo.PixelOffset, bitmapInfo.Width, bitmapInfo.Height, -1, 16, false);
                    }
                    break;

                case BitmapFormat.A8Y8:
                    // Same packing as the Unknown case: byte 3 goes first, byte 2 second, and the
                    // result is half the input length.
                    imgLength = (byteArray.Length * 2);
                    newBMFormatted = new byte[(imgLength / 4)];
                    for (int i = 0; i < (byteArray.Length / 4); i++)
                    {
                        int ii = (i * 2);
                        newBMFormatted[ii + 1] = byteArray[ii * 2];
                        newBMFormatted[ii + 1] = byteArray[ii * 2 + 1];
                        newBMFormatted[ii + 1] = byteArray[ii * 2 + 2];
                        newBMFormatted[ii] = byteArray[ii * 2 + 3];
                    }
                    byteArray = newBMFormatted;
                    if (bitmapInfo.Swizzled)
                    {
                        byteArray = swizzler.Swizzle(byteArray, bitmapInfo.PixelOffset, bitmapInfo.Width, bitmapInfo.Height, bitmapInfo.Depth, 16, false);
                    }
                    break;

                case BitmapFormat.P8:
                    if (!H2PaletteLoaded)
                    {
                        LoadHalo2Palette();
                    }
                    // One index byte per four input bytes.
                    newBMFormatted = new byte[byteArray.Length / 4];
                    RGBA_ByteColor oValue = new RGBA_ByteColor();
                    for (int i = 0; i < newBMFormatted.Length; i++)
                    {
                        int ii = i * 4;
                        oValue.r = byteArray[ii];
                        oValue.g = byteArray[ii + 1];
                        oValue.b = byteArray[ii + 2];
                        oValue.a = byteArray[ii + 3];
                        byte nValue = 0;
                        float smallestDistance = float.MaxValue;
                        for (int z = 0; z < 256; z++)
                        {
                            // Squared RGB distance to each palette entry; alpha is not compared.
                            // The largest value, 3 × 255² = 195075, is exact in a float.
                            float d = (((oValue.r - H2Palette[z].r) * (oValue.r - H2Palette[z].r)) +
                                ((oValue.g - H2Palette[z].g) * (oValue.g - H2Palette[z].g)) +
                                ((oValue.b - H2Palette[z].b) * (oValue.b - H2Palette[z].b)));
                            // Because of <=, ties go to the later entry: a color matching entries
                            // 3 and 200 equally is stored as 200. Every pixel costs 256
                            // comparisons.
                            if (d <= smallestDistance)
                            {
                                nValue = (byte)z;
                                smallestDistance = d;
                            }
                        }
                        newBMFormatted[i] = nValue;
                    }
                    byteArray = newBMFormatted;
                    // The indices are swizzled only after every pixel has been mapped.
                    if (bitmapInfo.Swizzled)
                    {
                        byteArray = swizzler.Swizzle(byteArray, bitmapInfo.PixelOffset, bitmapInfo.Width, bitmapInfo.Height, bitmapInfo.Depth, 8, false);
                    }
                    break;

                case BitmapFormat.Y8:
                    newBMFormatted = new byte[byteArray.Length / 4];
                    for (int i = 0; i < newBMFormatted.Length; i++)
                    {
                        int ii = i * 4;
                        // Of the three assignments, the last one, byte 2, is the value kept, so
                        // [0x7F, 0x7F, 0x7F, 0xFF] becomes 0x7F.
                        newBMFormatted[i] = byteArray[ii];
                        newBMFormatted[i] = byteArray[ii + 1];
                        newBMFormatted[i] = byteArray[ii + 2];
                    }
                    byteArray = newBMFormatted;
                    if (bitmapInfo.Swizzled)
                    {
                        byteArray = swizzler.Swizzle(byteArray, bitmapInfo.PixelOffset, bitmapInfo.Width, bitmapInfo.Height, bitmapInfo.Depth, 8, false);
                    }
                    break;
            }
            // DXT formats and any format not listed are returned unchanged.
            return byteArray;
        }

        /// <summary>
        /// Take an external decoded bitmap (from physical backup) and internalize it into the chosen map.
        /// </summary>
        public void InternalizeSelectedBitmap()
        {
            // Every chunk is read from the stream chosen by the selected chunk's location, which
            // is found through map.bitm's selectedChunkIndex.
            BinaryReader rawBr = new BinaryReader(Globals.returnStreamFromType(map.rawData.rdh.rawChunks[map.bitm.selectedChunkIndex].rawLocation));
            FileStream fs = new FileStream(map.path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            BinaryReader br = new BinaryReader(fs);
            BinaryWriter bw = new BinaryWriter(fs);

            br.BaseStream.Position = map.header.indexOffset;
            // Saves everything from the index to the end of the file so it can be written back
            // after the inserted chunks.
            byte[] endOfTheMap = br.ReadBytes((int)(br.BaseStream.Length - br.BaseStream.Position));

            // Every raw chunk of the tag is written once, before the index.
            bw.BaseStream.Position = map.header.indexOffset;
            for (int chnkI = 0; chnkI < map.rawData.rdh.rawChunks.Count; chnkI++)
            {
                // Each chunk is read at its old offset, then its Offset is replaced with its new
                // position in the map file.
                rawBr.BaseStream.Position = map.rawData.rdh.rawChunks[chnkI].Offset;
                map.rawData.rdh.rawChunks[chnkI].Offset = (int)bw.BaseStream.Position;
                bw.Write(rawBr.ReadBytes(map.rawData.rdh.rawChunks[chnkI].Size));
                // Pads each chunk up to a 512-byte multiple. A size of 1000 leaves 1000 % 512 =
                // 488, so 24 bytes are added. A size of 1024 gives a 512-byte array, which is
                // skipped.
                byte[] padding = new byte[(512 - map.rawData.rdh.rawChunks[chnkI].Size % 512)];
                if (padding.Length != 512)
                {
                    bw.Write(padding);
                }
            }
            // Only the selected chunk is marked internal, even though all chunks were copied.
            map.rawData.rdh.rawChunks[map.bitm.selectedChunkIndex].rawLocation = RawLocations.Internal;

            // run is the number of bytes inserted before the old index, and every later offset
            // moves by this amount.
            int run = (int)(bw.BaseStream.Position - map.header.indexOffset);
            map.header.indexOffset = (int)bw.BaseStream.Position;
            bw.Write(endOfTheMap);
            // The header field at 0x10 stores the index offset.
            bw.BaseStream.Position = 0x10;
            bw.Write(map.header.indexOffset);
            map.header.metaStart += run;
            // The magic values fall by run so that pointer − magic lands on the shifted data.
            // Pointer P with magic M used to give P − M; now it gives P − M + run.
            map.index.primaryMagic -= run;
            map.index.offsetOfObjectIndex += run;
            map.index.secondaryMagic -= run;
            for (int chnkI = 0; chnkI < map.rawData.rdh.rawChunks.Count; chnkI++)
            {
                // Each chunk's pointer field is treated as lying in the moved region, so its
                // location is shifted by run before the new offset is written there.
                bw.BaseStream.Position = map.rawData.rdh.rawChunks[chnkI].PointerOffset += run;
                bw.Write(map.rawData.rdh.rawChunks[chnkI].Offset);
            }
            for (int i = 0; i < map.tags.tagsList.Length; i++)
            {
                // sbsp and ltmp tags keep their old meta offsets; every other tag is shifted.
                if (map.tags.tagsList[i].Type != "sbsp" && map.tags.tagsList[i].Type != "ltmp")
                {
                    map.tags.tagsList[i].MetaOffset += run;
                }
            }
            // Padding starts at the end of the last tag's meta.
            bw.BaseStream.Position = map.tags.tagsList[map.tags.tagsList.Length - 1].MetaOffset + map.tags.tagsList[map.tags.tagsList.Length - 1].MetaSize;
            int sectionOffset = (int)(512 - bw.BaseStream.Position % 512);
            // The file size ends up a multiple of 512. An aligned position 512k gets 1024 extra
            // bytes. A position 512k + 100 gets 412 + 1024 = 1436 extra bytes, ending at 512(k +
            // 3).
            sectionOffset += sectionOffset == 512 ? 512 : 1024;
            int file_size = (int)(bw.BaseStream.Position + sectionOffset);
            while (bw.BaseStream.Position < file_size)
                bw.Write((byte)205);
            // Truncates anything beyond the new size, since the file may have been longer before.
            bw.BaseStream.SetLength(file_size);
            bw.BaseStream.Position = 0x08;
            // The header field at 0x08 stores the total file size.
            bw.Write(file_size);

            // br and bw share one FileStream, so closing either releases the map file.
            rawBr.Close();
            br.Close();
            bw.Close();
        }
    }

    /// <summary>
    /// One bitmap record as read from the map: 24 bytes are consumed by the constructor and written
    /// by WriteInfo, both in the same field order.
    /// </summary>
    public struct BitmapInfo
    {
        /// <summary>
        /// The file position where the record starts, captured before any reads.
        /// </summary>
        public long mapOffset;
        public byte[] TagType;
        public ushort Width;
        /// <summary>
        /// The amount added to the stored width to reach a multiple of 8, kept so WriteInfo can
        /// restore the original value.
        /// </summary>
        public ushort WidthRem;
        public ushort Height;
        public ushort Depth;
        public ushort Type;
        public BitmapFormat bitmFormat;
        public bool Swizzled;
        public ushort Flags;
        public ushort RegPointX;
        public ushort RegPointY;
        public ushort MipMapCount;
        public ushort PixelOffset;

        public BitmapInfo(BinaryReader br)
        {
            mapOffset = br.BaseStream.Position;
            TagType = br.ReadBytes(4);
            Width = br.ReadUInt16();
            // The width is padded to a multiple of 8; WidthRem keeps the padding for WriteInfo.
            WidthRem = (ushort)(8 - Width % 8);
            // Width 30 gives 30 % 8 = 6 and WidthRem 2, so the width becomes 32. Width 64 gives
            // WidthRem 8, which is not added, and the following % 8 turns it into 0.
            if (WidthRem != 8)
                Width += WidthRem;
            WidthRem = (ushort)(WidthRem % 8);
            Height = br.ReadUInt16();
            Depth = br.ReadUInt16();
            Type = br.ReadUInt16();
            bitmFormat = (BitmapFormat)br.ReadUInt16();
            Flags = br.ReadUInt16();
            // Bit 0x8 of the flags marks swizzled pixel data, which selects every Swizzle call in
            // the decode and encode paths.
            Swizzled = ((Flags & 0x8) == 0x8);
            RegPointX = br.ReadUInt16();
            RegPointY = br.ReadUInt16();
            MipMapCount = br.ReadUInt16();
            // Passed to the swizzler for the 8- and 16-bit formats.
            PixelOffset = br.ReadUInt16();
        }

        /// <summary>
        /// Writes at the writer's current position, so the caller must place it at the record
        /// first. Subtracting WidthRem restores the stored width, e.g. 32 − 2 = 30.
        /// </summary>
        public void WriteInfo(BinaryWriter bw)
        {
            bw.Write(TagType);
            bw.Write((ushort)(Width - WidthRem));
            bw.Write(Height);
            bw.Write(Depth);
            bw.Write(Type);
            bw.Write((ushort)bitmFormat);
            bw.Write(Flags);
            bw.Write(RegPointX);
            bw.Write(RegPointY);
            bw.Write(MipMapCount);
            bw.Write(PixelOffset);
        }
    }
}
