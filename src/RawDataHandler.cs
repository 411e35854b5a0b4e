using System.Collections.Generic;
using System.IO;

namespace Dark
{
    /// <summary>
    /// The base of every raw data handler: the chunks it read, and whether every chunk was read.
    /// </summary>
    public class RawDataHandler
    {
        public List<RawDataChunk> rawChunks = new List<RawDataChunk>();
        public bool Loaded;

        /// <summary>
        /// Reads a parsed chunk's bytes from this map or from the shared map its location names.
        /// A missing shared map clears the chunks, leaves Loaded false and returns false.
        /// </summary>
        protected bool ReadChunk(BinaryReader binReader, RawDataChunk chunk)
        {
            if (chunk.rawLocation == RawLocations.Internal)
            {
                binReader.BaseStream.Position = chunk.Offset;
                chunk.MS = new MemoryStream(binReader.ReadBytes(chunk.Size));
                return true;
            }
            FileStream fs = Globals.returnStreamFromType(chunk.rawLocation);
            if (fs == null)
            {
                rawChunks.Clear();
                Loaded = false;
                Globals.PerformExternalMapNotFoundError();
                return false;
            }
            BinaryReader binRead = new BinaryReader(fs);
            binRead.BaseStream.Position = chunk.Offset;
            chunk.MS = new MemoryStream(binRead.ReadBytes(chunk.Size));
            binRead.Close();
            return true;
        }
    }
}
