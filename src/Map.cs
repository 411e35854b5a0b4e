/*
 * Holds the path of an open map file, the objects built from its sections, and the status-bar
 * controls used to report progress. Load creates the helper objects that take the Map, then reads
 * the header, index, tags, sbsp and strings, in that order, from one shared reader and closes it.
 * TagInjector edits the file in place. It inserts a new tag's file-table path, index entry and
 * meta just before the last tag, then patches the header fields, pointers and raw offsets that
 * move, updating several in-memory header and index values as it goes. The other file methods
 * reopen the file at path on each call.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.IO.Compression;

namespace Dark
{
    public class Map
    {
        /// <summary>
        /// The file on disk; each method that reads or writes it opens its own stream on this path.
        /// </summary>
        public string path;
        public Header header;
        public Index index;
        public Tags tags;
        public Sbsp sbsp;
        public Strings strings;
        public References refs;
        public RawData rawData;
        public BitmapSpecific bitm;
        public LightMapSpecific ltmp;
        public UnicodeSpecific unic;
        public SoundSpecific snd_;
        public ThreeD mode;
        public EntReader entReader;

        //Components
        public ToolStripProgressBar ProgressBar;
        public ToolStripStatusLabel ProgressLabel;

        public Map(ToolStripProgressBar progbar, ToolStripStatusLabel proglabel)
        {
            this.ProgressBar = progbar;
            this.ProgressLabel = proglabel;
        }

        /// <summary>
        /// The helpers are created before the section readers, so they already exist when the
        /// header, index, tags, sbsp and strings constructors receive this Map.
        /// </summary>
        public void Load(string mpath)
        {
            this.path = mpath;

            StartProgress(6);
            BinaryReader br = new BinaryReader(new FileStream(this.path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite));

            //Classes that needed to be instantiated
            UpdateProgress("Initializing...", 1);
            this.refs = new References(this);
            this.rawData = new RawData(this);
            this.ltmp = new LightMapSpecific(this);
            this.bitm = new BitmapSpecific(this);
            this.unic = new UnicodeSpecific(this);
            this.snd_ = new SoundSpecific(this);
            this.mode = new ThreeD(this);
            this.entReader = new EntReader(this);

            UpdateProgress("Reading Header...", 1);
            this.header = new Header(this, br);

            UpdateProgress("Reading Index...", 2);
            this.index = new Index(this, br);

            UpdateProgress("Reading Tags...", 3);
            this.tags = new Tags(this, br);

            UpdateProgress("Reading Sbsp...", 3);
            this.sbsp = new Sbsp(this, br);

            UpdateProgress("Reading Strings...", 4);
            this.strings = new Strings(this, br);

            br.Close();
        }

        /// <summary>
        /// Type codes are stored with their four characters in reverse order. TagInjector uses this
        /// to turn a type such as "bitm" into "mtib" and back.
        /// </summary>
        public string Reverse(string str)
        {
            char[] temp1 = str.ToCharArray();
            Array.Reverse(temp1);
            return new string(temp1);
        }

        /// <summary>
        /// The new tag takes over the last tag's ident, index slot and meta position, and the last
        /// tag moves after it with an ident 65537 (0x00010001) higher, one more in each 16-bit half
        /// when no carry occurs. Reader and writer share one FileStream, so after a read a
        /// following write, or a Position -= step, overwrites the value just read. Each insertion
        /// reads the whole rest of the file into memory and writes it back after the new bytes. The
        /// last tag's new place is computed from tag.MetaSize while metaBytes.Length bytes are
        /// inserted, so the two must be equal.
        /// </summary>
        public void TagInjector(Tag tag, byte[] metaBytes)
        {
            FileStream fs = new FileStream(this.path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            BinaryWriter bw = new BinaryWriter(fs);
            BinaryReader br = new BinaryReader(fs);
            Tag lastTag = this.tags.tagsList[this.tags.tagsList.Length - 1];
            tag.Ident = lastTag.Ident;
            lastTag.Ident += 65537;

            // The file-table index holds one 4-byte offset per path. Its last entry, read back
            // after stepping 4 bytes, is the offset of the last tag's path within the file table.
            br.BaseStream.Position = this.header.fileTableIndexOffset;
            byte[] afterFileTableIndxOffset = br.ReadBytes(this.header.fileTableCount * 4);
            br.BaseStream.Position -= 4;
            int originalFileTableIndxOffset = br.ReadInt32();
            byte[] afterOrigFileTableIndxofs = br.ReadBytes((int)(br.BaseStream.Length - br.BaseStream.Position));

            br.BaseStream.Position = this.header.fileTableOffset + originalFileTableIndxOffset;
            byte[] afterImportantFilePath = br.ReadBytes(this.header.fileTableIndexOffset - (int)br.BaseStream.Position);

            // The new path and its NUL are written where the last path began. The old last path,
            // the index and the rest of the file follow, and a new final index entry points past
            // the new path. Example: a 10-character path pushes the old last path 11 bytes later,
            // so its entry becomes the old offset + 11.
            bw.BaseStream.Position = this.header.fileTableOffset + originalFileTableIndxOffset;
            bw.Write(tag.Path.ToCharArray());
            bw.Write((byte)0x0);
            bw.Write(afterImportantFilePath);
            bw.Write(afterFileTableIndxOffset);
            bw.Write(originalFileTableIndxOffset + tag.Path.Length + 1);
            bw.Write(afterOrigFileTableIndxofs);

            //Values for offsets required for tagItems
            int sizeIncrease = tag.Path.Length + 1 + 4;

            //header
            this.header.filesize += (sizeIncrease) + 16 + metaBytes.Length;
            // sizeIncrease counts the bytes inserted so far: the path, its NUL and one 4-byte
            // table-index entry, so a 10-character path gives 15. The file grows further by a
            // 16-byte index entry and the meta.
            bw.BaseStream.Position = 0x8;
            bw.Write(this.header.filesize);

            //these values earlier because these values effect value above in subtraction of the metaOffset value
            this.header.indexOffset += (sizeIncrease);
            bw.BaseStream.Position = 0x10;
            bw.Write(this.header.indexOffset);

            this.header.indexSize += 16;
            bw.BaseStream.Position = 0x14;
            bw.Write(this.header.indexSize);

            this.header.metaStart = this.header.indexOffset + this.header.indexSize;

            this.header.metaSize += metaBytes.Length;
            bw.BaseStream.Position = 0x18;
            bw.Write(this.header.metaSize);

            //non raw size doesnt include header
            this.header.nonRawSize += metaBytes.Length + 16;
            bw.BaseStream.Position = 0x1C;
            bw.Write(this.header.nonRawSize);

            this.header.strangeFileStringsOffset += (sizeIncrease);
            bw.BaseStream.Position = 0x158;
            bw.Write(this.header.strangeFileStringsOffset);

            this.header.fileTableCount += 1;
            bw.BaseStream.Position = 0x2C0;
            bw.Write(this.header.fileTableCount);

            // The file table grows by the path and its NUL only, and the table index that follows
            // it moves by the same amount; the other 4 bytes are the new table-index entry itself.
            this.header.fileTableSize += (sizeIncrease) - 4;
            bw.BaseStream.Position = 0x2C8;
            bw.Write(this.header.fileTableSize);

            this.header.fileTableIndexOffset += (sizeIncrease) - 4;
            bw.BaseStream.Position = 0x2CC;
            bw.Write(this.header.fileTableIndexOffset);


            //index
            this.index.offsetOfObjectIndex += (sizeIncrease);

            //get starting offset for this method
            int ObjectIndexStartingOffset =
                this.index.offsetOfObjectIndex + ((this.index.objectCount - 1) * 16);

            // Index entries are 16 bytes: reversed type, ident, raw meta offset and meta size. The
            // new entry is written over the last entry's slot, and everything from there on,
            // starting with the old last entry, is rewritten 16 bytes later.
            br.BaseStream.Position = ObjectIndexStartingOffset;
            afterFileTableIndxOffset = br.ReadBytes((int)(br.BaseStream.Length - br.BaseStream.Position));

            bw.BaseStream.Position = ObjectIndexStartingOffset;
            bw.Write(Reverse(tag.Type).ToCharArray());
            bw.Write(tag.Ident);
            tag.RawMetaOffset = lastTag.RawMetaOffset;
            bw.Write(tag.RawMetaOffset);
            bw.Write(tag.MetaSize);

            // Points at the ident field of the old last entry, now 16 bytes later, which is 4
            // bytes past the end of the new entry.
            int lastTagIdentOffset = (int)bw.BaseStream.Position + 4;

            bw.Write(afterFileTableIndxOffset);

            //required later for adjustments/metaOffset
            sizeIncrease += 16;

            //do this now or it'll mess with the metaOffsetsthemselves (index metaoffset)
            int newSecondaryMagic = this.index.secondaryMagicConstant - this.header.metaStart;
            // Every meta has moved by sizeIncrease, so the secondary magic drops by it, as it does
            // wherever data before the meta moves.
            this.index.secondaryMagic = newSecondaryMagic;
            // Pointers inside the injected meta are recognised by the range starting at
            // tag.MetaOffset, as held before this call, shifted by sizeIncrease.
            int backupsizeIncreaseTagsMetaOffStart = tag.MetaOffset + sizeIncrease;
            // The new meta starts where the last tag's meta began. The last tag's raw offset is
            // the value read before this call, and subtracting newSecondaryMagic turns it into the
            // file position after the insertion.
            tag.MetaOffset = tag.RawMetaOffset - newSecondaryMagic;
            int lastTagOldMetaOffset = lastTag.MetaOffset + sizeIncrease;
            // The last tag now begins right after the new meta, and its raw offset is rebuilt from
            // that position with the same magic.
            lastTag.MetaOffset = tag.MetaOffset + tag.MetaSize;
            lastTag.RawMetaOffset = lastTag.MetaOffset + newSecondaryMagic;

            bw.BaseStream.Position = lastTagIdentOffset;
            bw.Write(lastTag.Ident);
            bw.Write(lastTag.RawMetaOffset);

            // The object count field lies 24 bytes into the index header at indexOffset.
            this.index.objectCount += 1;
            bw.BaseStream.Position = this.header.indexOffset + 24;
            bw.Write(this.index.objectCount);

            //meta
            br.BaseStream.Position = tag.MetaOffset;
            // Everything from the old last tag's meta to the end of file is rewritten after the
            // inserted meta bytes.
            afterFileTableIndxOffset = br.ReadBytes((int)(br.BaseStream.Length - br.BaseStream.Position));

            bw.BaseStream.Position = tag.MetaOffset;

            bw.Write(metaBytes);
            bw.Write(afterFileTableIndxOffset);

            //values necessary for further adjustments for both tags adjustments
            int metaAdjustValue = tag.MetaOffset - (backupsizeIncreaseTagsMetaOffStart);

            // Each 4-byte word of the injected meta that, minus the magic, falls within the meta's
            // old range is treated as an internal pointer and shifted by metaAdjustValue. Example:
            // with an old start of 1000 and a new start of 5000 the adjustment is 4000, so a word
            // pointing to 1040 becomes 5040 plus the magic.
            for (int i = 0; i <= tag.MetaSize - 4; i += 4)
            {
                br.BaseStream.Position = tag.MetaOffset + i;
                int backupCacheMetaOff = br.ReadInt32();
                backupCacheMetaOff -= this.index.secondaryMagic;

                if (backupCacheMetaOff >= backupsizeIncreaseTagsMetaOffStart &&
                    backupCacheMetaOff <= (backupsizeIncreaseTagsMetaOffStart + tag.MetaSize))
                {
                    bw.BaseStream.Position = tag.MetaOffset + i;
                    bw.Write(backupCacheMetaOff + metaAdjustValue + newSecondaryMagic);
                }
            }

            int lastTagMetaEnd = lastTag.MetaOffset + lastTag.MetaSize;
            metaAdjustValue = lastTag.MetaOffset - lastTagOldMetaOffset;

            // Walks the moved last tag's meta in 4-byte steps, reading a reversed type code and
            // the following int at each step.
            for (int i = lastTag.MetaOffset; i < lastTagMetaEnd; i += 4)
            {
                br.BaseStream.Position = i;
                string tagType = "";
                for (int i2 = 0; i2 < 4; i2++) { tagType += Convert.ToChar(br.ReadByte()); }
                tagType = this.Reverse(tagType);

                int backupCacheId = br.ReadInt32();

                // A reference carrying the old ident whose type differs from the new tag's type is
                // taken to mean the last tag and gets its new ident. The pointer check is then
                // skipped for that word.
                if (tagType != tag.Type && backupCacheId == tag.Ident)
                {
                    bw.BaseStream.Position = i + 4;
                    bw.Write(lastTag.Ident);
                    continue;
                }

                br.BaseStream.Position = i;
                int backupCacheMetaOff = br.ReadInt32();
                backupCacheMetaOff -= this.index.secondaryMagic;

                // Pointers inside the last tag's own meta, where it was, are moved by its shift.
                if (backupCacheMetaOff >= lastTagOldMetaOffset &&
                    backupCacheMetaOff <= lastTagOldMetaOffset + lastTag.MetaSize)
                {
                    bw.BaseStream.Position = i;
                    bw.Write(backupCacheMetaOff + metaAdjustValue + newSecondaryMagic);
                }
            }

            // The unicode tables and internal bitmap raw lie after the file table, so their file
            // offsets move with it, as Tags.WriteSelectedTag moves them.
            int rawShift = tag.Path.Length + 1 + 4;
            // Eight 28-byte unicode table entries start 400 bytes into the first tag's meta, which
            // has moved by sizeIncrease. Bytes 8 to 15 of each entry hold an index offset and a
            // table offset; entry 2, for example, is read 400 + 56 + 8 = 464 bytes in.
            for (int i = 0; i < 8; i++)
            {
                br.BaseStream.Position = this.tags.tagsList[0].MetaOffset + sizeIncrease + 400 + 28 * i + 8;
                int indexOffset = br.ReadInt32(), tableOffset = br.ReadInt32();
                // The two reads left the shared stream 8 bytes further on, so stepping back
                // rewrites both values in place.
                bw.BaseStream.Position -= 8;
                bw.Write(indexOffset + rawShift);
                bw.Write(tableOffset + rawShift);
            }
            // Each bitmap meta holds, at offset 68, a count and a magic-based pointer to 116-byte
            // entries, each with up to six raw offsets starting at byte 28; -1 ends an entry's
            // list. Only offsets marked Internal are shifted, and since those have both top bits
            // clear, the stripped value equals the stored one.
            for (int i = 0; i < this.tags.tagsList.Length; i++)
            {
                if (this.tags.tagsList[i].Type != "bitm")
                    continue;
                // The last tag's meta moved on past the new tag's meta as well.
                br.BaseStream.Position = (i == this.tags.tagsList.Length - 1 ? lastTag.MetaOffset : this.tags.tagsList[i].MetaOffset + sizeIncrease) + 68;
                int count = br.ReadInt32();
                int paddress = br.ReadInt32() - this.index.secondaryMagic;
                for (int ii = 0; ii < count; ii++)
                {
                    for (int iii = 0; iii < 6; iii++)
                    {
                        br.BaseStream.Position = paddress + ii * 116 + 28 + iii * 4;
                        int offset = br.ReadInt32();
                        if (offset == -1)
                            break;
                        RawLocations rled = RawLocations.Internal;
                        this.rawData.ParseSPointer(ref offset, ref rled);
                        if (rled == RawLocations.Internal)
                        {
                            bw.BaseStream.Position -= 4;
                            bw.Write(offset + rawShift);
                        }
                    }
                }
            }

            br.Close();
            bw.Close();
        }

        /// <summary>
        /// Copies size bytes, starting at offset in the map, to a file the user picks; cancelling
        /// the dialog returns before either file is opened. If fewer than size bytes remain,
        /// ReadBytes returns only what is left.
        /// </summary>
        public void TempExtract(int offset, int size)
        {
            SaveFileDialog sf = new SaveFileDialog();
            if (sf.ShowDialog() == DialogResult.Cancel)
            {
                return;
            }

            BinaryReader br = new BinaryReader(new FileStream(this.path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite));
            BinaryWriter bw = new BinaryWriter(new FileStream(sf.FileName, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite));

            br.BaseStream.Position = offset;
            bw.Write(br.ReadBytes(size));

            br.Close();
            bw.Close();
        }

        /// <summary>
        /// Resets the bar. Call it before UpdateProgress so that values are capped against the
        /// right maximum.
        /// </summary>
        public void StartProgress(int max)
        {
            this.ProgressBar.Value = 0;
            this.ProgressBar.Maximum = max < 0 ? 0 : max;
        }

        /// <summary>
        /// Values above the maximum are capped to it, and Application.DoEvents lets the label and
        /// bar repaint during long work.
        /// </summary>
        public void UpdateProgress(string txt, int val)
        {
            this.ProgressLabel.Text = txt;
            this.ProgressBar.Value = (val <= this.ProgressBar.Maximum ? val : this.ProgressBar.Maximum);
            Application.DoEvents();
        }

        public void EndProgress()
        {
            this.ProgressBar.Value = 0;
            this.ProgressLabel.Text = "Idle";
        }
    }
}
