/*
 * Checks the References pane on the scenario and globals tags of a TestMap. A guessed scan or a
 * plugin scan fills refsView, and the filter box switches it between reflexives (0), tag
 * references (1) and string IDs (2). Swaps write a new ident, type or string ID into the map file.
 * Rows are a name, an offset in the meta, then either type and path or pointer and count. Expected
 * offsets come from where TestMap.Write put the scenario's bsp record (0x210 on) and the globals'
 * lone ident (756).
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Dark.Tests
{
    /// <summary>
    /// References of a tag: scanned by guessing or by its plugin, listed, and swapped.
    /// </summary>
    public class ReferencesTests : MapTest
    {
        /// <summary>
        /// The filter is set first because it changes what refsView holds, and the list is read
        /// only after that.
        /// </summary>
        static string[][] Rows(MapForm mapForm, int filter)
        {
            mapForm.refsFilterBox.SelectedIndex = filter;
            return Rows(mapForm.refsView);
        }

        [Fact]
        public void ManualScanOfTheScenarioListsItsBspReflexiveAndItsReferences()
        {
            TestMap testMap = new TestMap();
            MapForm mapForm = Open(testMap);
            Select(mapForm, 1);
            Click(mapForm, "References", "Scan");

            // A guessed reflexive is listed at its pointer, 4 bytes after its count.
            Assert.Equal(new[] { new[] { "", "532", (testMap.MetaOffsets[1] + 0x218).ToString(), "1" } }, Rows(mapForm, 0));
            // 552 and 560 are 0x228 and 0x230, where TestMap wrote the byte-reversed sbsp and ltmp
            // types; each ident follows four bytes later.
            Assert.Equal(new[] {
                new[] { "", "552", "sbsp", "scenarios\\test\\test" },
                new[] { "", "560", "ltmp", "scenarios\\test\\test_lightmap" } }, Rows(mapForm, 1));
            // The string ID at offset 0 has index 1, test_string; only the first three columns are
            // compared.
            Assert.Equal(new[] { "", "0", "test_string" }, Rows(mapForm, 2).Single().Take(3));
        }

        [Fact]
        public void IdentSwappedAfterAManualScanIsWrittenInPlace()
        {
            TestMap testMap = new TestMap();
            MapForm mapForm = Open(testMap);
            long length = new FileInfo(mapForm.map.path).Length;
            Select(mapForm, 1);
            Click(mapForm, "References", "Scan");
            // Switches the list to tag references, so item 0 is the sbsp reference at 552.
            Rows(mapForm, 1);
            mapForm.refsView.Items[0].Selected = true;
            mapForm.swapTypeBox.SelectedItem = "bitm";
            // The path list offers Nulled Out first, then the path of each bitm tag; TestMap has
            // one.
            Assert.Equal(new[] { "Nulled Out", "textures\\test" }, mapForm.swapPathBox.Items.Cast<string>());
            mapForm.swapPathBox.SelectedIndex = 1;
            Click(mapForm, "References", "Swap ident");

            int reference = testMap.MetaOffsets[1] + 0x228;
            // The type goes in byte-reversed at 0x228 and the bitm ident at 0x22C. The file length
            // is unchanged, so the swap only overwrites bytes.
            Assert.Equal("mtib", System.Text.Encoding.ASCII.GetString(ReadBytes(mapForm.map.path, reference, 4)));
            Assert.Equal(testMap.Idents[4], ReadInt(mapForm.map.path, reference + 4));
            Assert.Equal(length, new FileInfo(mapForm.map.path).Length);
            Assert.Equal(new[] { "", "552", "bitm", "textures\\test" }, Rows(mapForm, 1)[0]);

            mapForm.refsView.Items[0].Selected = true;
            mapForm.swapPathBox.SelectedIndex = 0;
            Click(mapForm, "References", "Swap ident");
            // Nulled Out writes -1 as the ident.
            Assert.Equal(-1, ReadInt(mapForm.map.path, reference + 4));
        }

        [Fact]
        public void StringIdSwappedIsWrittenWithItsLength()
        {
            TestMap testMap = new TestMap();
            MapForm mapForm = Open(testMap);
            Select(mapForm, 1);
            Click(mapForm, "References", "Scan");
            Rows(mapForm, 2);
            mapForm.refsView.Items[0].Selected = true;
            mapForm.swapStringBox.SelectedItem = "world";
            Click(mapForm, "References", "Swap string");

            // A string ID is a short index, a zero byte and a length byte, so 1, 0, 11 for
            // test_string becomes 3, 0, 0, 5 for world.
            Assert.Equal(new byte[] { 3, 0, 0, 5 }, ReadBytes(mapForm.map.path, testMap.MetaOffsets[1], 4));
            Assert.Equal(new[] { "", "0", "world" }, Rows(mapForm, 2).Single().Take(3));
        }

        [Fact]
        public void LoneIdFoundByPluginIsSwappedAtTheNodesOffset()
        {
            WriteMatgPlugin("<id name=\"Last tag\" offset=\"756\" visible=\"true\" />");
            TestMap testMap = new TestMap();
            MapForm mapForm = Open(testMap);
            Select(mapForm, 0);
            Click(mapForm, "References", "Scan by plugin");
            // Listed, as ManualScan lists a lone ID, at the word before it.
            Assert.Equal(new[] { new[] { "Last tag", "752", "snd!", "sound\\test" } }, Rows(mapForm, 1));
            mapForm.refsView.Items[0].Selected = true;
            mapForm.swapTypeBox.SelectedItem = "bitm";
            mapForm.swapPathBox.SelectedItem = "textures\\test";
            Click(mapForm, "References", "Swap ident");

            // The new ident lands at 756 itself and the word after it stays 0, so it was not
            // written one word past the node's offset.
            int ident = testMap.MetaOffsets[0] + 756;
            Assert.Equal(testMap.Idents[4], ReadInt(mapForm.map.path, ident));
            Assert.Equal(0, ReadInt(mapForm.map.path, ident + 4));
        }

        [Fact]
        public void ScanByPluginListsThePluginsNamedReferences()
        {
            TestMap testMap = new TestMap();
            MapForm mapForm = Open(testMap);
            Select(mapForm, 1);
            Click(mapForm, "References", "Scan by plugin");

            // The plugin names the reflexive and lists it at 528, its count, where the guessed
            // scan used 532, its pointer.
            Assert.Equal(new[] { new[] { "Structure BSPs", "528", (testMap.MetaOffsets[1] + 0x218).ToString(), "1" } }, Rows(mapForm, 0));
            Assert.Equal(new[] {
                new[] { "Structure BSP [0]", "552", "sbsp", "scenarios\\test\\test" },
                new[] { "Lightmap [0]", "560", "ltmp", "scenarios\\test\\test_lightmap" } }, Rows(mapForm, 1));
        }
    }
}
