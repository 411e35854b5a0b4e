/*
 * Builds one map's window and loads its Map, which reports through the progress bar and status
 * label. The tabs are built by the helpers here and by the partial class's Build methods.
 * Selecting a tree node turns its type and path into map.tags.selectedIndex, and ShowSelectedTag
 * then refreshes every tab. Edits that change the file, such as saving details, duplicating or
 * injecting from the cloner memory, call ReloadMap, which reads the map again and selects the same
 * index. Each cloner memory node carries a Tag whose meta was written to a temporary file.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Dark
{
    /// <summary>
    /// One map's window: the tag tree and the cloner memory on the left, a tab for each kind of
    /// work on the right, and the map's progress on the status strip.
    /// </summary>
    public partial class MapForm : Form
    {
        public Map map;
        /// <summary>
        /// Passed to Globals when the cloner memory changes.
        /// </summary>
        public Form1 form1;
        /// <summary>
        /// The cloner memory, kept the same in every map window by Globals.
        /// </summary>
        public TreeView clonerMemoryTree;
        public TreeView tagTree;
        public ToolStripComboBox sortBox;
        public ToolStripComboBox typeBox;
        public TabControl tabs;
        public PropertyGrid detailsGrid;
        public PropertyGrid headerGrid;
        public PropertyGrid indexGrid;
        private ToolStripProgressBar progressBar;
        private ToolStripStatusLabel statusLabel;

        public MapForm(Form1 form1, string path)
        {
            this.form1 = form1;
            this.Text = path;
            this.ClientSize = new Size(1100, 700);

            StatusStrip statusStrip = new StatusStrip();
            progressBar = new ToolStripProgressBar();
            statusLabel = new ToolStripStatusLabel("Idle");
            statusStrip.Items.Add(progressBar);
            statusStrip.Items.Add(statusLabel);
            // The Map gets the progress bar and status label, so both exist before Load runs.
            map = new Map(progressBar, statusLabel);
            map.Load(path);
            map.EndProgress();

            ToolStrip toolStrip = new ToolStrip();
            sortBox = new ToolStripComboBox();
            sortBox.DropDownStyle = ComboBoxStyle.DropDownList;
            sortBox.Items.AddRange(new object[] { "By type", "By folder" });
            typeBox = new ToolStripComboBox();
            typeBox.DropDownStyle = ComboBoxStyle.DropDownList;
            toolStrip.Items.Add(new ToolStripLabel("Sort"));
            toolStrip.Items.Add(sortBox);
            toolStrip.Items.Add(new ToolStripLabel("Type"));
            toolStrip.Items.Add(typeBox);
            toolStrip.Items.Add(new ToolStripSeparator());
            toolStrip.Items.Add("Duplicate", null, delegate { Duplicate(); });
            toolStrip.Items.Add("Extract meta", null, delegate { ExtractMeta(); });
            toolStrip.Items.Add("Add to cloner memory", null, delegate { AddToClonerMemory(); });

            tagTree = new TreeView();
            tagTree.Dock = DockStyle.Fill;
            tagTree.HideSelection = false;
            tagTree.AfterSelect += tagTree_AfterSelect;

            clonerMemoryTree = new TreeView();
            clonerMemoryTree.Dock = DockStyle.Fill;
            clonerMemoryTree.HideSelection = false;
            ContextMenuStrip clonerMenu = new ContextMenuStrip();
            clonerMenu.Items.Add("Inject into this map", null, delegate { InjectClonerNode(); });
            clonerMenu.Items.Add("Remove", null, delegate { RemoveClonerNode(); });
            clonerMemoryTree.ContextMenuStrip = clonerMenu;
            // A right-click selects the node, so the context menu acts on the node that was
            // clicked.
            clonerMemoryTree.NodeMouseClick += delegate(object sender, TreeNodeMouseClickEventArgs e) { clonerMemoryTree.SelectedNode = e.Node; };
            foreach (TreeNode node in Globals.clonerMemoryNodes)
                clonerMemoryTree.Nodes.Add((TreeNode)node.Clone());

            SplitContainer left = new SplitContainer();
            left.Orientation = Orientation.Horizontal;
            left.Size = new Size(320, 650);
            left.SplitterDistance = 420;
            left.Dock = DockStyle.Fill;
            left.Panel1.Controls.Add(tagTree);
            GroupBox clonerBox = new GroupBox();
            clonerBox.Text = "Cloner memory";
            clonerBox.Dock = DockStyle.Fill;
            clonerBox.Controls.Add(clonerMemoryTree);
            left.Panel2.Controls.Add(clonerBox);

            tabs = new TabControl();
            tabs.Dock = DockStyle.Fill;
            tabs.Multiline = true;
            detailsGrid = new PropertyGrid();
            AddButton(AddTab("Details", detailsGrid), "Save", delegate { SaveDetails(); });
            headerGrid = new PropertyGrid();
            AddButton(AddTab("Header", headerGrid), "Save", delegate { map.header.WriteHeader(); });
            indexGrid = new PropertyGrid();
            AddButton(AddTab("Index", indexGrid), "Save", delegate { map.index.WriteIndex(); });
            BuildMetaTab();
            BuildReferencesTab();
            BuildStringsTabs();
            BuildBitmapTab();
            BuildRawTabs();

            SplitContainer split = new SplitContainer();
            split.Size = this.ClientSize;
            // The left side keeps its width when the window is resized.
            split.FixedPanel = FixedPanel.Panel1;
            split.SplitterDistance = 320;
            split.Dock = DockStyle.Fill;
            split.Panel1.Controls.Add(left);
            split.Panel2.Controls.Add(tabs);

            this.Controls.Add(split);
            this.Controls.Add(toolStrip);
            this.Controls.Add(statusStrip);

            // The grids are bound once and only refreshed after a reload.
            headerGrid.SelectedObject = new HeaderControl(map);
            indexGrid.SelectedObject = new IndexControl(map);
            // The types and sort order are set before the handlers are attached, so LoadTree runs
            // once, by the explicit call below.
            LoadTypes();
            sortBox.SelectedIndex = 0;
            sortBox.SelectedIndexChanged += delegate { LoadTree(); };
            typeBox.SelectedIndexChanged += delegate { LoadTree(); };
            LoadTree();
            LoadStrings();
        }

        /// <summary>
        /// Adds a tab holding content under a bar for its buttons, and returns the bar.
        /// </summary>
        FlowLayoutPanel AddTab(string title, Control content)
        {
            TabPage page = new TabPage(title);
            FlowLayoutPanel bar = new FlowLayoutPanel();
            bar.Dock = DockStyle.Top;
            bar.AutoSize = true;
            content.Dock = DockStyle.Fill;
            page.Controls.Add(content);
            // The bar is added after the content; WinForms docks later-added controls first, so
            // the fill content takes only the space left below the bar.
            page.Controls.Add(bar);
            tabs.TabPages.Add(page);
            return bar;
        }

        Button AddButton(FlowLayoutPanel bar, string text, EventHandler click)
        {
            Button button = new Button();
            button.Text = text;
            button.AutoSize = true;
            button.Click += click;
            bar.Controls.Add(button);
            return button;
        }

        ComboBox AddComboBox(FlowLayoutPanel bar, int width, EventHandler changed)
        {
            ComboBox combobox = new ComboBox();
            combobox.DropDownStyle = ComboBoxStyle.DropDownList;
            combobox.Width = width;
            combobox.SelectedIndexChanged += changed;
            bar.Controls.Add(combobox);
            return combobox;
        }

        /// <summary>
        /// A list of rows, one of which can be chosen.
        /// </summary>
        ListView NewListView(string[] columns, int[] widths)
        {
            ListView listView = new ListView();
            listView.View = View.Details;
            listView.FullRowSelect = true;
            listView.MultiSelect = false;
            listView.HideSelection = false;
            for (int i = 0; i < columns.Length; i++)
                listView.Columns.Add(columns[i], widths[i]);
            return listView;
        }

        Label AddLabel(FlowLayoutPanel bar, string text)
        {
            Label label = new Label();
            label.Text = text;
            label.AutoSize = true;
            label.Padding = new Padding(0, 6, 0, 0);
            bar.Controls.Add(label);
            return label;
        }

        public Tag SelectedTag
        {
            // Throws when selectedIndex is -1, so callers check it first.
            get { return map.tags.tagsList[map.tags.selectedIndex]; }
        }

        /// <summary>
        /// The type filter: every type, or one of the map's.
        /// </summary>
        void LoadTypes()
        {
            string selected = typeBox.Text;
            typeBox.Items.Clear();
            typeBox.Items.Add("(all)");
            typeBox.Items.AddRange(map.tags.tagTypes.ToArray());
            // Keeps the previous type if the map still has it; otherwise IndexOf gives -1 and
            // Math.Max picks "(all)" at 0.
            typeBox.SelectedIndex = Math.Max(0, typeBox.Items.IndexOf(selected));
        }

        public void LoadTree()
        {
            // The sort box's position is cast directly, so its items must stay in the enum's
            // order.
            map.tags.sortTagsBy = (SortTagsBy)sortBox.SelectedIndex;
            // An empty type is passed for "(all)".
            string type = typeBox.SelectedIndex <= 0 ? string.Empty : typeBox.SelectedItem.ToString();
            tagTree.BeginUpdate();
            tagTree.Nodes.Clear();
            tagTree.Nodes.AddRange(map.tags.LoadTagsIntoTreenodes(type));
            tagTree.EndUpdate();
        }

        /// <summary>
        /// A tag's node is a path under its type, or, by folder, a leaf named path.type.
        /// </summary>
        void tagTree_AfterSelect(object sender, TreeViewEventArgs e)
        {
            TreeNode node = e.Node;
            string type, path;
            // The folder layout is used only when no type filter is set.
            if (map.tags.sortTagsBy == SortTagsBy.FolderHierarchy && typeBox.SelectedIndex <= 0)
            {
                // Folder nodes that have children are not tags.
                if (node.Nodes.Count != 0)
                    return;
                // Types are four characters long.
                path = node.FullPath.Substring(0, node.FullPath.Length - 5);
                type = node.FullPath.Substring(path.Length + 1);
            }
            else
            {
                // Top-level type nodes are not tags.
                if (node.Parent == null)
                    return;
                type = node.Parent.Text;
                path = node.Text;
            }
            map.tags.selectedIndex = map.tags.FindTagIndexByTypeAndPath(type, path);
            ShowSelectedTag();
        }

        /// <summary>
        /// Shows the selected tag in every tab that works on it.
        /// </summary>
        public void ShowSelectedTag()
        {
            detailsGrid.SelectedObject = new DetailsControl(map);
            ShowMeta();
            ClearReferences();
            // Only these types load raw data; every other type clears rdh, so the raw-based tabs
            // below show nothing.
            switch (SelectedTag.Type)
            {
                case "matg":
                case "mode":
                case "bitm":
                case "snd!":
                case "ltmp":
                    map.rawData.LoadSelectedTag();
                    break;
                default:
                    map.rawData.rdh = null;
                    break;
            }
            // These four read rdh, so they run after it is set.
            ShowUnicode();
            ShowBitmaps();
            ShowRawChunks();
            ShowPalettes();
        }

        /// <summary>
        /// Reads the map again after a change that moved its data, and shows the same tag.
        /// </summary>
        public void ReloadMap()
        {
            // Kept because Load builds the tag list again.
            int selected = map.tags.selectedIndex;
            // The model window is disposed before the map is read again.
            map.mode.Dispose();
            map.Load(map.path);
            map.EndProgress();
            map.tags.selectedIndex = selected;
            headerGrid.Refresh();
            indexGrid.Refresh();
            LoadTypes();
            LoadTree();
            LoadStrings();
            // Nothing is shown when no tag was selected.
            if (selected != -1)
                ShowSelectedTag();
        }

        void SaveDetails()
        {
            if (map.tags.selectedIndex == -1)
                return;
            // The tag's details are written and the map is then read again.
            map.tags.WriteSelectedTag();
            ReloadMap();
        }

        void Duplicate()
        {
            if (map.tags.selectedIndex == -1)
                return;
            map.tags.DuplicateSelectedTag();
            ReloadMap();
        }

        void ExtractMeta()
        {
            if (map.tags.selectedIndex != -1)
                map.TempExtract(SelectedTag.MetaOffset, SelectedTag.MetaSize);
        }

        /// <summary>
        /// Writes the selected tag's meta to a file and puts the tag in every window's memory.
        /// </summary>
        void AddToClonerMemory()
        {
            if (map.tags.selectedIndex == -1)
                return;
            Tag tag = SelectedTag;
            // The meta goes to a temporary file whose path stays on the Tag, so it can be injected
            // into any map later.
            tag.MetaExtractPath = Path.GetTempFileName();
            BinaryReader br = new BinaryReader(new FileStream(map.path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite));
            br.BaseStream.Position = tag.MetaOffset;
            File.WriteAllBytes(tag.MetaExtractPath, br.ReadBytes(tag.MetaSize));
            br.Close();
            TreeNode node = new TreeNode(tag.Type + " " + tag.Path);
            node.Tag = tag;
            // form1 is passed so Globals can update the cloner tree in every window.
            Globals.AddClonerMemoryNode(node, form1);
        }

        void InjectClonerNode()
        {
            if (clonerMemoryTree.SelectedNode == null)
                return;
            Tag tag = (Tag)clonerMemoryTree.SelectedNode.Tag;
            // The meta is read back from the temporary file and injected, then the map is read
            // again.
            map.TagInjector(tag, File.ReadAllBytes(tag.MetaExtractPath));
            ReloadMap();
        }

        void RemoveClonerNode()
        {
            if (clonerMemoryTree.SelectedNode == null)
                return;
            // The node's position is used, which is the same in every window because Globals keeps
            // the trees alike.
            File.Delete(((Tag)clonerMemoryTree.SelectedNode.Tag).MetaExtractPath);
            Globals.RemoveClonerMemoryNode(clonerMemoryTree.SelectedNode.Index, form1);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // The model window is disposed along with the map window.
            map.mode.Dispose();
        }
    }
}
