/*
 * Checks the meta editor, which lays out a tag's plugin as controls in metaPanel, fills them from
 * the tag's meta and writes them back on Save. The tests use the bitm plugin or write a matg
 * plugin for tag 0, and some write meta bytes straight into the map file before selecting the tag.
 * Controls are found by type in layout order. Chunk pickers in structs are switched to show that
 * nested blocks are reread from the chosen chunk, and bytes of the map file are compared after
 * each save.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace Dark.Tests
{
    /// <summary>
    /// The meta editor: a tag's plugin shown as controls, its values read, changed and saved.
    /// </summary>
    public class MetaTests : MapTest
    {
        /// <summary>
        /// Walks depth first with each control placed before its children, so indexes into the
        /// result follow the panel's nesting order; an empty panel gives an empty list.
        /// </summary>
        static List<T> Controls<T>(Control root) where T : Control
        {
            List<T> found = new List<T>();
            foreach (Control control in root.Controls)
            {
                if (control is T)
                    found.Add((T)control);
                found.AddRange(Controls<T>(control));
            }
            return found;
        }

        static TestMap TwoBitmaps()
        {
            TestMap testMap = new TestMap();
            // 16 by 24 pixels at half a byte per pixel gives 192 raw bytes; Flags 8 is expected to
            // show as a ticked swizzled box.
            testMap.Bitmaps.Add(new TestMap.Bitmap { Width = 16, Height = 24, Format = BitmapFormat.DXT1, Flags = 8, Raw = TestMap.Pattern(16 * 24 / 2, 3) });
            return testMap;
        }

        [Fact]
        public void BitmPluginShowsTheValuesAndSavesChangedOnes()
        {
            TestMap testMap = TwoBitmaps();
            MapForm mapForm = Open(testMap);
            Select(mapForm, 4);

            List<TextBox> boxes = Controls<TextBox>(mapForm.metaPanel);
            // ComboBox 0 is the chunk picker and ComboBox 1 is the format.
            ComboBox format = Controls<ComboBox>(mapForm.metaPanel)[1];
            CheckBox swizzled = Controls<CheckBox>(mapForm.metaPanel).Single();
            Assert.Equal(new[] { "8", "8", "1", "0" }, boxes.Take(4).Select(box => box.Text));
            Assert.Equal("A8R8G8B8", format.Text);
            Assert.False(swizzled.Checked);

            boxes[1].Text = "32";
            format.SelectedItem = "DXT1";
            swizzled.Checked = true;
            Click(mapForm, "Meta", "Save");

            mapForm = Reopen(mapForm);
            int record = testMap.MetaOffsets[4] + 76;
            // Six 16-bit values from record + 4: the four boxes, the second now 32, then the
            // format and the flags, now 8.
            Assert.Equal(new byte[] { 8, 0, 32, 0, 1, 0, 0, 0, 14, 0, 8, 0 }, ReadBytes(mapForm.map.path, record + 4, 12));
        }

        [Fact]
        public void AnotherChunkPickedInAStructReadsThatChunk()
        {
            MapForm mapForm = Open(TwoBitmaps());
            Select(mapForm, 4);
            ComboBox chunks = Controls<ComboBox>(mapForm.metaPanel)[0];
            // The list is opened and closed as a user would before its items are counted, one per
            // bitmap.
            chunks.DroppedDown = true;
            chunks.DroppedDown = false;
            Assert.Equal(2, chunks.Items.Count);

            // Picking chunk 1 rereads the struct from the second bitmap's record.
            chunks.SelectedIndex = 1;
            Assert.Equal(new[] { "16", "24" }, Controls<TextBox>(mapForm.metaPanel).Take(2).Select(box => box.Text));
            Assert.Equal("DXT1", Controls<ComboBox>(mapForm.metaPanel)[1].Text);
            Assert.True(Controls<CheckBox>(mapForm.metaPanel).Single().Checked);
        }

        [Fact]
        public void TagReferenceNulledOutIsSavedAsMinusOneInItsEightBytes()
        {
            TestMap testMap = new TestMap();
            MapForm mapForm = Open(testMap);
            Select(mapForm, 1);
            List<ComboBox> boxes = Controls<ComboBox>(mapForm.metaPanel);
            // Boxes from index 3 on are the reference's class and path, naming the lightmap tag.
            Assert.Equal(new[] { "ltmp", "scenarios\\test\\test_lightmap" }, boxes.Skip(3).Select(box => box.Text));

            // Class entry 0 nulls out the reference.
            boxes[3].SelectedIndex = 0;
            Click(mapForm, "Meta", "Save");

            int record = testMap.MetaOffsets[1] + 0x218;
            // Eight 0xFF bytes put -1 into both class and ident, and the four bytes after them
            // stay zero.
            Assert.Equal(new byte[] { 255, 255, 255, 255, 255, 255, 255, 255, 0, 0, 0, 0 }, ReadBytes(mapForm.map.path, record + 0x18, 12));
            // The reference at record + 0x14, just before this one, keeps tag 2's ident.
            Assert.Equal(testMap.Idents[2], ReadInt(mapForm.map.path, record + 0x14));
        }

        [Fact]
        public void ChunksPickedInNestedStructsReadTheirOwnValuesAndSaveThemUnchanged()
        {
            WriteMatgPlugin("<struct name=\"Outer\" offset=\"0\" visible=\"true\" size=\"20\">" +
                "<struct name=\"Middle\" offset=\"0\" visible=\"true\" size=\"8\"><struct name=\"Inner\" offset=\"0\" visible=\"true\" size=\"4\">" +
                "<int name=\"Value\" offset=\"0\" visible=\"true\" /></struct></struct>" +
                "<tag name=\"Reference\" offset=\"8\" visible=\"true\" /><stringid name=\"Name\" offset=\"16\" visible=\"true\" /></struct>" +
                "<tag name=\"Unknown class\" offset=\"200\" visible=\"true\" />");
            TestMap testMap = new TestMap();
            MapForm mapForm = Open(testMap);
            // magic turns a file offset into the pointer value the map stores, so each pointer
            // written below is a file offset plus magic.
            int m = testMap.MetaOffsets[0], magic = TestMap.SecondaryMagicConstant - testMap.MetaStart;
            using (BinaryWriter bw = new BinaryWriter(new FileStream(mapForm.map.path, FileMode.Open)))
            {
                // Three outer chunks at +16: a middle block whose one chunk holds an inner
                // block of one int, a tag reference and a string ID, the last past the list.
                bw.Seek(m, SeekOrigin.Begin); bw.Write(3); bw.Write(m + 16 + magic);
                for (int i = 0; i < 3; i++)
                {
                    bw.Seek(m + 16 + 20 * i, SeekOrigin.Begin);
                    bw.Write(1); bw.Write(m + 80 + 16 * i + magic);
                    // Classes are written reversed, so mtib shows as bitm and edom as mode; the
                    // idents are those of tags 4 and 5.
                    bw.Write(Encoding.ASCII.GetBytes(i == 0 ? "mtib" : "edom")); bw.Write(testMap.Idents[i == 0 ? 4 : 5]);
                    // String IDs 1 and 2 are written with their lengths; the third chunk gets
                    // index 99 with length 0.
                    bw.Write((short)(i == 2 ? 99 : i + 1)); bw.Write((byte)0); bw.Write((byte)(i == 2 ? 0 : testMap.StringIds[i + 1].Length));
                    bw.Seek(m + 80 + 16 * i, SeekOrigin.Begin);
                    // The middle chunk at m + 80 + 16i holds one inner chunk, whose single int,
                    // 111, 222 or 333, follows at m + 88 + 16i.
                    bw.Write(1); bw.Write(m + 88 + 16 * i + magic); bw.Write(111 * (i + 1));
                }
                // A reference at + 200 with class zzzz, which no tag has, and a fixed ident.
                bw.Seek(m + 200, SeekOrigin.Begin); bw.Write(Encoding.ASCII.GetBytes("zzzz")); bw.Write(0x12345678);
            }
            // Kept from before any edit, to show that Save writes back exactly what was read.
            byte[] before = ReadBytes(mapForm.map.path, m, 400);
            Select(mapForm, 0);
            List<ComboBox> boxes = Controls<ComboBox>(mapForm.metaPanel);
            // Outer chunk 0 is shown first, so the inner int reads 111.
            Assert.Equal("111", Controls<TextBox>(mapForm.metaPanel).Single().Text);

            // A chunk picked in the outer block: the inner block is read from the middle one's.
            boxes[0].DroppedDown = true;
            boxes[0].DroppedDown = false;
            // Picking outer chunk 1 reads 222 through that chunk's middle block.
            boxes[0].SelectedIndex = 1;
            Assert.Equal("222", Controls<TextBox>(mapForm.metaPanel).Single().Text);
            Assert.Equal(new[] { "mode", "objects\\test\\test", "hello" }, boxes.Skip(3).Take(3).Select(box => box.Text));
            // The unknown class shows as Nulled Out, yet Save leaves zzzz and its ident in place.
            Assert.Equal("Nulled Out", boxes[6].Text);
            Click(mapForm, "Meta", "Save");
            Assert.Equal(before, ReadBytes(mapForm.map.path, m, 400));

            // An index past the string list selects nothing, before and after every string
            // is listed, and is kept.
            boxes[0].SelectedIndex = 2;
            // Opening the string list shows every string, and the index 99 still selects none of
            // them.
            boxes[5].DroppedDown = true;
            Assert.Equal(-1, boxes[5].SelectedIndex);
            boxes[5].DroppedDown = false;
            boxes[0].SelectedIndex = 1;
            Assert.Equal("hello", boxes[5].Text);
            boxes[0].SelectedIndex = 2;
            Assert.Equal(-1, boxes[5].SelectedIndex);
            Click(mapForm, "Meta", "Save");
            Assert.Equal(before, ReadBytes(mapForm.map.path, m, 400));
        }

        [Fact]
        public void TypeWithoutAPluginLeavesTheEditorEmpty()
        {
            MapForm mapForm = Open(new TestMap());
            // Selecting the bitm tag first fills the panel, so the mode tag is seen to clear it.
            Select(mapForm, 4);
            Select(mapForm, 5);

            Assert.Empty(mapForm.metaPanel.Controls);
            Assert.Equal("No plugin for mode", mapForm.metaLabel.Text);
            // Save with no plugin must return without raising.
            Click(mapForm, "Meta", "Save");
        }

        [Fact]
        public void StringAndUnicodeFieldsAreReadAndSaved()
        {
            // The string field is 32 bytes at offset 0, and the unicode field starts at offset 32.
            WriteMatgPlugin("<string32 name=\"Name\" offset=\"0\" visible=\"true\" />" +
                "<unicode64 name=\"Title\" offset=\"32\" visible=\"true\" />");
            TestMap testMap = new TestMap();
            MapForm mapForm = Open(testMap);
            using (FileStream fs = new FileStream(mapForm.map.path, FileMode.Open))
            {
                fs.Position = testMap.MetaOffsets[0];
                fs.Write(Encoding.ASCII.GetBytes("old name"), 0, 8);
                fs.Position = testMap.MetaOffsets[0] + 32;
                // Title is five characters, 10 bytes in UTF-16.
                fs.Write(Encoding.Unicode.GetBytes("Title"), 0, 10);
            }
            Select(mapForm, 0);
            List<TextBox> boxes = Controls<TextBox>(mapForm.metaPanel);
            Assert.Equal(new[] { "old name", "Title" }, boxes.Select(box => box.Text));

            boxes[0].Text = "new";
            boxes[1].Text = "Unicode title";
            Click(mapForm, "Meta", "Save");

            mapForm = Reopen(mapForm);
            byte[] name = new byte[32];
            // The saved name is new padded with zeros to 32 bytes, so nothing of old name remains.
            Encoding.ASCII.GetBytes("new").CopyTo(name, 0);
            Assert.Equal(name, ReadBytes(mapForm.map.path, testMap.MetaOffsets[0], 32));
            // The whole 128 bytes after offset 32 are decoded and their trailing zeros trimmed.
            Assert.Equal("Unicode title", Encoding.Unicode.GetString(ReadBytes(mapForm.map.path, testMap.MetaOffsets[0] + 32, 128)).TrimEnd('\0'));
        }
    }
}
