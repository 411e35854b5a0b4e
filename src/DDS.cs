/*
 * Converts the raw pixel data of the selected bitmap chunk to and from DDS files. ExtractDDS takes
 * the chunk's cached bytes from map.rawData and passes them through map.bitm.DecodeByteArray. It
 * then writes a 128-byte DDS header built from the BitmapInfo, followed by those bytes. InjectDDS
 * does the reverse: it skips a DDS file's 128-byte header, encodes the remaining bytes with
 * map.bitm.EncodeByteArray, writes them over the chunk's slot in the map file, refreshes the
 * cached chunk stream and rewrites the BitmapInfo. Both rely on map.bitm.selectedChunkIndex and
 * map.rawData.rdh being set for the current bitmap first.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Dark
{
    public class DDS
    {
        public Map map;

        public DDS(Map map)
        {
            this.map = map;
        }

        /// <summary>
        /// The output is the header followed by the decoded bytes, so its length is 128 plus the
        /// decoded length. FileMode.Create truncates any existing file at writePath.
        /// </summary>
        public void ExtractDDS(BitmapInfo inf, string writePath)
        {
            BinaryWriter bw = new BinaryWriter(new FileStream(writePath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite));
            DDS_Header ddsH = new DDS_Header();
            byte[] bitmArray = map.rawData.rdh.rawChunks[map.bitm.selectedChunkIndex].MS.ToArray();

            bitmArray = map.bitm.DecodeByteArray(bitmArray, inf, 0, 0);

            // Generate is called once on a fresh header because the surface and caps flags are
            // built by adding bits to zero-initialised fields.
            ddsH.Generate(ref inf);
            ddsH.WriteStruct(ref bw);
            bw.Write(bitmArray);
            bw.Close();
        }

        /// <summary>
        /// Shows a message box and returns false when the encoded data is larger than the chunk's
        /// slot or when any exception is thrown. Returns true once the pixels, padding and
        /// BitmapInfo are written.
        /// </summary>
        public bool InjectDDS(BitmapInfo inf, string readPath)
        {
            try
            {
                BinaryReader br = new BinaryReader(new FileStream(readPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite));
                DDS_Header header = new DDS_Header();
                // ReadStruct consumes the 4-byte magic and the 124-byte surface description, 128
                // bytes in all.
                header.ReadStruct(ref br);

                // Pixel data begins at 0x80 = 128, right after that header, and runs to end of
                // file. Example: a 262272-byte file yields 262144 bytes, one 256x256 image at 32
                // bits.
                br.BaseStream.Position = 0x80;
                byte[] pixelData = br.ReadBytes((int)br.BaseStream.Length - 0x80);

                br.Close();


                //convertspecific
                pixelData = map.bitm.EncodeByteArray(pixelData, inf, 0, 0);


                //Overwrite
                BinaryWriter bw = new BinaryWriter(new FileStream(map.path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite));

                // The new data must fit the chunk's original slot, because the bytes after it
                // belong to other data. Example: Size 4096 with 3072 encoded bytes gives 1024
                // bytes of padding; 5000 encoded bytes give -904, and the injection is refused.
                int extraPadding = map.rawData.rdh.rawChunks[map.bitm.selectedChunkIndex].Size - pixelData.Length;
                if (extraPadding < 0)
                {
                    MessageBox.Show("Invalid. Filesize is bigger than original", "", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    bw.Close();
                    return false;
                }

                bw.BaseStream.Position = map.rawData.rdh.rawChunks[map.bitm.selectedChunkIndex].Offset;
                bw.Write(pixelData);

                // Replacing the cached stream makes a later ExtractDDS read the injected data
                // without reloading the map.
                map.rawData.rdh.rawChunks[map.bitm.selectedChunkIndex].MS = new MemoryStream(pixelData);

                // Zero bytes fill the rest of the slot, so none of the old data remains after the
                // shorter new data.
                if (extraPadding > 0)
                {
                    byte[] pad = new byte[extraPadding];
                    bw.Write(pad);
                }

                // The BitmapInfo is written back at the map offset it came from, after the pixel
                // write, through the same writer.
                bw.BaseStream.Position = inf.mapOffset;
                inf.WriteInfo(bw);

                bw.Close();

                return true;
            }
            catch (Exception ff)
            {
                MessageBox.Show(ff.Message, "", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }
        }

        /// <summary>
        /// The 4-byte magic followed by the surface description, 128 bytes when written.
        /// </summary>
        public struct DDS_Header
        {
            public string Magic;
            public DDS_SurfaceDesc dds_SurfaceDesc;

            public void ReadStruct(ref BinaryReader br)
            {
                Magic = new string(br.ReadChars(4));
                dds_SurfaceDesc.ReadStruct(ref br);
            }

            public void WriteStruct(ref BinaryWriter bw)
            {
                // Written through the writer's default encoding, in which the four ASCII
                // characters take one byte each.
                bw.Write(Magic.ToCharArray());
                dds_SurfaceDesc.WriteStruct(ref bw);
            }

            public void Generate(ref BitmapInfo bi)
            {
                // The trailing space is part of the four-character magic.
                Magic = "DDS ";
                dds_SurfaceDesc.Generate(ref bi);
            }
        }

        /// <summary>
        /// 124 bytes on disk: seven ints (28 bytes), eleven reserved ints (44), the 32-byte pixel
        /// format, the 16-byte caps block and one final int, matching size_of_structure.
        /// </summary>
        public struct DDS_SurfaceDesc
        {
            public int size_of_structure;
            public int flags;
            public int height;
            public int width;
            public int PitchOrLinearSize;
            public int depth;
            public int MipMapCount;
            public int[] Reserved1;
            public DDS_PixelFormat dds_PixelFormat;
            public DDS_Caps dds_Caps;
            public int Reserved2;

            public void ReadStruct(ref BinaryReader br)
            {
                size_of_structure = br.ReadInt32();
                flags = br.ReadInt32();
                height = br.ReadInt32();
                width = br.ReadInt32();
                PitchOrLinearSize = br.ReadInt32();
                depth = br.ReadInt32();
                MipMapCount = br.ReadInt32();
                // Reserved1 is allocated here and in Generate. WriteStruct indexes all eleven
                // entries, so one of those two must run first.
                Reserved1 = new int[11];
                for (int i = 0; i < 11; i++)
                {
                    Reserved1[i] = br.ReadInt32();
                }
                dds_PixelFormat.ReadStruct(ref br);
                dds_Caps.ReadStruct(ref br);
                Reserved2 = br.ReadInt32();
            }

            public void WriteStruct(ref BinaryWriter bw)
            {
                bw.Write(size_of_structure);
                bw.Write(flags);
                bw.Write(height);
                bw.Write(width);
                bw.Write(PitchOrLinearSize);
                bw.Write(depth);
                bw.Write(MipMapCount);
                for (int i = 0; i < 11; i++)
                {
                    bw.Write(Reserved1[i]);
                }
                dds_PixelFormat.WriteStruct(ref bw);
                dds_Caps.WriteStruct(ref bw);
                bw.Write(Reserved2);
            }

            /// <summary>
            /// Adds flags rather than assigning them, so it expects flags to be zero, as on a newly
            /// created struct; a second call would add the bits again. Example: an uncompressed
            /// format without mipmaps gets 0x1 + 0x1000 + 0x4 + 0x2 + 0x8 = 0x100F.
            /// </summary>
            public void Generate(ref BitmapInfo bi)
            {
                Reserved1 = new int[11];
                size_of_structure = 124;
                flags += (int)DDSEnum.DDSD_CAPS;
                flags += (int)DDSEnum.DDSD_PIXELFORMAT;
                flags += (int)DDSEnum.DDSD_WIDTH;
                flags += (int)DDSEnum.DDSD_HEIGHT;

                // Block-compressed formats mark the size field as a linear size and all others as
                // a pitch. Example: DXT1 with mipmaps ends with 0x1007 + 0x80000 + 0x20000 =
                // 0xA1007.
                switch (bi.bitmFormat)
                {
                    case BitmapFormat.DXT1:
                    case BitmapFormat.DXT2_3:
                    case BitmapFormat.DXT4_5:
                        flags += (int)DDSEnum.DDSD_LINEARSIZE;
                        break;
                    default:
                        flags += (int)DDSEnum.DDSD_PITCH;
                        break;
                }

                height = bi.Height;
                width = bi.Width;

                int bitsPerPixel = 0;
                // P8 is counted at 32 bits here, matching the 32-bit RGBBitCount that
                // DDS_PixelFormat.Generate gives it.
                switch (bi.bitmFormat)
                {
                    case BitmapFormat.R5G6B5:
                    case BitmapFormat.A1R5G5B5:
                    case BitmapFormat.A4R4G4B4:
                        bitsPerPixel = 16;
                        break;
                    case BitmapFormat.X8R8G8B8:
                    case BitmapFormat.A8R8G8B8:
                    case BitmapFormat.P8:
                        bitsPerPixel = 32;
                        break;
                }

                // Bytes per row: width times bytes per pixel. Example: width 256 at 32 bits
                // gives 1024. DXT formats leave bitsPerPixel at 0, so the value is 0 for them.
                PitchOrLinearSize = bi.Width * (bitsPerPixel / 8);

                depth = 0;
                MipMapCount = bi.MipMapCount;

                // The mipmap-count flag is set only when the BitmapInfo reports at least one
                // mipmap.
                if (MipMapCount > 0)
                {
                    flags += (int)DDSEnum.DDSD_MIPMAPCOUNT;
                }

                dds_PixelFormat.Generate(bi);
                dds_Caps.Generate(ref bi);
            }
        }

        /// <summary>
        /// 32 bytes on disk: size, flags, a four-character FourCC, and five ints for the bit count
        /// and channel masks.
        /// </summary>
        public struct DDS_PixelFormat
        {
            public int size;
            public int Flags;
            public string FourCC;
            public int RGBBitCount;
            public int RBitMask;
            public int GBitMask;
            public int BBitMask;
            public int RGBAlphaBitMask;

            public void ReadStruct(ref BinaryReader br)
            {
                size = br.ReadInt32();
                Flags = br.ReadInt32();
                FourCC = new string(br.ReadChars(4));
                RGBBitCount = br.ReadInt32();
                RBitMask = br.ReadInt32();
                GBitMask = br.ReadInt32();
                BBitMask = br.ReadInt32();
                RGBAlphaBitMask = br.ReadInt32();
            }

            public void WriteStruct(ref BinaryWriter bw)
            {
                bw.Write(size);
                bw.Write(Flags);
                bw.Write(FourCC.ToCharArray());
                bw.Write(RGBBitCount);
                bw.Write(RBitMask);
                bw.Write(GBitMask);
                bw.Write(BBitMask);
                bw.Write(RGBAlphaBitMask);
            }

            /// <summary>
            /// Unlike the surface description, this resets Flags to 0 first, so repeated calls give
            /// the same result. Three switches on the same format fill in the FourCC and flags,
            /// then the bit count, then the channel masks.
            /// </summary>
            public void Generate(BitmapInfo bi)
            {
                size = 32;
                Flags = 0;
                switch (bi.bitmFormat)
                {
                    case BitmapFormat.DXT1:
                        FourCC = "DXT1";
                        Flags += (int)DDSEnum.DDPF_FOURCC;
                        break;
                    case BitmapFormat.DXT2_3:
                        FourCC = "DXT3";
                        Flags += (int)DDSEnum.DDPF_FOURCC;
                        break;
                    case BitmapFormat.DXT4_5:
                        // DXT4_5 is labelled with the "DXT5" FourCC, as DXT2_3 is with "DXT3":
                        // its colours are not premultiplied by alpha.
                        FourCC = "DXT5";
                        Flags += (int)DDSEnum.DDPF_FOURCC;
                        break;
                    // Uncompressed formats get four NUL characters as FourCC, which keeps the
                    // field four bytes wide, and are flagged as RGB.
                    default:
                        FourCC = "\0\0\0\0";
                        Flags += (int)DDSEnum.DDPF_RGB;
                        break;
                }

                switch (bi.bitmFormat)
                {
                    case BitmapFormat.R5G6B5:
                        RGBBitCount = 16;
                        break;
                    // Formats with an alpha channel add DDPF_ALPHAPIXELS; R5G6B5 and X8R8G8B8 do
                    // not.
                    case BitmapFormat.A1R5G5B5:
                    case BitmapFormat.A4R4G4B4:
                        RGBBitCount = 16;
                        Flags += (int)DDSEnum.DDPF_ALPHAPIXELS;
                        break;
                    case BitmapFormat.X8R8G8B8:
                        RGBBitCount = 32;
                        break;
                    case BitmapFormat.A8R8G8B8:
                    case BitmapFormat.P8:
                        Flags += (int)DDSEnum.DDPF_ALPHAPIXELS;
                        RGBBitCount = 32;
                        break;
                    default:
                        RGBBitCount = 0;
                        break;
                }

                switch (bi.bitmFormat)
                {
                    // The masks are the channel bit ranges written in decimal: 63488 is 0xF800
                    // (red, bits 11 to 15), 2016 is 0x07E0 (green, bits 5 to 10) and 31 is 0x1F
                    // (blue, bits 0 to 4).
                    case BitmapFormat.R5G6B5:
                        RBitMask = 63488;
                        GBitMask = 2016;
                        BBitMask = 31;
                        RGBAlphaBitMask = 0;
                        break;
                    // 1-5-5-5 layout: 31744 = 0x7C00, 992 = 0x03E0, 31 = 0x1F, and 32768 = 0x8000
                    // for the top alpha bit.
                    case BitmapFormat.A1R5G5B5:
                        RBitMask = 31744;
                        GBitMask = 992;
                        BBitMask = 31;
                        RGBAlphaBitMask = 32768;
                        break;
                    // 4-4-4-4 layout: 3840 = 0x0F00, 240 = 0x00F0, 15 = 0x000F, and alpha 61440 =
                    // 0xF000.
                    case BitmapFormat.A4R4G4B4:
                        RBitMask = 3840;
                        GBitMask = 240;
                        BBitMask = 15;
                        RGBAlphaBitMask = 61440;
                        break;
                    // 8-8-8 layout: 16711680 = 0xFF0000, 65280 = 0xFF00 and 255 = 0xFF, with no
                    // alpha mask for the top byte.
                    case BitmapFormat.X8R8G8B8:
                        RBitMask = 16711680;
                        GBitMask = 65280;
                        BBitMask = 255;
                        RGBAlphaBitMask = 0;
                        break;
                    case BitmapFormat.A8R8G8B8:
                    case BitmapFormat.P8:
                        RBitMask = 16711680;
                        GBitMask = 65280;
                        BBitMask = 255;
                        // Parsing FF000000 as a hex int yields the bit pattern 0xFF000000, stored
                        // as -16777216, which the writer outputs as the bytes 00 00 00 FF.
                        RGBAlphaBitMask = int.Parse("FF000000", System.Globalization.NumberStyles.HexNumber);
                        break;
                    default:
                        RBitMask = 0;
                        GBitMask = 0;
                        BBitMask = 0;
                        RGBAlphaBitMask = 0;
                        break;
                }
            }
        }

        /// <summary>
        /// 16 bytes on disk: caps1, caps2 and two reserved ints.
        /// </summary>
        public struct DDS_Caps
        {
            public int caps1;
            public int caps2;
            public int[] Reserved;

            public void ReadStruct(ref BinaryReader br)
            {
                caps1 = br.ReadInt32();
                caps2 = br.ReadInt32();
                Reserved = new int[2];
                Reserved[0] = br.ReadInt32();
                Reserved[1] = br.ReadInt32();
            }

            /// <summary>
            /// The reserved ints are written as zeros whatever Reserved holds, so the array need
            /// not be set after Generate.
            /// </summary>
            public void WriteStruct(ref BinaryWriter bw)
            {
                bw.Write(caps1);
                bw.Write(caps2);
                bw.Write(0);
                bw.Write(0);
            }

            /// <summary>
            /// Adds bits to caps1, so it expects zero on entry. Example: with mipmaps caps1 becomes
            /// 0x1000 + 0x400000 + 0x8 = 0x401008; without them it is 0x1008.
            /// </summary>
            public void Generate(ref BitmapInfo bi)
            {
                caps1 += (int)DDSEnum.DDSCAPS_TEXTURE;

                if (bi.MipMapCount > 0)
                {
                    caps1 += (int)DDSEnum.DDSCAPS_MIPMAP;
                }

                caps1 += (int)DDSEnum.DDSCAPS_COMPLEX;

                caps2 = 0;
            }
        }

        /// <summary>
        /// Bit values for different header fields overlap (DDSD_CAPS and DDPF_ALPHAPIXELS are both
        /// 1), so each member belongs only in the field its prefix names: DDSD in the surface
        /// flags, DDPF in the pixel-format flags, DDSCAPS in caps1, and DDSCAPS2 in caps2.
        /// </summary>
        enum DDSEnum
        {
            DDSD_CAPS = 0x00000001,
            DDSD_HEIGHT = 0x00000002,
            DDSD_WIDTH = 0x00000004,
            DDSD_PITCH = 0x00000008,
            DDSD_PIXELFORMAT = 0x00001000,
            DDSD_MIPMAPCOUNT = 0x00020000,
            DDSD_LINEARSIZE = 0x00080000,
            DDSD_DEPTH = 0x00800000,

            DDPF_ALPHAPIXELS = 0x00000001,
            DDPF_FOURCC = 0x00000004,
            DDPF_RGB = 0x00000040,

            DDSCAPS_COMPLEX = 0x00000008,
            DDSCAPS_TEXTURE = 0x00001000,
            DDSCAPS_MIPMAP = 0x00400000,

            DDSCAPS2_CUBEMAP = 0x00000200,
            DDSCAPS2_CUBEMAP_POSITIVEX = 0x00000400,
            DDSCAPS2_CUBEMAP_NEGATIVEX = 0x00000800,
            DDSCAPS2_CUBEMAP_POSITIVEY = 0x00001000,
            DDSCAPS2_CUBEMAP_NEGATIVEY = 0x00002000,
            DDSCAPS2_CUBEMAP_POSITIVEZ = 0x00004000,
            DDSCAPS2_CUBEMAP_NEGATIVEZ = 0x00008000,
            DDSCAPS2_VOLUME = 0x00200000,
        }
    }
}
