using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Dark.Tests
{
    /// <summary>
    /// Each test gets its own folder for maps, settings and sound caches, and a main window that
    /// is closed after it.
    /// </summary>
    public class MapTest : IDisposable
    {
        protected string dir;
        protected Form1 form1;
        string plugin;

        public MapTest()
        {
            dir = Path.Combine(Path.GetTempPath(), "dark-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Globals.folder = dir + Path.DirectorySeparatorChar;
            Globals.sav = Globals.folder + "Settings.cfg";
            Globals.clonerMemoryNodes.Clear();
            Globals.SoundCachePaths.Clear();
            Globals.devLoaded = false;
            Globals.DevWindow = null;
            form1 = new Form1();
            form1.Show();
        }

        public void Dispose()
        {
            if (!form1.IsDisposed)
                form1.Close();
            form1.Dispose();
            Directory.Delete(dir, true);
            if (plugin != null)
                File.Delete(plugin);
        }

        /// <summary>
        /// Writes a plugin for the globals tag beside the program, removed after the test.
        /// </summary>
        protected void WriteMatgPlugin(string nodes)
        {
            plugin = Path.Combine(Application.StartupPath, "Plugins", "Ent", "matg.ent");
            File.WriteAllText(plugin, "<plugin class=\"matg\">" + nodes + "</plugin>");
        }

        protected string MapPath(string name)
        {
            return Path.Combine(dir, name);
        }

        /// <summary>
        /// Writes the map, with its shared map named in the settings, and opens it.
        /// </summary>
        protected MapForm Open(TestMap testMap, string name = "test.map")
        {
            testMap.SharedPath = MapPath("shared.map");
            Globals.sharedLoc = testMap.SharedPath;
            return form1.OpenMap(testMap.Write(MapPath(name)));
        }

        protected MapForm Reopen(MapForm mapForm)
        {
            string path = mapForm.map.path;
            mapForm.Close();
            return form1.OpenMap(path);
        }

        /// <summary>
        /// Chooses a tag in the window's tree, by type.
        /// </summary>
        protected static void Select(MapForm mapForm, int tagIndex)
        {
            Tag tag = mapForm.map.tags.tagsList[tagIndex];
            mapForm.sortBox.SelectedIndex = 0;
            mapForm.typeBox.SelectedIndex = 0;
            foreach (TreeNode typeNode in mapForm.tagTree.Nodes)
                if (typeNode.Text == tag.Type)
                    foreach (TreeNode node in typeNode.Nodes)
                        if (node.Text == tag.Path)
                            mapForm.tagTree.SelectedNode = node;
        }

        /// <summary>
        /// Acts on the next modal window once it is shown, other than one already answered, as a
        /// user would. Disposing the returned timer stops waiting.
        /// </summary>
        protected static Timer OnNextDialog(Action<Form> act, Form answered = null)
        {
            Timer timer = new Timer();
            timer.Interval = 200;
            timer.Tick += delegate
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Modal && form.Visible && form != answered);
                if (dialog == null)
                    return;
                timer.Dispose();
                act(dialog);
            };
            timer.Start();
            return timer;
        }

        /// <summary>
        /// Answers the next file dialog with a path, typed as its file name, then the dialog after
        /// it, if any.
        /// </summary>
        protected static Timer AnswerFileDialog(string path, Action<Form> then = null)
        {
            return OnNextDialog(form =>
            {
                // The file name is the topmost of the dialog's boxes under its file list.
                form.Controls.OfType<ComboBox>().Where(box => box.GetType() == typeof(ComboBox)).OrderBy(box => box.Top).First().Text = path;
                form.Controls.OfType<Button>().First(button => button.Text == "Save" || button.Text == "Open").PerformClick();
                if (then != null)
                    OnNextDialog(then, form);
            });
        }

        /// <summary>
        /// Clicks a button of one of the window's tabs.
        /// </summary>
        protected static void Click(MapForm mapForm, string tab, string button)
        {
            TabPage page = mapForm.tabs.TabPages.Cast<TabPage>().First(p => p.Text == tab);
            mapForm.tabs.SelectedTab = page;
            page.Controls.OfType<FlowLayoutPanel>().First().Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
        }

        /// <summary>
        /// Clicks a button of the window's tool strip.
        /// </summary>
        protected static void ClickTool(MapForm mapForm, string button)
        {
            ToolStrip toolStrip = mapForm.Controls.OfType<ToolStrip>().First(strip => !(strip is StatusStrip));
            toolStrip.Items.Cast<ToolStripItem>().First(item => item.Text == button).PerformClick();
        }

        /// <summary>
        /// The texts of a list's rows.
        /// </summary>
        protected static string[][] Rows(ListView listView)
        {
            return listView.Items.Cast<ListViewItem>()
                .Select(item => item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(sub => sub.Text).ToArray()).ToArray();
        }

        protected static byte[] ReadBytes(string path, long offset, int count)
        {
            using (BinaryReader br = new BinaryReader(File.OpenRead(path)))
            {
                br.BaseStream.Position = offset;
                return br.ReadBytes(count);
            }
        }

        protected static int ReadInt(string path, long offset)
        {
            return BitConverter.ToInt32(ReadBytes(path, offset, 4), 0);
        }
    }
}
