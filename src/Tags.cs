/*
 * Loads a map file's tag index and path table into memory, and edits both in place on disk. The
 * constructor reads fixed 16-byte index entries starting at map.index.offsetOfObjectIndex, then
 * reads null-terminated paths from map.header.fileTableOffset, pairing them by position. The
 * lookup, tree and string builders only read tagsList. WriteSelectedTag and DuplicateSelectedTag
 * reopen the file at map.path, rewrite its bytes, and update the shared map.header, map.index and
 * tagsList so that later calls see the new layout. Both writers act on selectedIndex, which must
 * name a valid entry before they are called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
namespace Dark
{
    public class Tags
    {
        /// <summary>
        /// Shared with the rest of the program. The writers change fields of map.header and
        /// map.index directly, so those in-memory values follow what was written to disk.
        /// </summary>
        public Map map;
        /// <summary>
        /// Position i in this array, the i-th 16-byte index entry and the i-th path in the file
        /// table all describe the same tag.
        /// </summary>
        public Tag[] tagsList;
        /// <summary>
        /// Holds each distinct type code once, sorted after loading. Grouping by tag type builds
        /// one tree node per entry here.
        /// </summary>
        public List<string> tagTypes = new List<string>();
        public SortTagsBy sortTagsBy;
        /// <summary>
        /// -1 means nothing is selected. Both writers index tagsList with this value, so with -1
        /// they throw.
        /// </summary>
        public int selectedIndex = -1;
        public Tags(Map map,BinaryReader br)
        {
            this.map = map;
            // The stream passed in must already be open on the same file that map describes. The
            // constructor assumes map.index and map.header are already filled in.
            br.BaseStream.Position = map.index.offsetOfObjectIndex;
            tagsList = new Tag[map.index.objectCount];
            tagTypes.Clear();
            for (int i = 0; i < map.index.objectCount; i++)
            {
                // The four stored chars go through map.Reverse before use. The writers reverse
                // them again when storing, so the bytes keep their on-disk order.
                string type = map.Reverse(new string(br.ReadChars(4)));

                if (!tagTypes.Contains(type))
                    tagTypes.Add(type);
                tagsList[i].Type = type;

                tagsList[i].Ident = br.ReadInt32();
                tagsList[i].RawMetaOffset = br.ReadInt32();
                // The raw value is a virtual address, and subtracting secondaryMagic gives a file
                // position. For example, raw 5000 with magic 1000 gives 4000.
                tagsList[i].MetaOffset = tagsList[i].RawMetaOffset - map.index.secondaryMagic;
                tagsList[i].MetaSize = br.ReadInt32();

            }
            // Only the type list is sorted; tagsList keeps file order, because the writers rely on
            // that order.
            tagTypes.Sort();
            br.BaseStream.Position = map.header.fileTableOffset;
            char c;
            for (int i = 0; i < map.index.objectCount; i++)
            {
                // PathOffset is the absolute file position of the path's first char. PathLength
                // excludes the terminator, so the next path starts at PathOffset + PathLength + 1.
                tagsList[i].PathOffset = (int)br.BaseStream.Position;
                //0 is the terminating char
                while ((c = br.ReadChar()) != '\0')
                    tagsList[i].Path += c;
                tagsList[i].PathLength = tagsList[i].Path.Length;
            }
        }
        /// <summary>
        /// Linear scan that returns the first entry whose Ident equals ID, or -1 when none does.
        /// </summary>
        public int FindTagIndexByID(int ID)
        {
            for (int i = 0; i < tagsList.Length; i++)
                if (tagsList[i].Ident == ID)
                    return i;
            return -1;
        }
        /// <summary>
        /// Both the type and the path must be equal as strings. DuplicateSelectedTag uses this to
        /// test whether a candidate name is already taken.
        /// </summary>
        public int FindTagIndexByTypeAndPath(string type,string path)
        {
            for (int i = 0; i < tagsList.Length; i++)
                if (tagsList[i].Type == type && tagsList[i].Path == path)
                    return i;
            return -1;
        }
        /// <summary>
        /// Builds root nodes for a TreeView. An empty tagType uses the grouping chosen by
        /// sortTagsBy; any other value gives a single root holding only the paths of that type.
        /// </summary>
        public TreeNode[] LoadTagsIntoTreenodes(string tagType)
        {
            if (tagType == string.Empty)
            {
                switch (sortTagsBy)
                {
                    // Image index 1 is used for group nodes and 2 for tag nodes. Tags appear under
                    // their type in index order.
                    case SortTagsBy.TagType:
                        TreeNode[] t = new TreeNode[tagTypes.Count];
                        for (int i = 0; i < tagTypes.Count; i++)
                        {
                            t[i] = new TreeNode(tagTypes[i], 1, 1);
                            for (int ii = 0; ii < tagsList.Length; ii++)
                                if (tagsList[ii].Type == tagTypes[i])
                                    t[i].Nodes.Add(string.Empty,tagsList[ii].Path, 2, 2);
                        }
                        return t;
                    case SortTagsBy.FolderHierarchy:
                        List<TreeNode> tn = new List<TreeNode>();
                        for (int i = 0; i < tagsList.Length; i++)
                        {
                            // Each backslash-separated segment becomes a level. For example, path
                            // a\b\c of type bitm yields root a, child b, and leaf c.bitm.
                            string[] tn_Split = tagsList[i].Path.Split('\\');
                            if (tn_Split.Length==1)
                                tn.Add(new TreeNode(tn_Split[0] + '.' + tagsList[i].Type, 2, 2));
                            else
                            {
                                // Folders are matched by node text, so every path that shares a
                                // first segment ends up under one root node.
                                TreeNode parent_t = null;
                                foreach (TreeNode t_ in tn)
                                    if (t_.Text == tn_Split[0])
                                    {
                                        parent_t = t_;
                                        break;
                                    }
                                if (parent_t == null)
                                {
                                    parent_t = new TreeNode(tn_Split[0], 1, 1);
                                    tn.Add(parent_t);
                                }
                                // Only the middle segments are walked here; the last segment is
                                // reserved for the leaf. Missing folders are created, so the tree
                                // is built in a single pass.
                                for (int ii = 1; ii < tn_Split.Length - 1; ii++)
                                {
                                    bool hasFound = false;
                                    foreach (TreeNode t_ in parent_t.Nodes)
                                        if (t_.Text == tn_Split[ii])
                                        {
                                            parent_t = t_;
                                            hasFound = true;
                                            break;
                                        }
                                    if (!hasFound)
                                        parent_t = parent_t.Nodes.Add(string.Empty,tn_Split[ii], 1, 1);
                                }
                                parent_t.Nodes.Add(string.Empty,tn_Split[tn_Split.Length - 1] + '.' + tagsList[i].Type, 2, 2);
                            }
                        }
                        return tn.ToArray();
                    // Any other sortTagsBy value returns null, so callers must handle that case.
                    default:
                        return null;
                }
            }
            else
            {
                // This branch adds plain nodes without image indices, showing the full path
                // instead of a folder split.
                TreeNode[] t = new TreeNode[1];
                t[0] = new TreeNode(tagType);
                for (int i = 0; i < tagsList.Length; i++)
                    if (tagsList[i].Type == tagType)
                        t[0].Nodes.Add(tagsList[i].Path);
                return t;
            }
        }
        /// <summary>
        /// An empty type returns every path in index order; any other type returns only the paths
        /// of that type, in the same order.
        /// </summary>
        public string[] LoadTagsFromTypeIntoStrings(string type)
        {
            if (type == string.Empty)
            {
                string[] as_s = new string[tagsList.Length];
                for (int i = 0; i < tagsList.Length; i++)
                    as_s[i] = tagsList[i].Path;
                return as_s;
            }
            else
            {
                List<string> t = new List<string>();
                for (int i = 0; i < tagsList.Length; i++)
                    if (tagsList[i].Type == type)
                        t.Add(tagsList[i].Path);
                return t.ToArray();
            }
        }
        /// <summary>
        /// Writes the selected entry back to its index slot and writes its path to the file table.
        /// When the path length has changed, it moves everything after the path and shifts every
        /// offset that points past the file table.
        /// </summary>
        public void WriteSelectedTag()
        {
            FileStream fs = new FileStream(map.path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            BinaryWriter bw = new BinaryWriter(fs);
            // Entries are 16 bytes each, so index 3 is written at offsetOfObjectIndex + 48. The
            // field order matches the read order in the constructor.
            bw.BaseStream.Position = map.index.offsetOfObjectIndex + selectedIndex * 16;
            bw.Write(map.Reverse(tagsList[selectedIndex].Type).ToCharArray());
            bw.Write(tagsList[selectedIndex].Ident);
            bw.Write(tagsList[selectedIndex].RawMetaOffset);
            bw.Write(tagsList[selectedIndex].MetaSize);

            // When the length is the same, the new chars overwrite the old ones in place, and the
            // existing terminator stays where it is.
            if (tagsList[selectedIndex].Path.Length == tagsList[selectedIndex].PathLength)
            {
                bw.BaseStream.Position = tagsList[selectedIndex].PathOffset;
                bw.Write(tagsList[selectedIndex].Path.ToCharArray());
            }
            else
            {
                // This reader shares the writer's stream, so reads and writes below move the same
                // position.
                BinaryReader br = new BinaryReader(bw.BaseStream);

                //read the tagsList which are after the branch path
                br.BaseStream.Position = tagsList[selectedIndex].PathOffset + tagsList[selectedIndex].PathLength;
                // The bytes copied here start at the selected path's old terminator and run to the
                // end of the table data. Writing them right after the new path therefore restores
                // the terminator and all later paths.
                byte[] postFilePath = br.ReadBytes((map.header.fileTableOffset + map.header.fileTableSize) - (int)br.BaseStream.Position);

                //readthetagsoffset
                int oldIndexGap = map.header.fileTableIndexOffset - (int)br.BaseStream.Position;
                br.BaseStream.Position = map.header.fileTableIndexOffset;
                // Everything from the old path index to the end of the file is held in memory and
                // written back after the new padding.
                byte[] pathIndexToEnd = br.ReadBytes((int)(br.BaseStream.Length - br.BaseStream.Position));
                bw.BaseStream.Position = tagsList[selectedIndex].PathOffset;
                bw.Write(tagsList[selectedIndex].Path.ToCharArray());
                bw.Write(postFilePath);

                // This value is negative when the path got shorter, and every later PathOffset
                // then moves back by that amount.
                int fileTableAddends = tagsList[selectedIndex].Path.Length - tagsList[selectedIndex].PathLength;
                // From here on PathLength matches the path now on disk, and the later paths'
                // offsets match where they moved.
                tagsList[selectedIndex].PathLength = tagsList[selectedIndex].Path.Length;
                for (int i = selectedIndex + 1; i < tagsList.Length; i++)
                    tagsList[i].PathOffset += fileTableAddends;

                // The header field at offset 712 receives the new table size; the in-memory header
                // is updated by the same expression.
                bw.BaseStream.Position = 712;
                bw.Write(map.header.fileTableSize += fileTableAddends);

                // Padding is computed from the table size, not the absolute position. For example,
                // a size of 1030 gives 1030 % 512 = 6, so 506 bytes of padding.
                int fileTablePaddingOffset = 512 - (map.header.fileTableSize % 512);
                bw.BaseStream.Position = map.header.fileTableOffset + map.header.fileTableSize;
                if (fileTablePaddingOffset == 512)
                {
                    map.header.fileTableIndexOffset = (int)bw.BaseStream.Position;
                    fileTablePaddingOffset = 0;
                    bw.Write(pathIndexToEnd);
                }
                else
                {
                    byte[] padding = new byte[fileTablePaddingOffset];
                    bw.Write(padding);
                    map.header.fileTableIndexOffset = (int)bw.BaseStream.Position;
                    bw.Write(pathIndexToEnd);
                }
                // The net shift of everything after the file table is the path growth plus the new
                // padding, minus the old gap. That gap (oldIndexGap) is measured from the end of
                // the old table data to the old index offset.
                fileTableAddends += fileTablePaddingOffset;
                // Worked example: old size 1000 with gap 24 puts the index at +1024; growing the
                // path by 30 gives padding 506 and an index at +1536, so the shift is 30 + 506 -
                // 24 = 512.
                fileTableAddends -= oldIndexGap;

                //write fileTableIndex
                bw.BaseStream.Position = 716;
                bw.Write(map.header.fileTableIndexOffset);
                //this code writes the offsets for the next tagsList after the tag who's path was extended
                if (selectedIndex != tagsList.Length - 1)
                {
                    // Each path index entry is a 4-byte offset. Reading the selected one leaves
                    // the shared stream on the next entry, so each write fills the following slot;
                    // an entry of 100 after a path of length 10 becomes 111.
                    br.BaseStream.Position = map.header.fileTableIndexOffset + selectedIndex * 4;
                    int pathOffset = br.ReadInt32();
                    for (int i = selectedIndex; i < tagsList.Length - 1; i++)
                    {
                        pathOffset += tagsList[i].PathLength + 1;
                        bw.Write(pathOffset);
                    }
                }
                // The steps below run only when data after the file table has actually moved.
                if (fileTableAddends != 0)
                {
                    bw.BaseStream.Position = 16;
                    bw.Write(map.header.indexOffset += fileTableAddends);

                    map.header.metaStart += fileTableAddends;

                    br.BaseStream.Position = 344;
                    bw.Write(map.header.strangeFileStringsOffset += fileTableAddends);

                    // Because file position equals raw minus magic, lowering each magic by the
                    // shift moves every unchanged raw pointer onto the moved data.
                    map.index.primaryMagic -= fileTableAddends;
                    map.index.offsetOfObjectIndex += fileTableAddends;
                    map.index.secondaryMagic -= fileTableAddends;

                    // tagsList[0].MetaOffset has not been shifted yet, so the shift is added here.
                    // The block holds 8 records, 28 bytes apart, with two offsets at +8 in each.
                    int tag_General_Offset = tagsList[0].MetaOffset + 400 + fileTableAddends;
                    Lang[] lang = new Lang[8];
                    // All 8 records are read before any is written, and each record keeps its own
                    // position so it can be written back in place.
                    for (int i = 0; i < 8; i++)
                    {
                        br.BaseStream.Position = tag_General_Offset + 28 * i + 8;
                        lang[i].indexPointerOffset = br.BaseStream.Position;
                        lang[i].indexOffset = br.ReadInt32() + fileTableAddends;
                        lang[i].tableOffset = br.ReadInt32() + fileTableAddends;
                    }
                    for (int i = 0; i < 8; i++)
                    {
                        bw.BaseStream.Position = lang[i].indexPointerOffset;
                        bw.Write(lang[i].indexOffset);
                        bw.Write(lang[i].tableOffset);
                    }
                    //fix bitmap paths
                    #region fix bitmap paths
                    List<int> bitmapNumberKeys = new List<int>();
                    // For each bitm tag, the count sits at meta +68 and a pointer follows it; that
                    // pointer is converted with the already-lowered secondaryMagic.
                    for (int i = 0; i < tagsList.Length; i++)
                        if (tagsList[i].Type == "bitm")
                            bitmapNumberKeys.Add(i);
                    for (int i = 0; i < bitmapNumberKeys.Count; i++)
                    {
                        br.BaseStream.Position = tagsList[bitmapNumberKeys[i]].MetaOffset + 68 + fileTableAddends;
                        int count = br.ReadInt32();
                        int paddress = br.ReadInt32() - map.index.secondaryMagic;
                        for (int ii = 0; ii < count; ii++)
                        {
                            for (int iii = 0; iii < 6; iii++)
                            {
                                // Elements are 116 bytes apart, with up to six 4-byte offsets
                                // starting at +28. An offset of -1 ends the list for that element.
                                int curIndex = paddress + ii * 116 + 28 + iii * 4;
                                br.BaseStream.Position = curIndex;
                                int offset = br.ReadInt32();

                                if (offset == -1)
                                    break;
                                RawLocations rled = RawLocations.Internal;
                                // Only offsets that ParseSPointer reports as Internal are shifted,
                                // and the value written is the offset as ParseSPointer left it.
                                map.rawData.ParseSPointer(ref offset, ref rled);
                                if (rled == RawLocations.Internal)
                                {
                                    bw.BaseStream.Position = curIndex;
                                    bw.Write(offset + fileTableAddends);
                                }
                            }
                        }
                    }
                    #endregion

                    #region fix offsets
                    //tag meta offsets 
                    for (int i = 0; i < tagsList.Length; i++)
                    {
                        // sbsp and ltmp entries keep their MetaOffset; every other tag moves by
                        // the shift.
                        if (tagsList[i].Type == "sbsp" || tagsList[i].Type == "ltmp")
                            continue;
                        tagsList[i].MetaOffset += fileTableAddends;
                    }
                    //seek to the end of the last tag
                    bw.BaseStream.Position = tagsList[tagsList.Length - 1].MetaOffset + tagsList[tagsList.Length - 1].MetaSize;
                    //it calculates an adder of 512 or 1024
                    //and then finds the next address that is at 512 or 1024
                    fileTablePaddingOffset = 512 - ((int)bw.BaseStream.Position % 512);
                    // The end is 512-aligned and at least 1024 bytes past the last meta. For
                    // example, position 10000 gives 240 + 1024, ending at 11264.
                    fileTablePaddingOffset += (fileTablePaddingOffset == 512) ? 512 : 1024;
                    int maxOffset = (int)bw.BaseStream.Position + fileTablePaddingOffset;
                    while (bw.BaseStream.Position < maxOffset)
                    {
                        bw.Write((byte)205);
                    }
                    // SetLength cuts off or extends the file to exactly the padded end, and that
                    // end is then stored at header offset 8.
                    bw.BaseStream.SetLength(maxOffset);

                    bw.BaseStream.Position = 8;
                    bw.Write(maxOffset);
                    #endregion
                }
                br.Close();
            }
            bw.Close();
        }
        /// <summary>
        /// Copies the selected tag's meta and path into a new tag that takes the second-to-last
        /// slot, while the old last tag moves to the end. The file tail is rebuilt from a buffer of
        /// everything after the path index. Header fields, index entries and pointers are shifted
        /// to match, and the new tag is returned.
        /// </summary>
        public Tag DuplicateSelectedTag()
        {
            FileStream fs = new FileStream(map.path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            BinaryReader br = new BinaryReader(fs);
            BinaryWriter bw = new BinaryWriter(fs);

            int lastTagIndex = tagsList.Length - 1;
            Tag selectedTag = map.tags.tagsList[map.tags.selectedIndex];
            Tag newTag = new Tag();

            //read the given tag to duplicate
            br.BaseStream.Position = selectedTag.MetaOffset;
            // The source meta is read before anything is written, so later moves cannot alter the
            // copy.
            byte[] tagMeta = br.ReadBytes(selectedTag.MetaSize);
            newTag.MetaSize = selectedTag.MetaSize;

            //get the start of traildat
            br.BaseStream.Position = tagsList[0].MetaOffset + 408;
            // The value read at tagsList[0].MetaOffset + 408 marks where the data that follows the
            // path index begins, and the chunk copies below start from it.
            int offsetOfSecondTable = br.ReadInt32();
            br.BaseStream.Position = map.header.fileTableIndexOffset;
            // fileTableIndexStart is the file offset where fileTableIndex starts, so any file
            // offset minus fileTableIndexStart indexes into that buffer.
            int fileTableIndexStart = (int)br.BaseStream.Position;
            byte[] fileTableIndex = br.ReadBytes((int)br.BaseStream.Length - fileTableIndexStart);

            // This is the old padding between the last path's terminator and the path index.
            int differenceOfIndexOffset = map.header.fileTableIndexOffset -
                (tagsList[lastTagIndex].PathOffset + tagsList[lastTagIndex].PathLength + 1);

            // The new path is written where the last tag's path was, and the last path is written
            // again after it. This matches the final array swap, which puts the new tag at
            // lastTagIndex.
            bw.BaseStream.Position = tagsList[lastTagIndex].PathOffset;
            newTag.Type = selectedTag.Type;
            newTag.Path = selectedTag.Path;
            //make the new path not the same if the path already exists
            int fileNameRenameNumber = 2;
            // Numbers are appended until the type and path are unused. For example, x becomes x2,
            // and then x3 if x2 is taken.
            while (FindTagIndexByTypeAndPath(newTag.Type, newTag.Path) != -1)
                newTag.Path = selectedTag.Path + fileNameRenameNumber++;

            newTag.PathLength = newTag.Path.Length;
            newTag.PathOffset = (int)bw.BaseStream.Position;
            bw.Write(newTag.Path.ToCharArray());
            bw.Write((byte)0);

            // This offset is relative to fileTableOffset and becomes the extra path index entry
            // for the moved last tag.
            int lastPathIndexOffset = (int)bw.BaseStream.Position - map.header.fileTableOffset;
            tagsList[lastTagIndex].PathOffset = (int)bw.BaseStream.Position;
            bw.Write(tagsList[lastTagIndex].Path.ToCharArray());
            bw.Write((byte)0);

            // The shift of the path index is the path growth plus the new padding minus the old
            // padding.
            int addend = newTag.PathLength + 1;
            map.header.fileTableSize += addend;
            map.header.fileTableCount++;
            int paddingOffset = 512 - (map.header.fileTableSize % 512);
            if (paddingOffset == 512)
                paddingOffset = 0;
            else
            {
                byte[] padding = new byte[paddingOffset];
                bw.Write(padding);
            }

            addend += paddingOffset;
            addend -= differenceOfIndexOffset;

            //cache indexes
            map.header.fileTableIndexOffset = (int)bw.BaseStream.Position;
            int chunkStart = 0;
            int chunkLength = (tagsList.Length * 4);
            // The old entries are copied unchanged. Entry lastTagIndex still points at the old
            // last-path slot, which now holds the new path.
            bw.Write(fileTableIndex, chunkStart, chunkLength);

            // Here this is the gap between the end of the old path index and the data that follows
            // it.
            differenceOfIndexOffset = offsetOfSecondTable - (fileTableIndexStart + chunkLength);

            bw.Write(lastPathIndexOffset);
            addend += 4;
            #region padding
            // The path index is padded to 512 by its own length, which now includes the added
            // 4-byte entry.
            paddingOffset = 512 - ((chunkLength + 4) % 512);
            if (paddingOffset == 512)
                paddingOffset = 0;
            else
            {
                byte[] padding = new byte[paddingOffset];
                bw.Write(padding);
            }
            addend += paddingOffset;
            #endregion
            addend -= differenceOfIndexOffset;
            int lastindexaddend = addend;
            // chunkStart and chunkLength are the start and length of each chunk within
            // fileTableIndex. Each chunk is copied, then the matching header pointer is set to
            // where it now begins.
            chunkStart = chunkLength + differenceOfIndexOffset;
            // Each chunk runs from chunkStart up to the next header offset, so those header values
            // must still hold their old file positions when read here.
            chunkLength = map.header.strangeFileStringsOffset - (fileTableIndexStart + chunkStart);
            bw.Write(fileTableIndex, chunkStart, chunkLength);

            map.header.strangeFileStringsOffset = (int)bw.BaseStream.Position;
            chunkStart += chunkLength;
            chunkLength = map.header.indexOffset - (fileTableIndexStart + chunkStart);
            bw.Write(fileTableIndex, chunkStart, chunkLength);
            map.header.indexOffset = (int)bw.BaseStream.Position;
            chunkStart += chunkLength;
            chunkLength = map.index.offsetOfObjectIndex - (fileTableIndexStart + chunkStart);
            bw.Write(fileTableIndex, chunkStart, chunkLength);
            map.index.offsetOfObjectIndex = (int)bw.BaseStream.Position;
            chunkStart += chunkLength;
            // All index entries except the old last one are copied; the new entry and the moved
            // last entry are written after them.
            chunkLength = (map.tags.tagsList.Length - 1) * 16;
            //index tags
            bw.Write(fileTableIndex, chunkStart, chunkLength);

            bw.Write(map.Reverse(newTag.Type).ToCharArray());
            // The new tag takes the last tag's ident, raw offset and meta position, so its meta
            // goes where the last tag's meta was.
            bw.Write(newTag.Ident = tagsList[lastTagIndex].Ident);
            bw.Write(newTag.RawMetaOffset = tagsList[lastTagIndex].RawMetaOffset);
            newTag.MetaOffset = tagsList[lastTagIndex].MetaOffset;
            bw.Write(newTag.MetaSize);
            addend += 16;
            bw.Write(map.Reverse(tagsList[lastTagIndex].Type).ToCharArray());
            // The moved last entry gets a new ident, and its raw and file offsets grow by the
            // copied meta size.
            bw.Write(tagsList[lastTagIndex].Ident + 65537);
            bw.Write(tagsList[lastTagIndex].RawMetaOffset += newTag.MetaSize);
            tagsList[lastTagIndex].MetaOffset += newTag.MetaSize;
            bw.Write(tagsList[lastTagIndex].MetaSize);

            differenceOfIndexOffset = ((int)bw.BaseStream.Position - map.header.indexOffset);
            // If the grown index still fits within indexSize, the extra 16 bytes do not move later
            // data. The copy then skips the old last entry plus 16 bytes of slack. Otherwise the
            // index grows by the new entry and only the old last entry is skipped.
            if (differenceOfIndexOffset <= map.header.indexSize)
            {
                addend -= 16;
                chunkStart += chunkLength + 16 + 16;
            }
            else
            {
                chunkStart += chunkLength + 16;
                map.header.indexSize += 16;
            }

            //da new meta
            map.header.metaStart += addend;
            // newTag.MetaOffset is still an old file position, so subtracting fileTableIndexStart
            // gives the matching index into the buffer.
            chunkLength = newTag.MetaOffset - (fileTableIndexStart + chunkStart);
            bw.Write(fileTableIndex, chunkStart, chunkLength);
            bw.Write(tagMeta);

            //write the dup'd meta
            chunkStart += chunkLength;
            // The old last tag's meta is copied right after the duplicate, which matches the
            // MetaSize already added to its offsets.
            chunkLength = tagsList[lastTagIndex].MetaSize;
            bw.Write(fileTableIndex, chunkStart, chunkLength);

            // Same padding rule as in WriteSelectedTag: the end is 512-aligned and at least 1024
            // bytes past the data, and it is filled with byte 205.
            paddingOffset = 512 - ((int)bw.BaseStream.Position % 512);
            paddingOffset += (paddingOffset == 512) ? 512 : 1024;
            int end = (int)bw.BaseStream.Position + paddingOffset;
            while (bw.BaseStream.Position < end)
            {
                bw.Write((byte)205);
            }
            bw.BaseStream.SetLength(end);

            bw.BaseStream.Position = 8;
            bw.Write(end);

            // Writing continues in sequence, so indexOffset, indexSize, metaSize and nonRawSize
            // land at header offsets 16, 20, 24 and 28.
            bw.BaseStream.Position = 16;
            bw.Write(map.header.indexOffset);
            bw.Write(map.header.indexSize);

            // The difference between the padded end and the old meta end is added to both size
            // fields.
            int moreAddend = end - map.header.metaStart - map.header.metaSize;
            bw.Write(map.header.metaSize += moreAddend);
            bw.Write(map.header.nonRawSize += moreAddend);

            // Offsets 704, 712 and 716 hold the count, size and path index offset; 708 is skipped.
            bw.BaseStream.Position = 704;
            bw.Write(map.header.fileTableCount);
            bw.BaseStream.Position += 4;
            bw.Write(map.header.fileTableSize);
            bw.Write(map.header.fileTableIndexOffset);

            bw.BaseStream.Position = map.header.indexOffset + 24;
            bw.Write(map.index.objectCount += 1);

            //fix the stupid magics
            br.BaseStream.Position = tagsList[lastTagIndex].MetaOffset + addend + 4;
            // In-memory offsets have not been shifted by addend yet, so addend is added here.
            // Words that point into the last tag's old range move by the duplicate's size; after a
            // match the next word is skipped, and i advances with it.
            for (int i = 4; i < tagsList[lastTagIndex].MetaSize; i += 4)
            {
                int curMagic = br.ReadInt32();
                int virtualMagic = curMagic - map.index.secondaryMagic;
                if (virtualMagic >= newTag.MetaOffset && virtualMagic <= newTag.MetaOffset + tagsList[lastTagIndex].MetaSize)
                {
                    bw.BaseStream.Position -= 4;
                    bw.Write(curMagic + newTag.MetaSize);
                    bw.BaseStream.Position += 4;
                    i += 4;
                }
            }

            br.BaseStream.Position = newTag.MetaOffset + addend + 4;
            // The duplicate's pointers into the source range move by this distance. For example,
            // source 4000 and copy 9000 turn a pointer to 4100 into 9100.
            int orig_dif = newTag.MetaOffset - selectedTag.MetaOffset;
            for (int i = 4; i < newTag.MetaSize; i += 4)
            {
                int curMagic = br.ReadInt32();
                int virtualMagic = curMagic - map.index.secondaryMagic;
                if (virtualMagic >= selectedTag.MetaOffset && virtualMagic <= selectedTag.MetaOffset + newTag.MetaSize)
                {
                    bw.BaseStream.Position -= 4;
                    bw.Write(curMagic + orig_dif);
                    bw.BaseStream.Position += 4;
                    i += 4;
                }
            }
            // lastindexaddend is the shift of the data after the path index; pointers that stay
            // inside their own tag are moved by it.
            if (lastindexaddend != 0)
            {
                for (int i = 0; i < map.tags.tagsList.Length; i++)
                {
                    if (map.tags.tagsList[i].Type == "sbsp" || map.tags.tagsList[i].Type == "ltmp")
                        continue;
                    br.BaseStream.Position = map.tags.tagsList[i].MetaOffset + addend + 4;
                    for (int ii = 4; ii < map.tags.tagsList[i].MetaSize; ii += 4)
                    {
                        int curMagic = br.ReadInt32();
                        int virtualMagic = curMagic - map.index.secondaryMagic;
                        if (virtualMagic >= map.tags.tagsList[i].MetaOffset && virtualMagic <= map.tags.tagsList[i].MetaOffset + map.tags.tagsList[i].MetaSize)
                        {
                            bw.BaseStream.Position -= 4;
                            bw.Write(curMagic + lastindexaddend);
                            bw.BaseStream.Position += 4;
                            ii += 4;
                        }
                    }
                }
                br.BaseStream.Position = newTag.MetaOffset + addend + 4;
                for (int i = 4; i < newTag.MetaSize; i += 4)
                {
                    int curMagic = br.ReadInt32();
                    int virtualMagic = curMagic - map.index.secondaryMagic;
                    if (virtualMagic >= newTag.MetaOffset && virtualMagic <= newTag.MetaOffset + newTag.MetaSize)
                    {
                        bw.BaseStream.Position -= 4;
                        bw.Write(curMagic + lastindexaddend);
                        bw.BaseStream.Position += 4;
                        i += 4;
                    }
                }
            }
            // After this step the in-memory MetaOffsets match the file, so the later steps no
            // longer add addend.
            if (addend != 0)
            {
                for (int i = 0; i < tagsList.Length; i++)
                {
                    if (tagsList[i].Type == "sbsp" ||
                        tagsList[i].Type == "ltmp")
                        continue;
                    tagsList[i].MetaOffset += addend;
                }
                newTag.MetaOffset += addend;
            }

            if (lastindexaddend != 0)
            {
                // Same language block as in WriteSelectedTag, read at its now-updated position.
                int tag_General_Offset = tagsList[0].MetaOffset + 400;
                Lang[] lang = new Lang[8];
                for (int i = 0; i < 8; i++)
                {
                    br.BaseStream.Position = tag_General_Offset + 28 * i + 8;
                    lang[i].indexPointerOffset = br.BaseStream.Position;
                    lang[i].indexOffset = br.ReadInt32() + lastindexaddend;
                    lang[i].tableOffset = br.ReadInt32() + lastindexaddend;
                }
                for (int i = 0; i < 8; i++)
                {
                    bw.BaseStream.Position = lang[i].indexPointerOffset;
                    bw.Write(lang[i].indexOffset);
                    bw.Write(lang[i].tableOffset);
                }
            }
            if (lastindexaddend != 0)
            {
                // The offset was set where the strange file strings were copied to.
                bw.BaseStream.Position = 344;
                bw.Write(map.header.strangeFileStringsOffset);

                #region fix bitmap paths
                List<int> bitmapNumberKeys = new List<int>();
                for (int i = 0; i < tagsList.Length; i++)
                    if (tagsList[i].Type == "bitm")
                        bitmapNumberKeys.Add(i);
                for (int i = 0; i < bitmapNumberKeys.Count; i++)
                {
                    br.BaseStream.Position = tagsList[bitmapNumberKeys[i]].MetaOffset + 68;
                    int count = br.ReadInt32();
                    int paddress = br.ReadInt32() - map.index.secondaryMagic;
                    for (int ii = 0; ii < count; ii++)
                    {
                        for (int iii = 0; iii < 6; iii++)
                        {
                            int curIndex = paddress + ii * 116 + 28 + iii * 4;
                            br.BaseStream.Position = curIndex;
                            int offset = br.ReadInt32();

                            if (offset == -1)
                                break;
                            RawLocations rled = RawLocations.Internal;
                            map.rawData.ParseSPointer(ref offset, ref rled);
                            if (rled == RawLocations.Internal)
                            {
                                bw.BaseStream.Position = curIndex;
                                bw.Write(offset + lastindexaddend);
                            }
                        }
                    }
                }
                #endregion

                #region write rawlocations
                // This rewrites the raw meta offset at +8 of each index entry, stepping 16 bytes
                // per entry and leaving sbsp and ltmp entries untouched, then the duplicate's and
                // the moved last tag's.
                bw.BaseStream.Position = map.index.offsetOfObjectIndex + 8;
                // Only entries before the last tag are visited here; the entry at lastTagIndex,
                // now the duplicate, and the moved last entry are written after the loop.
                for (int i = 0; i < tagsList.Length - 1; i++)
                {
                    if (map.tags.tagsList[i].Type == "sbsp" ||
                        map.tags.tagsList[i].Type == "ltmp")
                        bw.BaseStream.Position += 16;
                    else
                    {
                        bw.Write(map.tags.tagsList[i].RawMetaOffset += lastindexaddend);
                        bw.BaseStream.Position += 12;
                    }
                }
                bw.Write(newTag.RawMetaOffset += lastindexaddend);
                bw.BaseStream.Position += 12;
                bw.Write(tagsList[lastTagIndex].RawMetaOffset += lastindexaddend);
                #endregion
            }
            // This must equal the ident written into the moved last entry earlier. It is stored at
            // tagsList[0].MetaOffset + 756 and replaces every matching word in the last tag's
            // meta.
            int newTagIdent = tagsList[lastTagIndex].Ident + 65537;
            //write globals fixarino
            bw.BaseStream.Position = tagsList[0].MetaOffset + 756;
            bw.Write(newTagIdent);
            br.BaseStream.Position = tagsList[lastTagIndex].MetaOffset;
            for (int i = 0; i < tagsList[lastTagIndex].MetaSize; i += 4)
            {
                // The reader and writer share one stream, so stepping back 4 overwrites exactly
                // the word just read.
                if (br.ReadInt32() == tagsList[lastTagIndex].Ident)
                {
                    bw.BaseStream.Position -= 4;
                    bw.Write(newTagIdent);
                }
            }
            tagsList[lastTagIndex].Ident = newTagIdent;
            bw.Close();
            br.Close();

            // The array grows by one: the moved last tag goes to the end and the duplicate takes
            // its slot, matching the order in the file.
            Array.Resize(ref tagsList, tagsList.Length + 1);
            tagsList[tagsList.Length - 1] = tagsList[lastTagIndex];
            tagsList[lastTagIndex] = newTag;
            return newTag;
        }
    }
}
