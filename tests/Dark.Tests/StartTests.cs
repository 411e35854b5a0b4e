/*
 * Checks what a freshly opened TestMap shows: the form's MDI parent and title, the tag tree under
 * each grouping and filter, and the string ID list.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Dark.Tests
{
    public class StartTests : MapTest
    {
        static string[] Texts(TreeNodeCollection nodes)
        {
            // Captions of one tree level, in order.
            return nodes.Cast<TreeNode>().Select(node => node.Text).ToArray();
        }

        [Fact]
        public void OpenedMapShowsItsTagsByTypeByFolderAndOneType()
        {
            MapForm mapForm = Open(new TestMap());

            Assert.Same(form1, mapForm.MdiParent);
            Assert.Equal(mapForm.map.path, mapForm.Text);
            Assert.Equal("Idle", mapForm.map.ProgressLabel.Text);
            // Types are sorted by name, so scnr is node 5; sbsp shares the scenario's path but
            // sits under its own type.
            Assert.Equal(new[] { "bitm", "ltmp", "matg", "mode", "sbsp", "scnr", "snd!" }, Texts(mapForm.tagTree.Nodes));
            Assert.Equal(new[] { "scenarios\\test\\test" }, Texts(mapForm.tagTree.Nodes[5].Nodes));

            mapForm.sortBox.SelectedIndex = 1;
            // Folders keep the order in which the tags' paths first appear, not alphabetical
            // order, and file names carry their type as an extension.
            Assert.Equal(new[] { "globals", "scenarios", "textures", "objects", "sound" }, Texts(mapForm.tagTree.Nodes));
            TreeNode test = mapForm.tagTree.Nodes[1].Nodes[0];
            Assert.Equal(new[] { "test.scnr", "test.sbsp", "test_lightmap.ltmp" }, Texts(test.Nodes));
            mapForm.tagTree.SelectedNode = test.Nodes[1];
            // The selected node maps back to the tag's index: test.sbsp is tag 2.
            Assert.Equal(2, mapForm.map.tags.selectedIndex);

            mapForm.typeBox.SelectedItem = "mode";
            Assert.Equal(new[] { "mode" }, Texts(mapForm.tagTree.Nodes));
            Assert.Equal(new[] { "objects\\test\\test" }, Texts(mapForm.tagTree.Nodes[0].Nodes));
            mapForm.tagTree.SelectedNode = mapForm.tagTree.Nodes[0].Nodes[0];
            Assert.Equal(5, mapForm.map.tags.selectedIndex);
        }

        [Fact]
        public void StringIdsAreReadWithTheirOffsets()
        {
            TestMap testMap = new TestMap();
            MapForm mapForm = Open(testMap);

            Assert.Equal(testMap.StringIds, mapForm.map.strings.stringsList);
            // The second string starts 8 bytes past StringsOffset, because "default" is 7 bytes
            // plus its terminating zero.
            Assert.Equal(testMap.StringsOffset + "default".Length + 1, mapForm.map.strings.offsetsList[1]);
            Assert.Equal(testMap.StringIds, mapForm.stringsBox.Items.Cast<string>());
        }
    }
}
