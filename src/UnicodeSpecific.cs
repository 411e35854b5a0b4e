/*
 * Replaces one string of a language's unicode table inside the map file. The new text is encoded
 * to bytes and written over the old string. When the byte length changes, the rest of the table,
 * the language's later string offsets, the padding and the data after the table are rewritten.
 * Header fields, magics, later languages' records, internal bitmap raw pointers and non-sbsp,
 * non-ltmp meta offsets are then shifted by the same amount. The file is re-padded and truncated,
 * and the in-memory string record is updated last.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Dark
{
    /// <summary>
    /// Writes unicode strings back into a map.
    /// </summary>
    public class UnicodeSpecific
    {
        /// <summary>
        /// Constructs the UnicodeSpecific class.
        /// </summary>
        /// <param name="map">The map parent of this class.</param>
        public UnicodeSpecific(Map map)
	    {
            this.map = map;
	    }

        public Map map;

        /// <summary>
        /// Each character is written as its low byte unless a Globals.uniTranslations entry matches
        /// at that position. The first matching entry is written as 0xEE plus the first two bytes
        /// of the matching uniDwords value, and the loop skips the rest of the matched text.
        /// </summary>
        public void WriteUnicode(int langIndx, int strIndx, string newText)
        {
            BinaryWriter bw = new BinaryWriter(new FileStream(map.path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite));
            UnicodeData ud = map.rawData.rdh as UnicodeData;
            int offsetOfOldString = ud.langs[langIndx].tableOffset + ud.langs[langIndx].UniStrings[strIndx].Offset;
            bw.BaseStream.Position = offsetOfOldString;

            MemoryStream mem = new MemoryStream();
            for (int i = 0; i < newText.Length; i++)
            {
                bool replaced = false;
                for (int j = 0; j < Globals.uniTranslations.Length; j++)
                {
                    if (Globals.uniTranslations[j].Length <= newText.Length - i && newText.Substring(i, Globals.uniTranslations[j].Length) == Globals.uniTranslations[j])
                    {
                        mem.WriteByte(0xEE);
                        mem.Write(BitConverter.GetBytes(Globals.uniDwords[j]), 0, 2);
                        replaced = true;
                        i += Globals.uniTranslations[j].Length - 1;
                        break;
                    }
                }
                if (!replaced)
                {
                    mem.WriteByte((byte)newText[i]);
                }
            }

            byte[] newUnicodeArray = mem.ToArray();
            // With the same byte length the string is overwritten in place, and nothing moves.
            if (newUnicodeArray.Length == ud.langs[langIndx].UniStrings[strIndx].Length)
            {
                bw.Write(newUnicodeArray);
            }
            else
            {
                // The reader shares the writer's stream, so moving either one moves both; this
                // also holds later, at offset 344.
                BinaryReader br = new BinaryReader(bw.BaseStream);
                br.BaseStream.Position += ud.langs[langIndx].UniStrings[strIndx].Length;

                // Reads the rest of the table after the old string, which leaves the stream at the
                // table's end.
                byte[] afterOldString = br.ReadBytes(ud.langs[langIndx].tableOffset + ud.langs[langIndx].tableSize - (int)br.BaseStream.Position);

                // Gap from the table's end to the next block, which is the next language's index
                // or, for the last language, the strings header. Everything from there to the end
                // of the file is read so it can be rewritten later.
                int offsetOfStringsHeader = langIndx == ud.langs.Length - 1 ? map.header.strangeFileStringsOffset : ud.langs[langIndx + 1].indexOffset;
                offsetOfStringsHeader -= (int)br.BaseStream.Position;
                br.BaseStream.Position = (ud.langs[langIndx].tableOffset + ud.langs[langIndx].tableSize + offsetOfStringsHeader);
                byte[] stringsHeader = br.ReadBytes((int)(br.BaseStream.Length - br.BaseStream.Position));

                bw.BaseStream.Position = offsetOfOldString;
                bw.Write(newUnicodeArray);
                bw.Write(afterOldString);

                long afterTablePosition = bw.BaseStream.Position;
                
                int byteDif = newUnicodeArray.Length - ud.langs[langIndx].UniStrings[strIndx].Length;
                // Index entries are 8 bytes, with the string offset in their second four bytes.
                // Starting at entry strIndx+1, each later offset grows by byteDif both in the file
                // and in memory.
                bw.BaseStream.Position = ud.langs[langIndx].indexOffset + strIndx * 8 + 8;
                for (int i = strIndx + 1; i < ud.langs[langIndx].stringCount; i++)
                {
                    bw.BaseStream.Position += 4;
                    bw.Write(ud.langs[langIndx].UniStrings[i].Offset += byteDif);
                }

                ud.langs[langIndx].tableSize += byteDif;
                // Pads the table to a 0x200 boundary: a size of 0x3F0 needs 0x10 bytes, and an
                // exact multiple needs none.
                int requiredPadding = 0x200 - (ud.langs[langIndx].tableSize % 0x200);
                bw.BaseStream.Position = afterTablePosition;
                if (requiredPadding == 0x200)
                {
                    requiredPadding = 0;
                    bw.Write(stringsHeader);
                }
                else
                {
                    byte[] paddingBytes = new byte[requiredPadding];
                    bw.Write(paddingBytes);
                    bw.Write(stringsHeader);
                }

                // Net move of all following data is the size change plus the new padding minus the
                // old gap. With an old size of 0x3F0 and a gap of 0x10, a string 4 bytes longer
                // needs 0x0C of padding, so nothing after it moves.
                byteDif += requiredPadding - offsetOfStringsHeader;

                // The language records, 28 bytes each, start 400 bytes into the first tag's meta,
                // which lies after the moved data, so byteDif is added; each record's table size
                // sits at +4.
                bw.BaseStream.Position = map.tags.tagsList[0].MetaOffset + 400 + byteDif + 28 * langIndx + 4;
                bw.Write(ud.langs[langIndx].tableSize);
                
                if (byteDif != 0)
                {
                    // The header fields at offsets 16 and 344, and metaStart in memory, move with
                    // the data.
                    bw.BaseStream.Position = 16;
                    bw.Write(map.header.indexOffset += byteDif);

                    map.header.metaStart += byteDif;

                    br.BaseStream.Position = 344;
                    bw.Write(map.header.strangeFileStringsOffset += byteDif);

                    // File offsets are pointer minus magic, so the magics drop by byteDif to keep
                    // unchanged pointers aiming at the moved data.
                    map.index.primaryMagic -= byteDif;
                    map.index.offsetOfObjectIndex += byteDif;
                    map.index.secondaryMagic -= byteDif;

                    int languageRecords = map.tags.tagsList[0].MetaOffset + 400 + byteDif;

                    // Only languages after the edited one move.
                    for (int i = langIndx + 1; i < ud.langs.Length; i++)
                    {
                        bw.BaseStream.Position = languageRecords + 28 * i + 8;
                        ud.langs[i].indexPointerOffset = bw.BaseStream.Position;
                        bw.Write(ud.langs[i].indexOffset += byteDif);
                        bw.Write(ud.langs[i].tableOffset += byteDif);
                    }




                    List<int> bitms = new List<int>();
                    for (int i = 0; i < map.tags.tagsList.Length; i++)
                    {
                        if (map.tags.tagsList[i].Type == "bitm") bitms.Add(i);
                    }
                    for (int i = 0; i < bitms.Count; i++)
                    {
                        // In-memory MetaOffset values are shifted only further down, so byteDif is
                        // added here. secondaryMagic has already been adjusted, so chunkPointer is
                        // a new file offset. Each chunk is 116 bytes, with up to six raw pointers
                        // from +28, ending at the first -1.
                        br.BaseStream.Position = map.tags.tagsList[bitms[i]].MetaOffset + 68 + byteDif;
                        int bitmCount = br.ReadInt32();
                        int chunkPointer = br.ReadInt32() - map.index.secondaryMagic;
                        for (int j = 0; j < bitmCount; j++)
                        {
                            for (int k = 0; k < 6; k++)
                            {
                                int pointerOffset = chunkPointer + j * 116 + 28 + k * 4;
                                br.BaseStream.Position = pointerOffset;
                                int dePointer = br.ReadInt32();
                                if (dePointer == -1)
                                {
                                    break;
                                }
                                RawLocations rl = RawLocations.Internal;
                                map.rawData.ParseSPointer(ref dePointer, ref rl);
                                // Only pointers that ParseSPointer reports as internal to this map
                                // are moved.
                                if (rl == RawLocations.Internal)
                                {
                                    bw.BaseStream.Position = pointerOffset;
                                    bw.Write(dePointer + byteDif);
                                }
                            }
                        }
                    }
                    for (int i = 0; i < map.tags.tagsList.Length; i++)
                    {
                        // sbsp and ltmp entries keep their recorded offsets.
                        if (map.tags.tagsList[i].Type == "sbsp" || map.tags.tagsList[i].Type == "ltmp") continue;
                        map.tags.tagsList[i].MetaOffset += byteDif;
                    }




                    bw.BaseStream.Position = map.tags.tagsList[map.tags.tagsList.Length - 1].MetaOffset + map.tags.tagsList[map.tags.tagsList.Length - 1].MetaSize;

                    // Pads with 0xCD to the next 0x200 boundary plus 0x400, or by 0x400 when
                    // already aligned. An end at 0x10F0 gives 0x510 bytes and a new length of
                    // 0x1600, which is also written as the header's file size at offset 8.
                    requiredPadding = (int)(0x200 - bw.BaseStream.Position % 0x200);
                    requiredPadding += requiredPadding == 0x200 ? 0x200 : 0x400;

                    int end = (int)bw.BaseStream.Position + requiredPadding;
                    while (bw.BaseStream.Position < end) bw.Write((byte)0xCD);

                    bw.BaseStream.SetLength(end);

                    bw.BaseStream.Position = 8;
                    bw.Write(end);
                }

                br.Close();
            }

            bw.Close();

            // The in-memory string and its byte length are updated only after the file has been
            // written.
            ud.langs[langIndx].UniStrings[strIndx].uString = newText;
            ud.langs[langIndx].UniStrings[strIndx].Length = newUnicodeArray.Length;
        }
    }
}
