/*
 * Checks the details, header and index editors and the Duplicate and Extract meta tools. Values
 * are changed through the property grids and tool buttons, the change is saved, and the map is
 * reopened and its file read. The assertions check the edited value and also that the tags, metas,
 * raw offsets and unicode tables around it survive, including when a change grows the map and
 * pushes data on by a block.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace Dark.Tests
{
    /// <summary>
    /// The selected tag's details, the header, the index, a duplicate and an extracted meta.
    /// </summary>
    public class DetailsTests : MapTest
    {
        /// <summary>
        /// Sets the property through its type descriptor, as a PropertyGrid edit does, so the
        /// grid's object receives the value as if it had been typed in.
        /// </summary>
        static void SetProperty(PropertyGrid grid, string name, object value)
        {
            TypeDescriptor.GetProperties(grid.SelectedObject)[name].SetValue(grid.SelectedObject, value);
        }

        /// <summary>
        /// Reads each tag's meta from the file at its current offset and size, in tag order.
        /// </summary>
        static byte[][] Metas(MapForm mapForm)
        {
            return mapForm.map.tags.tagsList.Select(tag => ReadBytes(mapForm.map.path, tag.MetaOffset, tag.MetaSize)).ToArray();
        }

        [Fact]
        public void LongerPathIsSavedAndEveryOtherTagKeepsItsPathAndMeta()
        {
            TestMap testMap = new TestMap();
            MapForm mapForm = Open(testMap);
            byte[][] metas = Metas(mapForm);
            Select(mapForm, 1);
            // Long enough to push everything after the file table on by a 512-byte block.
            string path = "scenarios\\test\\" + new string('x', 500);
            // The new path for tag 1 is saved from the Details tab.
            SetProperty(mapForm.detailsGrid, "Path", path);
            Click(mapForm, "Details", "Save");

            mapForm = Reopen(mapForm);
            Assert.Equal(path, mapForm.map.tags.tagsList[1].Path);
            // Every other path is checked by index, which also shows that no tag changed position.
            for (int i = 0; i < testMap.Paths.Length; i++)
                if (i != 1)
                    Assert.Equal(testMap.Paths[i], mapForm.map.tags.tagsList[i].Path);
            // Every meta moved on by a block; only the offsets of the unicode tables in the globals
            // and of the bitmap's raw changed.
            byte[][] moved = Metas(mapForm);
            // Tags 0 and 4 are left out because their metas hold offsets that move; they are
            // checked through their content instead.
            foreach (int i in new[] { 1, 2, 3, 5, 6 })
                Assert.Equal(metas[i], moved[i]);
            Assert.Equal(testMap.MetaOffsets[0] + 512, mapForm.map.tags.tagsList[0].MetaOffset);
            Select(mapForm, 0);
            Assert.Equal(testMap.Unicode[0], ((UnicodeData)mapForm.map.rawData.rdh).langs[0].UniStrings.Select(s => s.uString));
            Select(mapForm, 4);
            Assert.Equal(testMap.Bitmaps[0].Raw, mapForm.map.rawData.rdh.rawChunks[0].MS.ToArray());
        }

        [Fact]
        public void TypeOfOtherThanFourCharactersIsNotTaken()
        {
            MapForm mapForm = Open(new TestMap());
            Select(mapForm, 4);
            // A three-character type is not taken, so tag 4 stays bitm; a four-character type
            // replaces it at once, before any save.
            SetProperty(mapForm.detailsGrid, "Type", "bit");
            Assert.Equal("bitm", mapForm.map.tags.tagsList[4].Type);
            SetProperty(mapForm.detailsGrid, "Type", "mode");
            Assert.Equal("mode", mapForm.map.tags.tagsList[4].Type);
        }

        [Fact]
        public void HeaderAndIndexFieldsAreSaved()
        {
            MapForm mapForm = Open(new TestMap());
            // The header is set to hd, yet the reopened map still reads head, and the test expects
            // that.
            SetProperty(mapForm.headerGrid, "Header", "hd");
            SetProperty(mapForm.headerGrid, "InternalName", "renamed");
            SetProperty(mapForm.headerGrid, "Checksum", 4321);
            Click(mapForm, "Header", "Save");
            SetProperty(mapForm.indexGrid, "FirstID", 1234);
            Click(mapForm, "Index", "Save");

            mapForm = Reopen(mapForm);
            // The version stays 8, and filesize matches the saved file's length.
            Assert.Equal(new object[] { "head", 8, File.ReadAllBytes(mapForm.map.path).Length }, new object[] { mapForm.map.header.head, mapForm.map.header.version, mapForm.map.header.filesize });
            Assert.Equal("renamed", mapForm.map.header.internalName);
            Assert.Equal(4321, mapForm.map.header.checksum);
            Assert.Equal(1234, mapForm.map.index.firstID);
        }

        [Theory]
        [InlineData(true, false)]
        [InlineData(false, false)]
        [InlineData(true, true)]
        public void DuplicateAddsATagBeforeTheLastWithTheSameMeta(bool indexPadded, bool longPath)
        {
            // Without room in the index, its new entry moves every meta; a long path moves the
            // tables after the file table by a block.
            TestMap testMap = new TestMap { IndexPadded = indexPadded };
            if (longPath)
                testMap.Paths[4] = "textures\\" + new string('t', 300);
            // The duplicate takes the source's path with 2 appended.
            string duplicate = testMap.Paths[4] + "2";
            MapForm mapForm = Open(testMap);
            byte[][] metas = Metas(mapForm);
            // The 116-byte bitmap record at meta + 76 is expected to be copied into the duplicate.
            byte[] bitmap = ReadBytes(mapForm.map.path, testMap.MetaOffsets[4] + 76, 116);
            Select(mapForm, 4);
            ClickTool(mapForm, "Duplicate");

            Assert.Contains(duplicate, mapForm.tagTree.Nodes[0].Nodes.Cast<TreeNode>().Select(node => node.Text));
            mapForm = Reopen(mapForm);
            Tag[] tags = mapForm.map.tags.tagsList;
            Assert.Equal(8, tags.Length);
            // The duplicate lands at index 6, before the sound tag, which stays last.
            Assert.Equal(duplicate, tags[6].Path);
            // The duplicate takes the ident that tag 6 had, and the sound tag's ident becomes that
            // value plus 0x10001.
            Assert.Equal(testMap.Idents[6], tags[6].Ident);
            Assert.Equal(bitmap, ReadBytes(mapForm.map.path, tags[6].MetaOffset + 76, 116));
            // The pointer at meta + 72, less the secondary magic, names the duplicate's own record
            // at + 76 rather than the source's.
            Assert.Equal(tags[6].MetaOffset + 76, ReadInt(mapForm.map.path, tags[6].MetaOffset + 72) - mapForm.map.index.secondaryMagic);
            Assert.Equal("sound\\test", tags[7].Path);
            Assert.Equal(testMap.Idents[6] + 0x10001, tags[7].Ident);
            // The reference at meta + 756 of tag 0 follows the sound tag's new ident.
            Assert.Equal(tags[7].Ident, ReadInt(mapForm.map.path, tags[0].MetaOffset + 756));
            // Moved tables move the metas' pointers with them.
            if (!longPath)
                Assert.Equal(new[] { metas[1], metas[5] }, Metas(mapForm).Where((meta, i) => i == 1 || i == 5));
            Select(mapForm, 5);
            // The mode and sound raw offsets are unchanged, and the strange file strings stay at
            // the header's offset.
            Assert.Equal(testMap.ModeRaw, mapForm.map.rawData.rdh.rawChunks[0].Offset);
            Select(mapForm, 7);
            Assert.Equal(testMap.SoundRaw[1], mapForm.map.rawData.rdh.rawChunks[1].Offset);
            Assert.Equal("strange file strings", Encoding.ASCII.GetString(ReadBytes(mapForm.map.path, mapForm.map.header.strangeFileStringsOffset, 20)));
            Select(mapForm, 0);
            Assert.Equal(testMap.Unicode[0], ((UnicodeData)mapForm.map.rawData.rdh).langs[0].UniStrings.Select(s => s.uString));
        }

        [Fact]
        public void ExtractedMetaHoldsTheTagsMetaBytes()
        {
            TestMap testMap = new TestMap();
            MapForm mapForm = Open(testMap);
            Select(mapForm, 5);
            AnswerFileDialog(MapPath("mode.meta"));
            ClickTool(mapForm, "Extract meta");

            // The extracted file must match the meta byte for byte, with the same length.
            Assert.Equal(ReadBytes(mapForm.map.path, testMap.MetaOffsets[5], testMap.MetaSizes[5]), File.ReadAllBytes(MapPath("mode.meta")));
        }
    }
}
