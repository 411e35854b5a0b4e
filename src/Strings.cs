using System.IO;

namespace Dark
{
    public class Strings
    {
        public Map map;
        public string[] stringsList;
        public long[] offsetsList;

        /// <summary>
        /// The string index holds one offset per string, from stringsOffset; each string ends with
        /// a zero byte. offsetsList keeps each string's file offset.
        /// </summary>
        public Strings(Map map, BinaryReader br)
        {
            this.map = map;
            stringsList = new string[map.header.stringCount];
            offsetsList = new long[map.header.stringCount];
            char c;
            for (int i = 0; i < map.header.stringCount; i++)
            {
                br.BaseStream.Position = map.header.stringsIndex + i * 4;
                offsetsList[i] = map.header.stringsOffset + br.ReadInt32();
                br.BaseStream.Position = offsetsList[i];
                stringsList[i] = "";
                while ((c = br.ReadChar()) != '\0')
                    stringsList[i] += c;
            }
        }

        /// <summary>
        /// Overwrites the string's bytes at the recorded offset with the new characters and their
        /// terminating zero, without any length check: a longer string runs over the bytes that
        /// follow, so the String IDs tab takes no more characters than the old string has.
        /// </summary>
        public void WriteString(int indx, string newString)
        {
            BinaryWriter bw = new BinaryWriter(new FileStream(map.path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite));//'- Note the write access.
            bw.BaseStream.Position = offsetsList[indx];
            bw.Write(newString.ToCharArray());
            bw.Write((byte)0);
            bw.Close();
            stringsList[indx] = newString;
        }
    }
}
