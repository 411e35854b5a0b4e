/*
 * Builds a small map in a 1 MiB buffer and a shared map in a 64 KiB buffer. Items are laid out in
 * file order, each start rounded up to 512 by Align, and each position is recorded in public
 * fields so the tests can check the application's reads and writes against them. Pieces written
 * later point at positions recorded earlier. The header is written last, since it needs the final
 * size. Inputs such as Bitmaps, Unicode, SharedPath and IndexPadded are read only when Write runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Dark.Tests
{
    /// <summary>
    /// Writes a small version-8 map laid out as ../shared/MAP-LAYOUT.md gives it: raw of the
    /// sound, model and lightmap and the bsp block first, then string IDs, the file table, the
    /// unicode tables, bitmap raw, the index and the metas of matg, scnr, bitm, mode and snd!.
    /// Offsets of what it wrote are kept for the tests.
    /// </summary>
    public class TestMap
    {
        /// <summary>
        /// Index and meta addresses are file offsets plus SecondaryMagicConstant minus MetaStart,
        /// so the first meta's address is this value.
        /// </summary>
        public const int SecondaryMagicConstant = 0x10000000;
        public const int PrimaryMagicConstant = 0x40000020;
        /// <summary>
        /// Pointers inside the bsp block are BspAddress plus an offset within the block; the
        /// scenario's bsp record pairs this address with BspOffset and BspSize.
        /// </summary>
        public const int BspAddress = 0x30000000;
        public const int BspSize = 1536;
        /// <summary>
        /// Idents step by 0x10001: matg is 0xE1740000, scnr 0xE1750001, sbsp 0xE1760002.
        /// </summary>
        public static readonly int FirstIdent = unchecked((int)0xE1740000);
        /// <summary>
        /// Index i of Types, Paths, Idents, MetaOffsets and MetaSizes is always the same tag, and
        /// the index lists the tags in this order.
        /// </summary>
        public static readonly string[] Types = { "matg", "scnr", "sbsp", "ltmp", "bitm", "mode", "snd!" };
        public string[] Paths = { "globals\\globals", "scenarios\\test\\test", "scenarios\\test\\test",
            "scenarios\\test\\test_lightmap", "textures\\test", "objects\\test\\test", "sound\\test" };

        /// <summary>
        /// One bitmap record; Write fills Offset, counted in the shared map when Shared is set.
        /// </summary>
        public class Bitmap
        {
            public ushort Width = 8;
            public ushort Height = 8;
            public BitmapFormat Format = BitmapFormat.A8R8G8B8;
            public ushort Flags;
            public byte[] Raw;
            public bool Shared;
            public int Offset;
        }

        /// <summary>
        /// Holds one 8 by 8 bitmap after construction.
        /// </summary>
        public List<Bitmap> Bitmaps = new List<Bitmap>();
        public string[] StringIds = { "default", "test_string", "hello", "world" };
        /// <summary>
        /// Eight languages; each array is written as one unicode table.
        /// </summary>
        public string[][] Unicode = new string[8][];
        /// <summary>
        /// When left null, the shared buffer is built but no shared file is written.
        /// </summary>
        public string SharedPath;
        public bool IndexPadded = true;

        /// <summary>
        /// The constructor fills Idents; Write fills the other arrays and the offsets below for the
        /// tests to read.
        /// </summary>
        public int[] Idents = new int[Types.Length];
        public int[] MetaOffsets = new int[Types.Length];
        public int[] MetaSizes = new int[Types.Length];
        public int[] SoundRaw = new int[2];
        public int[] SoundSizes = { 100, 60 };
        public int ModeRaw, SharedModeRaw, LightmapRaw, BspOffset;
        public int ModeSize = 128, SharedModeSize = 96, LightmapSize = 64;
        public int StringsOffset, FileTableOffset, IndexOffset, MetaStart, FileSize;

        public TestMap()
        {
            for (int i = 0; i < Types.Length; i++)
                Idents[i] = FirstIdent + i * 0x10001;
            for (int i = 0; i < 8; i++)
                Unicode[i] = new[] { "Hello " + (Language)i, "Press [X] now", "Bye" };
            // Language 0 gets a fourth string, so the tables differ in count.
            Unicode[0] = new[] { "Hello", "Press [X] now", "Bye", "Last one" };
            // 256 bytes: 8 by 8 pixels at four bytes each.
            Bitmaps.Add(new Bitmap { Raw = Pattern(8 * 8 * 4, 7) });
        }

        public static byte[] Pattern(int length, int seed)
        {
            // Byte i is i * seed + seed, wrapped to a byte: Pattern(4, 3) is 3, 6, 9, 12, and
            // index 85 with seed 3 gives 258, stored as 2. Different seeds let tests tell blocks
            // apart.
            byte[] bytes = new byte[length];
            for (int i = 0; i < length; i++)
                bytes[i] = (byte)(i * seed + seed);
            return bytes;
        }

        static int Align(int offset)
        {
            // Rounds up to a multiple of 512: 0 stays 0, 512 stays 512 and 513 becomes 1024.
            return (offset + 511) & ~511;
        }

        static byte[] Encode(string text)
        {
            // Writes one byte per character, except that [X] and [Y] become 0xEE and a
            // little-endian code, so [X] gives EE 91 88. A match is only tried where three
            // characters remain, and skipping two more afterwards consumes the rest of the tag.
            List<byte> bytes = new List<byte>();
            for (int i = 0; i < text.Length; i++)
            {
                int code = Array.IndexOf(new[] { "[X]", "[Y]" }, text.Length - i >= 3 ? text.Substring(i, 3) : "");
                if (code == -1)
                    bytes.Add((byte)text[i]);
                else
                {
                    bytes.Add(0xEE);
                    bytes.AddRange(BitConverter.GetBytes((short)(code == 0 ? -30575 : -30319)));
                    i += 2;
                }
            }
            return bytes.ToArray();
        }

        public string Write(string path)
        {
            // A MemoryStream over an array cannot grow, so everything must fit in 1 MiB before the
            // array is trimmed to FileSize. Unwritten bytes stay zero, which ends strings and
            // fills unused fields.
            byte[] file = new byte[1 << 20];
            MemoryStream ms = new MemoryStream(file);
            BinaryWriter bw = new BinaryWriter(ms, Encoding.ASCII);
            byte[] shared = new byte[1 << 16];
            // Shared raw starts at 4096 in the shared map.
            int sharedPos = 4096;

            // Raw that lies before the file table, then the bsp block.
            int pos = 2048;
            // With the default sizes the sound chunks land at 2048 and 2560, mode raw at 3072,
            // lightmap raw at 3584 and the bsp block at 4096.
            for (int i = 0; i < 2; i++)
            {
                SoundRaw[i] = pos;
                Pattern(SoundSizes[i], 3 + i).CopyTo(file, pos);
                pos = Align(pos + SoundSizes[i]);
            }
            ModeRaw = pos;
            Pattern(ModeSize, 5).CopyTo(file, pos);
            pos = Align(pos + ModeSize);
            LightmapRaw = pos;
            Pattern(LightmapSize, 9).CopyTo(file, pos);
            pos = Align(pos + LightmapSize);
            // The second mode section sits in the shared buffer at 4096, leaving sharedPos at
            // 4608.
            SharedModeRaw = sharedPos;
            Pattern(SharedModeSize, 11).CopyTo(shared, sharedPos);
            sharedPos = Align(sharedPos + SharedModeSize);

            BspOffset = pos;
            int b = BspOffset;
            // The bsp block is a chain of pointers, each BspAddress plus a block offset. The one
            // at +8 points to the ltmp meta at +64, whose +132 points to +320, and the records at
            // +320 point on to +420, +424, +432 and the palette at +512.
            ms.Position = b + 8; bw.Write(BspAddress + 64);
            ms.Position = b + 64 + 132; bw.Write(BspAddress + 320);
            ms.Position = b + 320 + 8; bw.Write(1); bw.Write(BspAddress + 512);
            ms.Position = b + 320 + 0x28; bw.Write(1); bw.Write(BspAddress + 420);
            ms.Position = b + 320 + 64; bw.Write(1); bw.Write(BspAddress + 432);
            ms.Position = b + 320 + 72; bw.Write(1); bw.Write(BspAddress + 424);
            // The record at +432 gives the lightmap raw's offset and size at +444 and +448, which
            // RawTests lists for tag 3.
            ms.Position = b + 432 + 12; bw.Write(LightmapRaw); bw.Write(LightmapSize);
            // 256 palette colours written as r, g, b, a = i, 255 - i, i / 2, 255; colour 18 is 18,
            // 237, 9, 255.
            for (int i = 0; i < 256; i++)
            {
                ms.Position = b + 512 + i * 4;
                bw.Write(new[] { (byte)i, (byte)(255 - i), (byte)(i / 2), (byte)255 });
            }
            // The next section starts after the whole block, at 5632 with the defaults.
            pos = Align(b + BspSize);

            // String IDs: a 128-byte table, the index, then the strings.
            int strings128 = pos;
            // Each string gets a 128-byte slot, so four strings fill exactly 512 bytes.
            for (int i = 0; i < StringIds.Length; i++)
                Encoding.ASCII.GetBytes(StringIds[i]).CopyTo(file, strings128 + i * 128);
            // With the defaults the slots start at 5632, the index at 6144, and the packed strings
            // at 6160, after four offsets.
            int stringsIndex = Align(strings128 + StringIds.Length * 128);
            StringsOffset = stringsIndex + StringIds.Length * 4;
            ms.Position = StringsOffset;
            // Strings are packed with a zero after each, and each one's offset from StringsOffset
            // goes into the index before the stream returns to the string's end. The offsets are
            // 0, 8, 20 and 26, and stringsSize is 32.
            for (int i = 0; i < StringIds.Length; i++)
            {
                int offset = (int)ms.Position - StringsOffset;
                bw.Write(Encoding.ASCII.GetBytes(StringIds[i]));
                bw.Write((byte)0);
                int end = (int)ms.Position;
                ms.Position = stringsIndex + i * 4;
                bw.Write(offset);
                ms.Position = end;
            }
            int stringsSize = (int)ms.Position - StringsOffset;

            // The file table and its index.
            FileTableOffset = Align((int)ms.Position);
            ms.Position = FileTableOffset;
            int[] pathOffsets = new int[Paths.Length];
            // Paths are packed with zero terminators; pathOffsets keeps each start relative to
            // FileTableOffset for the index on the next 512 boundary.
            for (int i = 0; i < Paths.Length; i++)
            {
                pathOffsets[i] = (int)ms.Position - FileTableOffset;
                bw.Write(Encoding.ASCII.GetBytes(Paths[i]));
                bw.Write((byte)0);
            }
            int fileTableSize = (int)ms.Position - FileTableOffset;
            int fileTableIndex = Align((int)ms.Position);
            ms.Position = fileTableIndex;
            foreach (int offset in pathOffsets)
                bw.Write(offset);

            // The unicode tables, each index and table on a 512 boundary.
            pos = Align((int)ms.Position);
            // Per language: string count, total bytes, index offset and table offset, which are
            // copied into matg below.
            int[,] langs = new int[8, 4];
            for (int l = 0; l < 8; l++)
            {
                // Index entries are 8 bytes each, and the table starts on the next boundary after
                // them.
                int index = pos, table = Align(pos + Unicode[l].Length * 8), offset = 0;
                for (int s = 0; s < Unicode[l].Length; s++)
                {
                    byte[] text = Encode(Unicode[l][s]);
                    ms.Position = index + s * 8;
                    // Entry: short index, zero byte, byte length, then the string's offset within
                    // the table.
                    bw.Write((short)s); bw.Write((byte)0); bw.Write((byte)text.Length); bw.Write(offset);
                    text.CopyTo(file, table + offset);
                    // The zero after each string comes from the zeroed buffer, so the offset
                    // advances by length plus 1; language 0 totals 6 + 14 + 4 + 9 = 33.
                    offset += text.Length + 1;
                }
                langs[l, 0] = Unicode[l].Length; langs[l, 1] = offset; langs[l, 2] = index; langs[l, 3] = table;
                pos = Align(table + offset);
            }
            // A 32-byte block whose size and offset go into the header at 340.
            int strange = pos;
            Encoding.ASCII.GetBytes("strange file strings").CopyTo(file, strange);
            pos = Align(strange + 32);

            // Bitmap raw, here or in the shared map.
            foreach (Bitmap bitmap in Bitmaps)
            {
                // Shared bitmaps go into the shared buffer and get the high bit in their bitm
                // record.
                if (bitmap.Shared)
                {
                    bitmap.Offset = sharedPos;
                    bitmap.Raw.CopyTo(shared, sharedPos);
                    sharedPos = Align(sharedPos + bitmap.Raw.Length);
                }
                else
                {
                    bitmap.Offset = pos;
                    bitmap.Raw.CopyTo(file, pos);
                    pos = Align(pos + bitmap.Raw.Length);
                }
            }

            // The index, then the metas in index order; sbsp and ltmp live in the bsp block.
            IndexOffset = pos;
            // The index is padded to a 512 boundary, which leaves room for a duplicate's entry,
            // unless IndexPadded is cleared.
            MetaStart = IndexOffset + 32 + 16 * Types.Length;
            // IndexOffset is always on a 512 boundary here. With seven tags, MetaStart is
            // IndexOffset + 144 (a 32-byte header plus 16 per entry) unpadded, and IndexOffset +
            // 512 once padded.
            if (IndexPadded)
                MetaStart = Align(MetaStart);
            int indexSize = MetaStart - IndexOffset;
            // Subtracting magic turns an address back into a file offset; the meta at MetaStart
            // gets address SecondaryMagicConstant.
            int magic = SecondaryMagicConstant - MetaStart;
            // Sizes are in Types order. sbsp and ltmp are 0, so they get no room here and their
            // index entries carry 0 as offset. With one bitmap the metas sit at MetaStart plus 0,
            // 768, 1376, 1568 and 1796.
            MetaSizes = new[] { 768, 0x260, 0, 0, 76 + 116 * Bitmaps.Count, 44 + 92 * 2, 40 };
            pos = MetaStart;
            for (int i = 0; i < Types.Length; i++)
            {
                if (MetaSizes[i] == 0)
                    continue;
                MetaOffsets[i] = pos;
                pos += MetaSizes[i];
            }
            // Set after the loop so the tests can find the two metas inside the bsp block too.
            MetaOffsets[2] = BspOffset;
            MetaOffsets[3] = BspOffset + 64;

            ms.Position = IndexOffset;
            // The 32-byte index header: the primary constant twice around a zero, the scnr and
            // matg idents, a zero, the tag count and a four-byte marker.
            bw.Write(PrimaryMagicConstant); bw.Write(0); bw.Write(PrimaryMagicConstant);
            bw.Write(Idents[1]); bw.Write(Idents[0]); bw.Write(0); bw.Write(Types.Length);
            bw.Write(Encoding.ASCII.GetBytes("sgat"));
            // Each 16-byte entry holds the byte-reversed type, the ident, the address and the
            // size.
            for (int i = 0; i < Types.Length; i++)
            {
                bw.Write(Reversed(Types[i]));
                bw.Write(Idents[i]);
                bw.Write(MetaSizes[i] == 0 ? 0 : MetaOffsets[i] + magic);
                bw.Write(MetaSizes[i]);
            }

            // matg: the language records at +400 and the last tag's ident at +756.
            int m = MetaOffsets[0];
            for (int l = 0; l < 8; l++)
            {
                // Records are 28 bytes apart, and only the first 16 bytes of each are written.
                ms.Position = m + 400 + 28 * l;
                bw.Write(langs[l, 0]); bw.Write(langs[l, 1]); bw.Write(langs[l, 2]); bw.Write(langs[l, 3]);
            }
            // The snd! ident alone, with no type before it; ReferencesTests finds it by plugin.
            ms.Position = m + 756; bw.Write(Idents[6]);

            // scnr: a string ID at +0 and the bsp record at +0x218.
            m = MetaOffsets[1];
            // A string ID with index 1 and length 11, test_string.
            ms.Position = m; bw.Write((short)1); bw.Write((byte)0); bw.Write((byte)StringIds[1].Length);
            // Count 1 at 0x210, then a pointer to the record at 0x218 that follows it.
            ms.Position = m + 0x210; bw.Write(1); bw.Write(m + 0x218 + magic);
            bw.Write(BspOffset); bw.Write(BspSize); bw.Write(BspAddress); bw.Write(0);
            // The references sit at 0x228 and 0x230, each type followed by its ident.
            bw.Write(Reversed("sbsp")); bw.Write(Idents[2]); bw.Write(Reversed("ltmp")); bw.Write(Idents[3]);

            // bitm: the bitmap records at +76.
            m = MetaOffsets[4];
            // Count and pointer at +68, with 116-byte records from +76.
            ms.Position = m + 68; bw.Write(Bitmaps.Count); bw.Write(m + 76 + magic);
            for (int i = 0; i < Bitmaps.Count; i++)
            {
                Bitmap bitmap = Bitmaps[i];
                ms.Position = m + 76 + i * 116;
                bw.Write(Reversed("bitm")); bw.Write(bitmap.Width); bw.Write(bitmap.Height); bw.Write((ushort)1);
                bw.Write((ushort)0); bw.Write((ushort)bitmap.Format); bw.Write(bitmap.Flags);
                bw.Write((short)0); bw.Write((short)0); bw.Write((ushort)0); bw.Write((ushort)0);
                ms.Position = m + 76 + i * 116 + 28;
                // The first of six offset words holds the raw offset, with the high bit set for
                // the shared map; the other five are -1, followed by the raw size.
                bw.Write(bitmap.Shared ? bitmap.Offset | unchecked((int)0x80000000) : bitmap.Offset);
                for (int j = 1; j < 6; j++)
                    bw.Write(-1);
                bw.Write(bitmap.Raw.Length);
            }

            // mode: two sections, the second in the shared map.
            m = MetaOffsets[5];
            // Count 2 and a pointer to 92-byte sections from +44. Each section's raw offset sits
            // at +56, followed by size, chunk size, zero and chunk count: 40 and 3 here, 24 and 1
            // for the shared one.
            ms.Position = m + 36; bw.Write(2); bw.Write(m + 44 + magic);
            ms.Position = m + 44 + 56; bw.Write(ModeRaw); bw.Write(ModeSize); bw.Write(40); bw.Write(0); bw.Write(3);
            ms.Position = m + 44 + 92 + 56; bw.Write(SharedModeRaw | unchecked((int)0x80000000)); bw.Write(SharedModeSize); bw.Write(24); bw.Write(0); bw.Write(1);

            // snd!: two chunk records.
            m = MetaOffsets[6];
            // Two 12-byte records from +16: offset, size and zero.
            ms.Position = m + 8; bw.Write(2); bw.Write(m + 16 + magic);
            bw.Write(SoundRaw[0]); bw.Write(SoundSizes[0]); bw.Write(0);
            bw.Write(SoundRaw[1]); bw.Write(SoundSizes[1]); bw.Write(0);

            // The end: 0xCD up to a 512 boundary plus one or two more blocks.
            int padding = 512 - pos % 512;
            FileSize = pos + padding + (padding == 512 ? 512 : 1024);
            // Everything from the end of the last meta to the end of the file is 0xCD.
            for (int i = pos; i < FileSize; i++)
                file[i] = 0xCD;

            // The header needs FileSize, the index size and the other offsets, so it is written
            // once they are known. It opens with the reversed head code, 8, the file size, a zero,
            // the index offset, the index size and two sizes counted from MetaStart.
            ms.Position = 0;
            bw.Write(Reversed("head")); bw.Write(8); bw.Write(FileSize); bw.Write(0);
            bw.Write(IndexOffset); bw.Write(indexSize); bw.Write(FileSize - MetaStart);
            bw.Write(FileSize - MetaStart + indexSize + BspSize);
            bw.Write(Encoding.ASCII.GetBytes("test origin"));
            ms.Position = 288; bw.Write(Encoding.ASCII.GetBytes("06.11.08.0000"));
            ms.Position = 320; bw.Write(1);
            ms.Position = 340; bw.Write(32); bw.Write(strange);
            ms.Position = 352; bw.Write(strings128); bw.Write(StringIds.Length); bw.Write(stringsSize);
            bw.Write(stringsIndex); bw.Write(StringsOffset);
            ms.Position = 408; bw.Write(Encoding.ASCII.GetBytes("test"));
            // The scenario's path.
            ms.Position = 444; bw.Write(Encoding.ASCII.GetBytes(Paths[1]));
            ms.Position = 704; bw.Write(Paths.Length); bw.Write(FileTableOffset); bw.Write(fileTableSize);
            bw.Write(fileTableIndex); bw.Write(0x12345678);
            // The marker's last byte is 2047, just before the raw at 2048.
            ms.Position = 2044; bw.Write(Reversed("foot"));

            // Trimming drops the unused part of the buffer; the shared map ends at sharedPos,
            // after its last aligned item.
            Array.Resize(ref file, FileSize);
            File.WriteAllBytes(path, file);
            Array.Resize(ref shared, sharedPos);
            if (SharedPath != null)
                File.WriteAllBytes(SharedPath, shared);
            return path;
        }

        static byte[] Reversed(string type)
        {
            // Four-character codes are stored byte-reversed, so sbsp becomes psbs.
            byte[] bytes = Encoding.ASCII.GetBytes(type);
            Array.Reverse(bytes);
            return bytes;
        }
    }
}
