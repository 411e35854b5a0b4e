/*
 * Loads a bitmap tag's raw data chunks from a map file into memory streams. The constructor reads
 * a chunk count and pointer from the tag's meta, then walks each chunk record and up to six offset
 * slots. Each offset is resolved through map.rawData to the map file itself or an external raw
 * file. Each chunk read is added to rawChunks, and Loaded tells whether the pass completed.
 */
using System.IO;

namespace Dark
{
    public class BitmapData : RawDataHandler
    {
        public BitmapData(Map map, int TagIndx)
        {
            BinaryReader binReader = new BinaryReader(new FileStream(map.path, FileMode.Open,
                FileAccess.ReadWrite, FileShare.ReadWrite));
            // The chunk count and the chunk pointer sit at byte 68 of the tag's meta.
            binReader.BaseStream.Position = map.tags.tagsList[TagIndx].MetaOffset + 68;
            int numChunks = binReader.ReadInt32();
            // Subtracting secondaryMagic turns the stored pointer into a file position.
            int pointerOffset = binReader.ReadInt32() - map.index.secondaryMagic;
            for (int i = 0; i < numChunks; i++)
            {
                for (int c = 0; c < 6; c++)
                {
                    BitmapRawDataChunk newChunk = new BitmapRawDataChunk();
                    newChunk.chunkNum = i;
                    newChunk.innerChunkNum = c;
                    // Chunk records are 116 bytes long, and their six offset slots start at byte
                    // 28, 4 bytes apart; for example, chunk 1, slot 2 is at pointerOffset + 152.
                    newChunk.PointerOffset = pointerOffset + i * 116 + 28 + c * 4;
                    binReader.BaseStream.Position = newChunk.PointerOffset;

                    newChunk.Offset = binReader.ReadInt32();
                    // An offset of -1 ends this chunk's slots, but the outer loop goes on to the
                    // next chunk.
                    if (newChunk.Offset == -1)
                        break;
                    // The size sits 24 bytes after its offset: 4 bytes just read plus 20 skipped.
                    binReader.BaseStream.Position += 20;
                    newChunk.Size = binReader.ReadInt32();

                    // Offset and rawLocation are passed by ref, so the call can adjust the offset
                    // and choose its source.
                    map.rawData.ParseSPointer(ref newChunk.Offset, ref newChunk.rawLocation);

                    if (newChunk.rawLocation == RawLocations.Internal)
                    {
                        binReader.BaseStream.Position = newChunk.Offset;
                        newChunk.MS = new MemoryStream(binReader.ReadBytes(newChunk.Size));
                    }
                    else
                    {
                        FileStream fs = Globals.returnStreamFromType(newChunk.rawLocation);

                        if (fs == null)
                        {
                            // if fs == null then we couldnt find the raw file.
                            rawChunks.Clear();
                            Loaded = false;
                            binReader.Close();
                            Globals.PerformExternalMapNotFoundError();
                            return;
                        }

                        BinaryReader binRead = new BinaryReader(fs);
                        binRead.BaseStream.Position = newChunk.Offset;
                        newChunk.MS = new MemoryStream(binRead.ReadBytes(newChunk.Size));

                        binRead.Close();
                    }
                    rawChunks.Add(newChunk);
                }
            }
            binReader.Close();
            Loaded = true;
        }
    }
}
