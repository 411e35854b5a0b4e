/*
 * Loads the raw data chunks of the selected lightmap tag into the base class's rawChunks list. The
 * constructor finds the sbsp entries whose lightmap ident equals the selected tag's ident. It
 * follows that entry's pointers, translated through its Magic, to the lightmap table and reads an
 * offset and size from each 56-byte entry. Each chunk's bytes are copied into a MemoryStream,
 * either from the map itself or from the external raw file that the chunk's location names. If no
 * entry matches, bspIndx stays -1 and the handler is still marked loaded, with no chunks.
 */
using System.Windows.Forms;
using System.IO;

namespace Dark
{
    public class LightMapData : RawDataHandler
    {
        #region Fields

        /// <summary>
        /// Index into sbspInfoList of the matching entry, or -1 until one is found. With several
        /// matches it ends on the last one, and the chunks from all of them accumulate.
        /// </summary>
        public int bspIndx = -1;

        #endregion

        #region Constructors

        public LightMapData(Map map)
        {
            BinaryReader br = new BinaryReader(new FileStream(map.path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite));
            for (int i = 0; i < map.sbsp.sbspInfoList.Length; i++)
            {
                if (map.sbsp.sbspInfoList[i].lightmap.Ident == map.tags.tagsList[map.tags.selectedIndex].Ident)
                {
                    bspIndx = i;
                    br.BaseStream.Position = map.tags.tagsList[map.tags.selectedIndex].MetaOffset + 128 + 4;
                    // The word 132 bytes into the meta is a pointer translated by this bsp's
                    // Magic. At 64 bytes into the block it points to sit the lightmap count and
                    // the pointer to the entries.
                    br.BaseStream.Position = br.ReadInt32() - map.sbsp.sbspInfoList[i].Magic + 64;
                    int lightmapCount = br.ReadInt32(), rawStart = br.ReadInt32() - map.sbsp.sbspInfoList[i].Magic;
                    for (int j = 0; j < lightmapCount; j++)
                    {
                        RawDataChunk rdc = new RawDataChunk();
                        // Position of the entry's offset/size pair relative to the tag's meta; for
                        // example, entry 2 sits at rawStart + 112 + 12.
                        rdc.PointerOffset = (rawStart + (j * 56) + 12) - map.tags.tagsList[map.tags.selectedIndex].MetaOffset;
                        br.BaseStream.Position = rawStart + (j * 56) + 12;
                        rdc.Offset = br.ReadInt32();
                        rdc.Size = br.ReadInt32();
                        // An offset of -1 marks an entry with no raw data. The chunk is still
                        // added without a stream, so chunk indices match entry indices.
                        if (rdc.Offset != -1)
                        {
                            // ParseSPointer receives both the offset and the location by
                            // reference, and the values it leaves there decide where the bytes are
                            // read.
                            map.rawData.ParseSPointer(ref rdc.Offset, ref rdc.rawLocation);
                            if (rdc.rawLocation == RawLocations.Internal)
                            {
                                br.BaseStream.Position = rdc.Offset;
                                rdc.MS = new MemoryStream(br.ReadBytes(rdc.Size));
                            }
                            else
                            {
                                FileStream raw = Globals.returnStreamFromType(rdc.rawLocation);
                                // Without the external file, the chunks read so far are discarded
                                // and Loaded is set false before returning, so Loaded tells
                                // callers the load failed.
                                if (raw == null)
                                {
                                    rawChunks.Clear();
                                    Loaded = false;
                                    Globals.PerformExternalMapNotFoundError();
                                    br.Close();
                                    return;
                                }
                                BinaryReader brr = new BinaryReader(raw);
                                brr.BaseStream.Position = rdc.Offset;
                                rdc.MS = new MemoryStream(brr.ReadBytes(rdc.Size));
                                brr.Close();
                            }
                        }
                        rawChunks.Add(rdc);
                    }
                }
            }
            br.Close();
            Loaded = true;
        }

        #endregion
    }
}
