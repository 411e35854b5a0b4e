using System.IO;

namespace Dark
{
    /// <summary>
    /// Collects the selected model tag's raw sections into rawChunks: each section record is 92
    /// bytes, with the raw pointer and size at +56, the header size at +64 and the resource count
    /// at +72. Loaded is set only when every section was read.
    /// </summary>
    public class ModelData : RawDataHandler
    {
        public ModelData(Map map)
        {
            BinaryReader binReader = new BinaryReader(new FileStream(map.path, FileMode.Open,
                FileAccess.ReadWrite, FileShare.ReadWrite));
            binReader.BaseStream.Position = map.tags.tagsList[map.tags.selectedIndex].MetaOffset + 36;
            int numSections = binReader.ReadInt32();
            int pointerOffset = binReader.ReadInt32() - map.index.secondaryMagic;
            for (int i = 0; i < numSections; i++)
            {
                ModelRawDataChunk newChunk = new ModelRawDataChunk();
                newChunk.PointerOffset = pointerOffset + i * 92 + 56;
                binReader.BaseStream.Position = newChunk.PointerOffset;
                newChunk.Offset = binReader.ReadInt32();
                newChunk.Size = binReader.ReadInt32();
                newChunk.chunkSize = binReader.ReadInt32();
                binReader.BaseStream.Position += 4;
                newChunk.chunkCount = binReader.ReadInt32();
                map.rawData.ParseSPointer(ref newChunk.Offset, ref newChunk.rawLocation);
                if (!ReadChunk(binReader, newChunk))
                {
                    binReader.Close();
                    return;
                }
                rawChunks.Add(newChunk);
            }
            binReader.Close();
            Loaded = true;
        }
    }
}
