/*
 * Parses a fixed-layout header from the start of a map file into public fields, and writes those
 * fields back at the same byte offsets. The constructor moves the reader through hard-coded
 * positions, reading 32-bit integers and zero-terminated strings. WriteHeader reopens the file at
 * map.path and writes each field at its matching position, padding each string with zero bytes to
 * fill its slot. Bytes that the header doesn't model are left as they are on disk, so editing a
 * field and calling WriteHeader rewrites only the modelled slots.
 */
using System;
using System.IO;

namespace Dark
{
    public class Header
    {
        public Map map;
        public string head;
        public string origin;
        public string internalName;
        public string buildDate;
        public string scenarioName;
        public string foot;
        public MapTypes mapType;
        public int version;
        public int filesize;
        public int indexOffset;
        public int indexSize;	
		public int metaStart;
		public int metaSize;  
		public int nonRawSize;
        public int mapTypeInt;
        public int strangeFileStringsSize;
        public int strangeFileStringsOffset;
        public int stringsOffset128;
        public int stringCount;
        public int stringsSize;
        public int stringsIndex;
        public int stringsOffset;
        public int fileTableCount;
        public int fileTableOffset;
        public int fileTableSize;
        public int fileTableIndexOffset;
        public int checksum;

        /// <summary>
        /// Expects br to sit at the start of the header, since the first four chars are read before
        /// any seek. The header spans offsets 0 through 2047 and ends with the four-char foot at
        /// 2044.
        /// </summary>
        public Header(Map map, BinaryReader br)
        {
            this.map = map;
            // head and foot pass through map.Reverse here, and again in WriteHeader before they
            // are written.
            head = map.Reverse(new string(br.ReadChars(4)));
            version = br.ReadInt32();
            filesize = br.ReadInt32();

            br.BaseStream.Position = 16;

            indexOffset = br.ReadInt32();
            indexSize = br.ReadInt32();
			// Set only here: later changes to indexOffset or indexSize don't update it, and
			// WriteHeader doesn't store it. For example, indexOffset 2048 and indexSize 100 give
			// 2148.
			metaStart = indexOffset + indexSize;
			metaSize = br.ReadInt32();
            nonRawSize = br.ReadInt32();
            origin = "";
            char c;
            // Reads up to the first zero char; that terminator is consumed but not kept in the
            // string.
            while ((c = br.ReadChar()) != 0)
                origin += c;

            br.BaseStream.Position = 288;
 
            buildDate = "";
            while ((c = br.ReadChar()) != 0)
                buildDate += c;

            br.BaseStream.Position = 320;
            
            mapTypeInt = br.ReadInt32();
            // WriteHeader writes mapTypeInt, not mapType, so changing only the enum value has no
            // effect on disk.
            mapType = (MapTypes)mapTypeInt;
            br.BaseStream.Position = 340;
            strangeFileStringsSize = br.ReadInt32();
            strangeFileStringsOffset = br.ReadInt32();

            br.BaseStream.Position = 352;
            stringsOffset128 = br.ReadInt32();
            stringCount = br.ReadInt32();
            stringsSize = br.ReadInt32();
            stringsIndex = br.ReadInt32();
            stringsOffset = br.ReadInt32();

            br.BaseStream.Position = 408;
            internalName = "";
            while ((c = br.ReadChar()) != 0)
                internalName += c;

            br.BaseStream.Position = 444;
            scenarioName = "";
            while ((c = br.ReadChar()) != 0)
                scenarioName += c;

            br.BaseStream.Position = 704;
            fileTableCount = br.ReadInt32();
            fileTableOffset = br.ReadInt32();
            fileTableSize = br.ReadInt32();
            fileTableIndexOffset = br.ReadInt32();
            checksum = br.ReadInt32();


            br.BaseStream.Position = 2044;
            foot = map.Reverse(new string(br.ReadChars(4)));
        }

        public void WriteHeader()
        {
            // FileMode.Open keeps the existing file, so skipped ranges such as offsets 12–15 and
            // 724–2043 keep their bytes. The new stream starts at position 0, which is where head
            // belongs.
            BinaryWriter bw = new BinaryWriter(new FileStream(map.path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite));
            byte nullByte = 0;
            int nulls = 0;

            bw.Write((map.Reverse(head)).ToCharArray());
            bw.Write(version);
            bw.Write(filesize);
            bw.BaseStream.Position = 16;
            bw.Write(indexOffset);
            bw.Write(indexSize);
            bw.Write(metaSize);
            bw.Write(nonRawSize);
            bw.Write(origin.ToCharArray());
            // origin starts at offset 32 and fills a 256-byte slot. An ASCII "abc" writes 3 chars
            // plus 253 zeros, ending at 288, where buildDate begins. A string of 256 chars or more
            // gets no padding.
            nulls = 256 - origin.Length;
            for (int i = 0; i < nulls; i++)
            {
                bw.Write(nullByte);
            }
            bw.BaseStream.Position = 288;
            bw.Write(buildDate.ToCharArray());
            nulls = 32 - buildDate.Length;
            for (int i = 0; i < nulls; i++)
            {
                bw.Write(nullByte);
            }

            bw.BaseStream.Position = 320;
            bw.Write(mapTypeInt);

            bw.BaseStream.Position = 340;
            bw.Write(strangeFileStringsSize);
            bw.Write(strangeFileStringsOffset);

            bw.BaseStream.Position = 352;
            bw.Write(stringsOffset128);
            bw.Write(stringCount);
            bw.Write(stringsSize);
            bw.Write(stringsIndex);
            bw.Write(stringsOffset);

            bw.BaseStream.Position = 408;
            bw.Write(internalName.ToCharArray());
            nulls = 32 - internalName.Length;
            for (int i = 0; i < nulls; i++)
            {
                bw.Write(nullByte);
            }

            bw.BaseStream.Position = 444;
            bw.Write(scenarioName.ToCharArray());
            // scenarioName's slot runs from 444 to 700; offsets 700–703 are skipped before the
            // file table at 704.
            nulls = 256 - scenarioName.Length;
            for (int i = 0; i < nulls; i++)
            {
                bw.Write(nullByte);
            }


            bw.BaseStream.Position = 704;
            bw.Write(fileTableCount);
            bw.Write(fileTableOffset);
            bw.Write(fileTableSize);
            bw.Write(fileTableIndexOffset);
            bw.Write(checksum);

            bw.BaseStream.Position = 2044;
            bw.Write(map.Reverse(foot).ToCharArray());
            // Closing the writer also closes the FileStream it was created over.
            bw.Close();
        }
    }
}
