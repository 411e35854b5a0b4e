/*
 * Checks the cloner memory, a list of tags kept in Globals.clonerMemoryNodes and shown in the
 * memory tree of every open map window. A tag is added from one window, injected from another
 * window into its map, and removed. The map is then reopened and its tags, metas and raw chunks
 * are compared with the source and with their earlier state.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Dark.Tests
{
    /// <summary>
    /// The cloner memory: a tag kept in every map window, injected into another map, removed.
    /// </summary>
    public class ClonerTests : MapTest
    {
        /// <summary>
        /// Each node's text is the tag's type and path joined by a space.
        /// </summary>
        static string[] Memory(MapForm mapForm)
        {
            return mapForm.clonerMemoryTree.Nodes.Cast<TreeNode>().Select(node => node.Text).ToArray();
        }

        static void ClickMemory(MapForm mapForm, int node, string item)
        {
            mapForm.clonerMemoryTree.SelectedNode = mapForm.clonerMemoryTree.Nodes[node];
            mapForm.clonerMemoryTree.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == item).PerformClick();
        }

        /// <summary>
        /// Sets the tag selection and loads its raw data directly, without going through the tree,
        /// then copies the chunk list.
        /// </summary>
        static RawDataChunk[] Chunks(MapForm mapForm, int tagIndex)
        {
            mapForm.map.tags.selectedIndex = tagIndex;
            mapForm.map.rawData.LoadSelectedTag();
            return mapForm.map.rawData.rdh.rawChunks.ToArray();
        }

        /// <summary>
        /// Chunks match only when location, offset, size and bytes all match.
        /// </summary>
        static void AssertSameChunks(RawDataChunk[] expected, RawDataChunk[] actual)
        {
            Assert.Equal(expected.Select(c => new { c.rawLocation, c.Offset, c.Size }), actual.Select(c => new { c.rawLocation, c.Offset, c.Size }));
            Assert.Equal(expected.Select(c => c.MS.ToArray()), actual.Select(c => c.MS.ToArray()));
        }

        [Fact]
        public void TagInMemoryShowsInEveryWindowAndIsInjectedIntoAnotherMap()
        {
            TestMap source = new TestMap();
            // Renaming the source's mode tag gives it a path the target map lacks, so the injected
            // tag can be told apart from the target's own mode tag.
            source.Paths[5] = "objects\\test\\clone_me";
            MapForm from = Open(source, "from.map");
            TestMap testMap = new TestMap();
            MapForm to = Open(testMap, "to.map");
            // The sound tag's chunks are kept before the injection, which moves that tag from
            // index 6 to 7.
            RawDataChunk[] sound = Chunks(to, 6);
            byte[] meta = ReadBytes(from.map.path, source.MetaOffsets[5], source.MetaSizes[5]);

            Select(from, 5);
            ClickTool(from, "Add to cloner memory");
            Assert.Equal(new[] { "mode objects\\test\\clone_me" }, Memory(from));
            Assert.Equal(Memory(from), Memory(to));
            // A window opened after the add lists the same memory.
            Assert.Equal(Memory(from), Memory(form1.OpenMap(from.map.path)));

            ClickMemory(to, 0, "Inject into this map");
            // The injected path shows in the tree under type node 3 without reopening the map.
            Assert.Contains("objects\\test\\clone_me", to.tagTree.Nodes[3].Nodes.Cast<TreeNode>().Select(node => node.Text));

            to = Reopen(to);
            Tag[] tags = to.map.tags.tagsList;
            // Eight tags: the seven of the test map plus the injected one.
            Assert.Equal(8, tags.Length);
            Assert.Equal(new[] { "mode", "objects\\test\\clone_me" }, new[] { tags[6].Type, tags[6].Path });
            byte[] injected = ReadBytes(to.map.path, tags[6].MetaOffset, tags[6].MetaSize);
            // Only the sections' pointer differs: it points into the injected meta.
            Assert.Equal(meta.Take(40).Concat(meta.Skip(44)), injected.Take(40).Concat(injected.Skip(44)));
            // The injected tag's raw chunks keep the source's location, offset and size as well as
            // its bytes.
            AssertSameChunks(Chunks(from, 5), Chunks(to, 6));
            Assert.Equal("sound\\test", tags[7].Path);
            AssertSameChunks(sound, Chunks(to, 7));
            Select(to, 0);
            Assert.Equal(testMap.Unicode[7], ((UnicodeData)to.map.rawData.rdh).langs[7].UniStrings.Select(s => s.uString));
            // The bitmap tag's raw still reads back after the injection.
            Assert.Equal(testMap.Bitmaps[0].Raw, Chunks(to, 4)[0].MS.ToArray());
        }

        [Fact]
        public void RemovedTagLeavesEveryWindow()
        {
            MapForm first = Open(new TestMap(), "first.map");
            MapForm second = Open(new TestMap(), "second.map");
            Select(first, 4);
            ClickTool(first, "Add to cloner memory");
            Select(first, 6);
            ClickTool(first, "Add to cloner memory");

            // Removing from the second window also removes from the first and leaves one node in
            // the global list.
            ClickMemory(second, 0, "Remove");
            Assert.Equal(new[] { "snd! sound\\test" }, Memory(first));
            Assert.Equal(Memory(first), Memory(second));
            Assert.Single(Globals.clonerMemoryNodes);
        }
    }
}
