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
        /// Overwrites characters at the recorded offset without any length check. A longer string
        /// runs over the bytes that follow, and a shorter one leaves the old tail in place.
        /// </summary>
        public void WriteString(int indx, string newString)
        {
            BinaryWriter bw = new BinaryWriter(new FileStream(map.path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite));//'- Note the write access.
            bw.BaseStream.Position = offsetsList[indx];
            bw.Write(newString.ToCharArray());
            bw.Close();
            stringsList[indx] = newString;
        }
    }
}
