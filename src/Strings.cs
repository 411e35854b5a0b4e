using System.IO;

namespace Dark
{
    public class Strings
    {
        public Map map;
        public string[] stringsList;
        public long[] offsetsList;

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
