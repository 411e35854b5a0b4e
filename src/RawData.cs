/*
 * Selects a raw-data handler for the selected tag and splits raw pointers into a location and an
 * offset. The chunk classes carry the position, size and cached bytes of each raw block.
 */
using System.IO;

namespace Dark
{
    public class RawData
    {
        public Map map;
        public RawDataHandler rdh;

        public RawData(Map map)
        {
            this.map = map;
        }

        /// <summary>
        /// Only matg, mode, bitm, snd! and ltmp get a handler. For any other type rdh stays null,
        /// so callers must check it before use.
        /// </summary>
        public void LoadSelectedTag()
        {
            rdh = null;

            switch (map.tags.tagsList[map.tags.selectedIndex].Type)
            {
                case "matg":
                    rdh = new UnicodeData(map);
                    break;
                case "mode":
                    rdh = new ModelData(map);
                    break;
                case "bitm":
                    rdh = new BitmapData(map, map.tags.selectedIndex);
                    break;
                case "snd!":
                    rdh = new SoundData(map);
                    break;
                case "ltmp":
                    rdh = new LightMapData(map);
                    break;
            }
        }

        /// <summary>
        /// The top two bits of the pointer pick the location, and the low 30 bits are kept as the
        /// offset. Example: 0x80001000 becomes Shared with offset 0x1000, and 0x00001000 is
        /// Internal with the same offset. The mask result is a long, so a negative int still
        /// matches 0x80000000 or 0xC0000000.
        /// </summary>
        public void ParseSPointer(ref int Pointer, ref RawLocations mType)
        {
            long pointerType = Pointer & 0xC0000000;
            Pointer = Pointer & 0x3FFFFFFF;
            switch (pointerType)
            {
                case 0x00000000:
                    mType = RawLocations.Internal;
                    break;
                case 0x80000000:
                    mType = RawLocations.Shared;
                    break;
                case 0xC0000000:
                    mType = RawLocations.Single_Player_Shared;
                    break;
                case 0x40000000:
                    mType = RawLocations.MainMenu;
                    break;
            }
        }

        /// <summary>
        /// The same split, for unsigned pointers.
        /// </summary>
        public void ParseUPointer(ref uint Pointer, ref RawLocations mType)
        {
            long pointerType = Pointer & 0xC0000000;
            Pointer = Pointer & 0x3FFFFFFF;
            switch (pointerType)
            {
                case 0x00000000:
                    mType = RawLocations.Internal;
                    break;
                case 0x80000000:
                    mType = RawLocations.Shared;
                    break;
                case 0xC0000000:
                    mType = RawLocations.Single_Player_Shared;
                    break;
                case 0x40000000:
                    mType = RawLocations.MainMenu;
                    break;
            }
        }
    }

    /// <summary>
    /// Size is the length of the block's slot in the file, and DDS injection refuses data longer
    /// than it. MS caches the block's bytes.
    /// </summary>
    public class RawDataChunk
    {
        public int Offset;
        public int Size;
        public int PointerOffset;
        public RawLocations rawLocation;
        public MemoryStream MS;
    }

    public class BitmapRawDataChunk : RawDataChunk
    {
        public int chunkNum;
        public int innerChunkNum;
    }

    public class ModelRawDataChunk : RawDataChunk
    {
        public int chunkSize;
        public int chunkCount;
    }

    public class SoundRawDataChunk : RawDataChunk
    {
        public uint uOffset;
        public uint uSize;
    }
}
