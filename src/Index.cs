/*
 * Reads the map's index header at header.indexOffset, derives the two magic values that turn
 * stored addresses into file offsets, and writes the stored fields back to the same positions in
 * WriteIndex.
 */
using System;
using System.IO;
using System.Windows.Forms;
namespace Dark
{
    public class Index
    {
        public Map map;

        public int primaryMagicConstant;
        public int primaryMagic; // add this to get ram index address

        public int objectIndexPointer;
        public int offsetOfObjectIndex;

        public int scnrID;

        public int firstID;

        public int objectCount;

        public int secondaryMagicConstant;
        public int secondaryMagic;

        public string tags;

        public Index(Map map, BinaryReader br)
        {
            this.map = map;

            br.BaseStream.Position = map.header.indexOffset;
            primaryMagicConstant = br.ReadInt32();
            // primaryMagic is the stored constant minus the file offset 32 bytes past the index
            // start; e.g. a constant of 0x1000 with indexOffset 0x200 gives 0xDE0.
            primaryMagic = primaryMagicConstant - (map.header.indexOffset + 32);
            br.BaseStream.Position += 4;
            objectIndexPointer = br.ReadInt32();
            offsetOfObjectIndex = objectIndexPointer - primaryMagic;
            // since tag table offset = ram address we use magic, to go to the real offset
                        
            scnrID = br.ReadInt32();
            firstID = br.ReadInt32();
            br.BaseStream.Position += 4;
            objectCount = br.ReadInt32();
            // The four characters pass through map.Reverse here and again in WriteIndex before
            // writing.
            tags = map.Reverse(new string(br.ReadChars(4)));

            br.BaseStream.Position = offsetOfObjectIndex + 8;
            secondaryMagicConstant = br.ReadInt32();
            // secondaryMagic is subtracted from meta pointers to get file offsets, as Sbsp does
            // with its table pointer.
            secondaryMagic = secondaryMagicConstant - map.header.metaStart;

        }

        public void WriteIndex()
        {
            BinaryWriter bw = new BinaryWriter(new FileStream(map.path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite));

            bw.BaseStream.Position = map.header.indexOffset;
            bw.Write(primaryMagicConstant);
            bw.BaseStream.Position += 4;
            bw.Write(objectIndexPointer);
            bw.Write(scnrID);
            bw.Write(firstID);
            bw.BaseStream.Position += 4;
            bw.Write(objectCount);
            bw.Write(map.Reverse(tags).ToCharArray());

            // offsetOfObjectIndex from load is reused, so the secondary constant goes back where
            // it was read even if objectIndexPointer has changed.
            bw.BaseStream.Position = offsetOfObjectIndex + 8;
            bw.Write(secondaryMagicConstant);

            bw.Close();
        }
    }
}
