/*
 * Finds the references inside one tag's meta and keeps them in three lists: reflexive blocks, tag
 * IDs and string IDs. ManualScan guesses them by testing every aligned word of the meta, while
 * EntScan reads the places that map.entReader's nodes describe for the selected tag. Both clear
 * the lists, hold Scanned false while they run, and record offsets relative to the tag's
 * MetaOffset. LoadRefsIntoListviewItems turns the list that Filter picks into list view rows.
 * SwapIdent and SwapString write new values back at stored offsets, added to the selected tag's
 * MetaOffset, so the lists must come from that tag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace Dark
{
    public class References
    {
        #region Fields

        public Map map;
        /// <summary>
        /// Reflexive blocks found, each with its chunk count and translated pointer.
        /// </summary>
        public List<Reflex> rList = new List<Reflex>();
        /// <summary>
        /// Tag references. RefType tells whether an entry's offset is a type-plus-ID dependency or
        /// the word before a lone ID, and SwapIdent relies on that difference.
        /// </summary>
        public List<Ident> iList = new List<Ident>();
        public List<StringID> sList = new List<StringID>();
        /// <summary>
        /// False during a scan, and left false if a scan throws, since it is set true only after
        /// the last read.
        /// </summary>
        public bool Scanned;
        /// <summary>
        /// Chooses which list LoadRefsIntoListviewItems shows; other node types give no rows.
        /// </summary>
        public NodeType Filter = NodeType.Reflexive;

        #endregion

        #region Methods

        public References(Map map)
        {
            this.map = map;
        }

        /// <summary>
        /// Scans the meta of tag index, translating pointers with sbspInfoList[bspIndex].Magic when
        /// bspIndex is not -1 and with the index's secondaryMagic otherwise. Each 4-byte step is
        /// tried as a reflexive pointer, then as a tag reference, then as a string ID, and the
        /// first kind that fits wins. The stored offsets are relative to this tag, so the swap
        /// methods write correctly only when index is the selected tag.
        /// </summary>
        public void ManualScan(int index, int bspIndex)
        {
            Scanned = false;
            int offset = map.tags.tagsList[index].MetaOffset;
            int size = map.tags.tagsList[index].MetaSize;
            
            rList.Clear();
            iList.Clear();
            sList.Clear();

            BinaryReader br = new BinaryReader(new FileStream(map.path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite));
            map.StartProgress(size - 4);

            for (int ii = 0; ii < size; ii += 4)
            {
                /*
                    Do a check for Reflexives
                 */
                bool found = false;
                br.BaseStream.Position = offset + ii;
                int translation = br.ReadInt32() - (bspIndex == -1 ? map.index.secondaryMagic : map.sbsp.sbspInfoList[bspIndex].Magic);
                // A value that lands inside this same meta counts as a reflexive pointer. For
                // example, with offset 100000 and size 2000, any translation from 100000 to 102000
                // qualifies.
                if (translation >= offset && translation <= offset + size)
                {
                    Reflex r = new Reflex();
                    // The position after the read is offset + ii + 4, so Offset works out to ii,
                    // the pointer word, and the count is read from the word before it.
                    r.Offset = (br.BaseStream.Position - offset) - 4;
                    br.BaseStream.Position = (offset + ii) - 4;
                    r.ChunkCount = br.ReadInt32();
                    // A count of zero or less is stored as 1.
                    if (r.ChunkCount <= 0)
                        r.ChunkCount = 1;
                    r.Translation = translation;
                    rList.Add(r);
                    found = true;
                }

                /*
                    Next check IDs
                 */
                if (!found)
                {
                    br.BaseStream.Position = offset + ii;
                    string type = "";
                    // The 4 bytes are read one at a time as characters and passed through
                    // map.Reverse before being compared with the tag types.
                    for (int jj = 0; jj < 4; jj++)
                        type += Convert.ToChar(br.ReadByte());
                    type = map.Reverse(type);
                    int id = br.ReadInt32();
                    for (int kk = 0; kk < map.tags.tagsList.Length; kk++)
                    {
                        // A tag's type followed by that tag's ident, or by -1, is a dependency,
                        // and -1 is listed as "Nulled Out". With -1, the first tag of that type in
                        // tagsList is the one matched.
                        if (type == map.tags.tagsList[kk].Type && (id == -1 || id == map.tags.tagsList[kk].Ident))
                        {
                            Ident tData = new Ident();
                            tData.Offset = ii;
                            tData.Type = type;
                            tData.ID = id;
                            tData.Path = id == -1 ? "Nulled Out" : map.tags.tagsList[kk].Path;
                            tData.RefType = RefTypes.Dependency;
                            iList.Add(tData);
                            // Moves ii onto the ID word so that the loop's own step lands past it;
                            // the ID word is never tested on its own.
                            ii += 4;
                            found = true;
                            break;
                        }
                        else if (id == map.tags.tagsList[kk].Ident)
                        {
                            Ident tData = new Ident();
                            tData.Offset = ii;
                            tData.ID = id;
                            tData.Type = map.tags.tagsList[kk].Type;
                            tData.Path = map.tags.tagsList[kk].Path;
                            tData.RefType = RefTypes.LoneID;
                            iList.Add(tData);
                            ii += 4;
                            found = true;
                            break;
                        }
                    }
                    
                    /*
                       Next check strings 
                     */
                    if (!found)
                    {
                        br.BaseStream.Position = offset + ii;
                        short strIndex = br.ReadInt16();
                        byte nul = br.ReadByte(), length = br.ReadByte();
                        // A string ID word holds the index in its first 2 bytes, then a zero byte,
                        // then the string's length. For example, index 12 whose string has 9
                        // characters reads as 12, 0, 9. Index 0 is never accepted, and the length
                        // must match exactly.
                        if (nul == 0 && strIndex > 0 && strIndex < map.header.stringCount && length == map.strings.stringsList[strIndex].Length)
                        {
                            StringID sData = new StringID();
                            sData.Offset = ii;
                            sData.Name = map.strings.stringsList[strIndex];
                            sList.Add(sData);
                        }
                    }
                }
                // StartProgress was given size - 4, the largest step ii takes when the meta size
                // is a multiple of 4.
                map.UpdateProgress("Reading " + map.tags.tagsList[index].Path + "...", ii);
            }

            br.Close();
            Scanned = true;
            map.EndProgress();
        }

        /// <summary>
        /// Reads references at the places that the nodes in map.entReader.Nodes give for the
        /// selected tag. Nodes are handled in list order, and a child reads its parent's
        /// chunkCount, translation and Enabled, so each parent must come before its children.
        /// Pointers are translated with the matching sbsp entry's Magic for sbsp tags and with
        /// secondaryMagic for all others.
        /// </summary>
        public void EntScan()
        {
            Scanned = false;
            rList.Clear();
            iList.Clear();
            sList.Clear();

            BinaryReader br = new BinaryReader(new FileStream(map.path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite));
            map.StartProgress(map.entReader.Nodes.Count);

            for (int i = 0; i < map.entReader.Nodes.Count; i++)
            {
                switch (map.entReader.Nodes[i].NodeType)
                {
                    case NodeType.Reflexive:
                        StructNode sn = (StructNode)map.entReader.Nodes[i];
                        // For a top-level reflexive, the count and pointer are read at Offset in
                        // the meta, and the translated pointer is kept on the node for its
                        // children.
                        if (sn.Parent == null)
                        {
                            Reflex r = new Reflex();
                            r.Description = sn.Name;
                            r.Offset = sn.Offset;
                            br.BaseStream.Position = map.tags.tagsList[map.tags.selectedIndex].MetaOffset + r.Offset;
                            r.ChunkCount = sn.chunkCount = br.ReadInt32();
                            r.Translation = sn.translation = br.ReadInt32() - (map.tags.tagsList[map.tags.selectedIndex].Type == "sbsp" ? map.sbsp.sbspInfoList[map.sbsp.FindIndexByTagID(map.tags.tagsList[map.tags.selectedIndex].Ident)].Magic : map.index.secondaryMagic);
                            // A negative translation disables the node, so its children are
                            // skipped.
                            sn.Enabled = (sn.translation >= 0);
                            rList.Add(r);
                        }
                        else
                        {
                            if (sn.Parent.Enabled)
                            {
                                // Adds one entry per parent chunk, where chunk j starts at the
                                // parent's translation + j * parent Size. For example, translation
                                // 50000, Size 24, child Offset 8 and j = 2 read at 50056, stored
                                // as 50056 minus MetaOffset.
                                for (int j = 0; j < sn.Parent.chunkCount; j++)
                                {
                                    Reflex r = new Reflex();
                                    r.Description = sn.Name + " [" + j + "]";
                                    br.BaseStream.Position = sn.Parent.translation + ((j * sn.Parent.Size) + sn.Offset);
                                    r.Offset = br.BaseStream.Position - map.tags.tagsList[map.tags.selectedIndex].MetaOffset;
                                    // sn keeps the count and translation of the last chunk read,
                                    // and those are what its own children then use.
                                    r.ChunkCount = sn.chunkCount = br.ReadInt32();
                                    r.Translation = sn.translation = br.ReadInt32() - (map.tags.tagsList[map.tags.selectedIndex].Type == "sbsp" ? map.sbsp.sbspInfoList[map.sbsp.FindIndexByTagID(map.tags.tagsList[map.tags.selectedIndex].Ident)].Magic : map.index.secondaryMagic);
                                    rList.Add(r);
                                }
                            }
                        }
                        break;
                    case NodeType.Tag:
                        TagNode tn = (TagNode)map.entReader.Nodes[i];
                        if (tn.Parent == null)
                        {
                            Ident iData = new Ident();
                            iData.Description = tn.Name;
                            iData.Offset = tn.Offset;
                            br.BaseStream.Position = map.tags.tagsList[map.tags.selectedIndex].MetaOffset + iData.Offset;
                            // A dependency is 4 type characters followed by the ID. An ID with no
                            // matching tag is listed as "Nulled Out" but keeps the type read from
                            // the file.
                            iData.Type = map.Reverse(new string(br.ReadChars(4)));
                            iData.ID = br.ReadInt32();
                            int tagIndex = map.tags.FindTagIndexByID(iData.ID);
                            iData.Path = tagIndex == -1 ? "Nulled Out" : map.tags.tagsList[tagIndex].Path;
                            iData.RefType = RefTypes.Dependency;
                            iList.Add(iData);
                        }
                        else
                        {
                            if (tn.Parent.Enabled)
                            {
                                for (int j = 0; j < tn.Parent.chunkCount; j++)
                                {
                                    Ident iData = new Ident();
                                    iData.Description = tn.Name + " [" + j + "]";
                                    br.BaseStream.Position = tn.Parent.translation + ((j * tn.Parent.Size) + tn.Offset);
                                    iData.Offset = br.BaseStream.Position - map.tags.tagsList[map.tags.selectedIndex].MetaOffset;
                                    iData.Type = map.Reverse(new string(br.ReadChars(4)));
                                    iData.ID = br.ReadInt32();
                                    int tagIndex = map.tags.FindTagIndexByID(iData.ID);
                                    iData.Path = tagIndex == -1 ? "Nulled Out" : map.tags.tagsList[tagIndex].Path;
                                    iData.RefType = RefTypes.Dependency;
                                    iList.Add(iData);
                                }
                            }
                        }
                        break;
                    case NodeType.ID:
                        IDNode idn = (IDNode)map.entReader.Nodes[i];
                        if (idn.Parent == null)
                        {
                            Ident iData = new Ident();
                            iData.Description = idn.Name;
                            // A lone ID is recorded at the word before it, as ManualScan does.
                            iData.Offset = idn.Offset - 4;
                            br.BaseStream.Position = map.tags.tagsList[map.tags.selectedIndex].MetaOffset + idn.Offset;
                            iData.ID = br.ReadInt32();
                            int tagIndex = map.tags.FindTagIndexByID(iData.ID);
                            // An ID that matches no tag gets no type and the "Nulled Out" path.
                            iData.Type = tagIndex == -1 ? "" : map.tags.tagsList[tagIndex].Type;
                            iData.Path = tagIndex == -1 ? "Nulled Out" : map.tags.tagsList[tagIndex].Path;
                            iData.RefType = RefTypes.LoneID;
                            iList.Add(iData);
                        }
                        else
                        {
                            if (idn.Parent.Enabled)
                            {
                                for (int j = 0; j < idn.Parent.chunkCount; j++)
                                {
                                    Ident iData = new Ident();
                                    iData.Description = idn.Name + " [" + j + "]";
                                    br.BaseStream.Position = idn.Parent.translation + ((j * idn.Parent.Size) + idn.Offset);
                                    // Subtracting 4 keeps nested lone IDs in the same form as
                                    // top-level ones, which SwapIdent writes at Offset + 4.
                                    iData.Offset = br.BaseStream.Position - map.tags.tagsList[map.tags.selectedIndex].MetaOffset - 4;
                                    iData.ID = br.ReadInt32();
                                    int tagIndex = map.tags.FindTagIndexByID(iData.ID);
                                    iData.Type = tagIndex == -1 ? "" : map.tags.tagsList[tagIndex].Type;
                                    iData.Path = tagIndex == -1 ? "Nulled Out" : map.tags.tagsList[tagIndex].Path;
                                    iData.RefType = RefTypes.LoneID;
                                    iList.Add(iData);
                                }
                            }
                        }
                        break;
                    case NodeType.StringID:
                        StringIDNode sidn = (StringIDNode)map.entReader.Nodes[i];
                        if (sidn.Parent == null)
                        {
                            StringID sData = new StringID();
                            sData.Description = sidn.Name;
                            sData.Offset = sidn.Offset;
                            br.BaseStream.Position = map.tags.tagsList[map.tags.selectedIndex].MetaOffset + sData.Offset;
                            // Only the 2-byte index is read. Unlike ManualScan, index 0 is
                            // accepted and the length byte is not checked, while an index outside
                            // stringsList drops the entry.
                            sData.Index = br.ReadInt16();
                            if (sData.Index >= 0 && sData.Index < map.strings.stringsList.Length)
                            {
                                sData.Name = map.strings.stringsList[sData.Index];
                                sList.Add(sData);
                            }
                        }
                        else
                        {
                            if (sidn.Parent.Enabled)
                            {
                                for (int j = 0; j < sidn.Parent.chunkCount; j++)
                                {
                                    StringID sData = new StringID();
                                    sData.Description = sidn.Name + " [" + j + "]";
                                    br.BaseStream.Position = sidn.Parent.translation + ((j * sidn.Parent.Size) + sidn.Offset);
                                    sData.Offset = br.BaseStream.Position - map.tags.tagsList[map.tags.selectedIndex].MetaOffset;
                                    sData.Index = br.ReadInt16();
                                    if (sData.Index >= 0 && sData.Index < map.strings.stringsList.Length)
                                    {
                                        sData.Name = map.strings.stringsList[sData.Index];
                                        sList.Add(sData);
                                    }
                                }
                            }
                        }
                        break;
                }
                // Progress counts nodes, not bytes.
                map.UpdateProgress("Reading " + map.tags.tagsList[map.tags.selectedIndex].Path + "...", i);
            }
            br.Close();
            Scanned = true;
            map.EndProgress();
        }
        
        /// <summary>
        /// Returns one row per entry of the list that Filter chooses; any other Filter value gives
        /// an empty array.
        /// </summary>
        public System.Windows.Forms.ListViewItem[] LoadRefsIntoListviewItems()
        {
            List<ListViewItem> items = new List<ListViewItem>();
            switch (Filter)
            {
                case NodeType.Reflexive:
                    for (int i = 0; i < rList.Count; i++)
                        items.Add(MakeItem(rList[i].Description, rList[i].Offset.ToString(), rList[i].Translation.ToString(), rList[i].ChunkCount.ToString()));
                    break;
                case NodeType.ID:
                    for (int i = 0; i < iList.Count; i++)
                    {
                        string type = iList[i].Type;
                        // For a nulled reference whose type bytes are not a known tag type, the
                        // type column is left blank instead of showing those bytes.
                        if (iList[i].Path == "Nulled Out" && !map.tags.tagTypes.Contains(type))
                            type = "";
                        items.Add(MakeItem(iList[i].Description, iList[i].Offset.ToString(), type, iList[i].Path));
                    }
                    break;
                case NodeType.StringID:
                    // String rows show the string itself in the third column.
                    for (int i = 0; i < sList.Count; i++)
                        items.Add(MakeItem(sList[i].Description, sList[i].Offset.ToString(), sList[i].Name, null));
                    break;
            }
            return items.ToArray();
        }

        /// <summary>
        /// Fills the columns in order: the item text, then two subitems, then a third subitem
        /// unless txt4 is empty.
        /// </summary>
        public ListViewItem MakeItem(string txt1, string txt2, string txt3, string txt4)
        {
            ListViewItem lvi = new ListViewItem();
            lvi.Text = txt1;
            lvi.SubItems.Add(txt2);
            lvi.SubItems.Add(txt3);
            if (txt4 != string.Empty)
                lvi.SubItems.Add(txt4);
            return lvi;
        }

        /// <summary>
        /// Rewrites the tag reference at iList[index] in the map file to point at the tag with the
        /// given type and path. When no tag matches both, nothing is written, unless the path is
        /// "Nulled Out". iList itself is not updated, so a rescan is needed to see the change.
        /// </summary>
        public void SwapIdent(int index, string newTagType, string newTagPath)
        {
            BinaryWriter bw = new BinaryWriter(new FileStream(map.path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite));
            if (iList[index].RefType == RefTypes.Dependency)
            {
                bw.BaseStream.Position = map.tags.tagsList[map.tags.selectedIndex].MetaOffset + iList[index].Offset;
                char[] type = map.Reverse(newTagType).ToCharArray();
                // "Nulled Out" writes the type followed by -1, the same form the scans read back
                // as a nulled reference.
                if (newTagPath == "Nulled Out")
                {
                    bw.Write(type);
                    bw.Write(-1);
                }
                else
                {
                    for (int i = 0; i < map.tags.tagsList.Length; i++)
                    {
                        if (map.tags.tagsList[i].Type == newTagType && map.tags.tagsList[i].Path == newTagPath)
                        {
                            bw.Write(type);
                            bw.Write(map.tags.tagsList[i].Ident);
                            break;
                        }
                    }
                }
            }
            else if (iList[index].RefType == RefTypes.LoneID)
            {
                // The offset of a lone ID is the word before it, so the ID is written 4 bytes
                // further on and the word at Offset is left alone.
                bw.BaseStream.Position = map.tags.tagsList[map.tags.selectedIndex].MetaOffset + iList[index].Offset + 4;
                for (int i = 0; i < map.tags.tagsList.Length; i++)
                {
                    if (map.tags.tagsList[i].Type == newTagType && map.tags.tagsList[i].Path == newTagPath)
                    {
                        bw.Write(map.tags.tagsList[i].Ident);
                        break;
                    }
                }
            }
            bw.Close();
        }

        /// <summary>
        /// Writes a string ID in the same 4-byte form ManualScan recognises: the index as 2 bytes,
        /// a zero byte, and the length of that string as one byte.
        /// </summary>
        public void SwapString(int index, string newString, int newStringIndex)
        {
            BinaryWriter bw = new BinaryWriter(new FileStream(map.path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite));
            bw.BaseStream.Position = map.tags.tagsList[map.tags.selectedIndex].MetaOffset + map.refs.sList[index].Offset;
            bw.Write((short)newStringIndex);
            bw.Write((byte)0);
            // newStringIndex also indexes stringsList for the length byte, so it must be in range.
            bw.Write((byte)map.strings.stringsList[newStringIndex].Length);
            bw.Close();
        }

        #endregion
    }
}
