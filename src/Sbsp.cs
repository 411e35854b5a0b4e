/*
 * Walks the scenario tag's sbsp table and, for each entry, records where its meta and its
 * lightmap's meta sit in the file, updates those tags' MetaOffset and MetaSize, and loads the
 * lightmap's palettes and chunk index pairs. map.tags and map.index must already be loaded, since
 * the constructor looks tags up by ID and uses secondaryMagic. If the scnrID tag is not found,
 * sbspInfoList stays null. The two Find methods search the built list by sbsp or lightmap tag ID.
 */
using System.IO;
namespace Dark
{
    public class SbspInfo
    {
        public int Ident;
        public int PointerOffset;
        public int Offset;
        public int Size;

        public int TagIndex;

        public int Magic; // add to get ram offset

        public LightMap lightmap = new LightMap();
    }
    public class Sbsp
    {
        public Map map;
        public SbspInfo[] sbspInfoList;

        public Sbsp(Map map, BinaryReader br)
        {
            this.map = map;

            int TagIndex = map.tags.FindTagIndexByID(map.index.scnrID);

            if (TagIndex == -1)
                return;

            int scnrOffset = map.tags.tagsList[TagIndex].MetaOffset;

            // Offset 0x210 into the scenario meta holds the entry count followed by a table
            // pointer, which secondaryMagic turns into a file offset.
            br.BaseStream.Position = scnrOffset + 0x210;
            int SbspInfoCount = br.ReadInt32();
            int SbspInfoTableMagicOffset = br.ReadInt32();
            int SbspInfoTableOffset = SbspInfoTableMagicOffset - map.index.secondaryMagic;
            CheckCount(br, SbspInfoCount, 0x44);

            sbspInfoList = new SbspInfo[SbspInfoCount];
            for (int i = 0; i < SbspInfoCount; i++)
            {
                sbspInfoList[i] = new SbspInfo();
                // PointerOffset is the entry's position relative to the start of the scenario
                // meta; entries are 0x44 bytes apart.
                sbspInfoList[i].PointerOffset = SbspInfoTableOffset + i * 0x44 - scnrOffset;
                
                br.BaseStream.Position = SbspInfoTableOffset + i * 0x44;
                // The top two bits of the stored offset are cleared; e.g. 0xC0001000 becomes
                // 0x00001000.
                sbspInfoList[i].Offset = (br.ReadInt32() & 0x3FFFFFFF);
                sbspInfoList[i].Size = br.ReadInt32();
                // Magic is the stored address minus the file offset, so later pointers inside this
                // block become file offsets by subtracting it.
                sbspInfoList[i].Magic = br.ReadInt32() - sbspInfoList[i].Offset;
                // Skipping 8 bytes lands on the sbsp tag ID at entry offset 0x14; the lightmap tag
                // ID follows at 0x1C after another 4-byte skip.
                br.BaseStream.Position += 8;
                sbspInfoList[i].Ident = br.ReadInt32();
                sbspInfoList[i].TagIndex = map.tags.FindTagIndexByID(sbspInfoList[i].Ident);
                if (sbspInfoList[i].TagIndex != -1)
                {
                    map.tags.tagsList[sbspInfoList[i].TagIndex].MetaOffset = sbspInfoList[i].Offset;
                    map.tags.tagsList[sbspInfoList[i].TagIndex].MetaSize = sbspInfoList[i].Size;
                }
                br.BaseStream.Position += 4;
                sbspInfoList[i].lightmap.Ident = br.ReadInt32();
                sbspInfoList[i].lightmap.TagIndex = map.tags.FindTagIndexByID(sbspInfoList[i].lightmap.Ident);
                if (sbspInfoList[i].lightmap.TagIndex != -1)
                {
                        br.BaseStream.Position = sbspInfoList[i].Offset + 8;
                        sbspInfoList[i].lightmap.Offset = br.ReadInt32();
                        // A zero pointer at sbsp Offset + 8 means no lightmap data, and nothing
                        // more is read for this entry.
                        if (sbspInfoList[i].lightmap.Offset != 0)
                        {
                            sbspInfoList[i].lightmap.Offset -= sbspInfoList[i].Magic;
                            // The lightmap meta is taken to run to the end of the sbsp block; e.g.
                            // Offset 0x1000, Size 0x800 and lightmap offset 0x1500 give 0x300.
                            sbspInfoList[i].lightmap.Size = (sbspInfoList[i].Offset + sbspInfoList[i].Size) - sbspInfoList[i].lightmap.Offset;
                            map.tags.tagsList[sbspInfoList[i].lightmap.TagIndex].MetaOffset = sbspInfoList[i].lightmap.Offset;
                            map.tags.tagsList[sbspInfoList[i].lightmap.TagIndex].MetaSize = sbspInfoList[i].lightmap.Size;

                            // The int at lightmap offset + 128 is skipped; the next one points to
                            // the block holding the palette and chunk tables.
                            br.BaseStream.Position = sbspInfoList[i].lightmap.Offset + (128);
                            br.ReadInt32();
                            int UnknownPointer = br.ReadInt32() - sbspInfoList[i].Magic;

                            br.BaseStream.Position = UnknownPointer + 8;
                            int PaletteChunkCount = br.ReadInt32();
                            int PaletteOffset = br.ReadInt32() - sbspInfoList[i].Magic;
                            // Each palette is 256 four-byte colours, so 1024 bytes per count.
                            CheckCount(br, PaletteChunkCount, 1024);
                            sbspInfoList[i].lightmap.PalettesOffset = PaletteOffset;
                            for (int j = 0; j < PaletteChunkCount; j++)
                            {
                                br.BaseStream.Position = PaletteOffset + (j * 1024);
                                PaletteColor[] Palette = new PaletteColor[256];
                                for (int k = 0; k < 256; k++)
                                {
                                    Palette[k] = new PaletteColor();
                                    Palette[k].r = br.ReadByte();
                                    Palette[k].g = br.ReadByte();
                                    Palette[k].b = br.ReadByte();
                                    Palette[k].a = br.ReadByte();
                                }
                                sbspInfoList[i].lightmap.Palettes.Add(Palette);
                            }

                            // Visual chunk pairs: each 4-byte entry is a 16-bit bitmap index then
                            // a 16-bit lightmap index; these arrays stay null when the count is
                            // zero.
                            br.BaseStream.Position = UnknownPointer + 0x28;
                            PaletteChunkCount = br.ReadInt32();
                            PaletteOffset = br.ReadInt32() - sbspInfoList[i].Magic;
                            CheckCount(br, PaletteChunkCount, 4);
                            if (PaletteChunkCount != 0)
                            {
                                sbspInfoList[i].lightmap.VisualChunk_Bitmap_Index = new int[PaletteChunkCount];
                                sbspInfoList[i].lightmap.VisualChunk_LightMap_Index = new int[PaletteChunkCount];

                                br.BaseStream.Position = PaletteOffset;
                                for (int j = 0; j < PaletteChunkCount; j++)
                                {
                                    sbspInfoList[i].lightmap.VisualChunk_Bitmap_Index[j] = br.ReadInt16();
                                    sbspInfoList[i].lightmap.VisualChunk_LightMap_Index[j] = br.ReadInt16();
                                }
                            }

                            br.BaseStream.Position = UnknownPointer + 72;
                            PaletteChunkCount = br.ReadInt32();
                            PaletteOffset = br.ReadInt32() - sbspInfoList[i].Magic;
                            CheckCount(br, PaletteChunkCount, 4);
                            // Unlike the visual arrays, scenery arrays are always allocated, empty
                            // when the count is zero.
                            sbspInfoList[i].lightmap.SceneryChunk_Bitmap_Index = new int[PaletteChunkCount];
                            sbspInfoList[i].lightmap.SceneryChunk_LightMap_Index = new int[PaletteChunkCount];
                            if (PaletteChunkCount > 0)
                            {
                                br.BaseStream.Position = PaletteOffset;
                                for (int j = 0; j < PaletteChunkCount; j++)
                                {
                                    sbspInfoList[i].lightmap.SceneryChunk_Bitmap_Index[j] = br.ReadInt16();
                                    sbspInfoList[i].lightmap.SceneryChunk_LightMap_Index[j] = br.ReadInt16();
                                }
                            }
                        }
                }
            }
        }

        /// <summary>
        /// Rejects negative counts and counts whose total byte size exceeds the whole stream,
        /// throwing InvalidDataException out of the constructor. The product is taken as long so a
        /// huge count cannot wrap; e.g. 0x10000000 times 0x44 overflows int but compares correctly
        /// as long.
        /// </summary>
        private static void CheckCount(BinaryReader br, int count, int elementSize)
        {
            if (count < 0 || (long)count * elementSize > br.BaseStream.Length)
                throw new InvalidDataException("Chunk count out of range.");
        }

        /// <summary>
        /// Linear search; the first matching sbsp ID wins, and -1 means no match.
        /// </summary>
        public int FindIndexByTagID(int ID)
        {
            for (int i = 0; i < sbspInfoList.Length; i++)
            {
                if (sbspInfoList[i].Ident == ID)
                    return i;
            }
            return -1;
        }
        /// <summary>
        /// Same search by lightmap tag ID, returning the sbsp entry's index.
        /// </summary>
        public int FindIndexByLightmapTagID(int ID)
        {
            for (int i = 0; i < sbspInfoList.Length; i++)
            {
                if (sbspInfoList[i].lightmap.Ident == ID)
                    return i;
            }
            return -1;
        }
    }
}
