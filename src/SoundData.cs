using System.IO;

namespace Dark
{
    /// <summary>
    /// Collects the selected sound tag's raw chunks into rawChunks: the count and pointer of the
    /// chunk records sit at +8, and each 12-byte record starts with an unsigned raw pointer and
    /// size. Loaded is set only when every chunk was read.
    /// </summary>
    public class SoundData : RawDataHandler
    {
        public SoundData(Map map)
        {
            BinaryReader binReader = new BinaryReader(new FileStream(map.path, FileMode.Open,
                FileAccess.ReadWrite, FileShare.ReadWrite));
            binReader.BaseStream.Position = map.tags.tagsList[map.tags.selectedIndex].MetaOffset + 8;
            int numChunks = binReader.ReadInt32();
            int pointerOffset = binReader.ReadInt32() - map.index.secondaryMagic;
            for (int i = 0; i < numChunks; i++)
            {
                SoundRawDataChunk newChunk = new SoundRawDataChunk();
                newChunk.PointerOffset = pointerOffset + i * 12;
                binReader.BaseStream.Position = newChunk.PointerOffset;
                // uOffset and uSize keep the values as stored; Offset and Size are parsed from them.
                newChunk.uOffset = binReader.ReadUInt32();
                newChunk.uSize = binReader.ReadUInt32();
                uint pointer = newChunk.uOffset;
                map.rawData.ParseUPointer(ref pointer, ref newChunk.rawLocation);
                newChunk.Offset = (int)pointer;
                newChunk.Size = (int)newChunk.uSize;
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
