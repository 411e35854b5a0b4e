using System;
using System.IO;
using System.Windows.Forms;
using System.Drawing;

namespace Dark
{
    /// <summary>
    /// All node types subclass this.
    /// </summary>
    public class BaseNode
    {
        /// <summary>
        /// <c>map</c> lets the <c>BaseNode</c> update because all
        /// <c>BaseNode</c> controls are treated the exact same across
        /// maps.
        /// </summary>
        public Map map;

        /// <summary>
        /// <c>Parent</c> provides the parent <c>StructNode</c> and
        /// labels it as the parent by being <c>null</c>.
        /// </summary>
        public StructNode Parent;

        /// <summary>
        /// Identifies the name of the node.
        /// </summary>
        public string Name;

        /// <summary>
        /// Where the node is located relative to its parent or
        /// the magic offset.
        /// </summary>
        public int Offset;

        public bool Visible;
        /// <summary>
        /// The size of the type of data the node is.
        /// </summary>
        public int Size;
        public NodeType NodeType;
        public bool IsVisible;
        
        public virtual void UpdateVisibility()
        {
        }
        /// <summary>
        /// Called when each chunk is initiated.
        /// </summary>
        public virtual void InitializeControls()
        {
        }
        /// <summary>
        /// Callled when a map tag changes tags or the map itself is
        /// loaded.
        /// </summary>
        /// <param name="br">The file stream reader.</param>
        /// <param name="seekOffset">A translation offset.</param>
        public virtual void ReadValue(BinaryReader br, int seekOffset)
        {
        }
        /// <summary>
        /// Called when a control in the node changes and Dark needs to save
        /// the data.
        /// </summary>
        /// <param name="bw">The file stream writer.</param>
        /// <param name="seekOffset">A translation offset.</param>
        public virtual void SaveChanges(BinaryWriter bw, int seekOffset)
        {
        }
        /// <summary>
        /// Initializes all the controls. Each subclass is different and provides
        /// its own implementation based on the specifically provided data.
        /// </summary>
        /// <param name="pnl">The panel that will parent this controls.</param>
        /// <param name="xpos">The x coord to place this control (generally not
        /// used).</param>
        /// <param name="ypos">The y coord to place this control (generally used).
        /// </param>
        /// <returns>The y value after this control has been placed.</returns>
        public virtual int DisplayControls(Panel pnl, int xpos, int ypos)
        {
            return ypos;
        }
    }

    /// <summary>
    /// <c>StructNode</c> isn't specified in the definitions, it's created
    /// within the loops defined.
    /// </summary>
    public class StructNode : BaseNode
    {
        public int yposPanel;
        public Color Colour;
        public bool Enabled;
        public Panel panel;
        public Label label;
        public ComboBox combobox;
        public int chunkCount;
        public int translation;
        public int atmChunk;
        public StructNode(Map map, StructNode Parent, string Name, string Offset, string Visible, string Size)
        {
            this.map = map;
            this.Parent = Parent;
            this.Name = Name;
            this.Offset = int.Parse(Offset);
            this.Visible = bool.Parse(Visible);
            this.Size = int.Parse(Size);
            this.NodeType = NodeType.Reflexive;
        }

        public override void UpdateVisibility()
        {
            IsVisible = Globals.MetaEditorShownItems[0];
        }
        /// <summary>
        /// Creates the <c>panel</c>, the <c>label</c> and
        /// the <c>combobox</c>.
        /// </summary>
        public override void InitializeControls()
        {
            panel = new Panel();
            label = new Label();
            combobox = new ComboBox();
        }
        /// <summary>
        /// Reads the chunk count and <c>translation</c>, then resets
        /// <c>combobox</c> to the first chunk.
        /// </summary>
        public override void ReadValue(BinaryReader br, int seekOffset)
        {
            // A seekOffset of -1 means the selected tag's meta. Any other value is an absolute
            // chunk start from the parent reflexive.
            br.BaseStream.Position = (seekOffset == -1 ? map.tags.tagsList[map.tags.selectedIndex].MetaOffset : seekOffset) + Offset;
            chunkCount = br.ReadInt32();
            translation = br.ReadInt32();

            // The stored pointer is made into a file offset using the sbsp's own magic for sbsp
            // tags, or the secondary magic otherwise.
            translation -= map.tags.tagsList[map.tags.selectedIndex].Type == "sbsp" ? map.sbsp.sbspInfoList[map.sbsp.FindIndexByTagID(map.tags.tagsList[map.tags.selectedIndex].Ident)].Magic : map.index.secondaryMagic;

            atmChunk = translation;
            if (combobox.SelectedIndex != -1)
            {
                // Keeps the chunk the combobox already had selected. The reset below then sets the
                // selection back to 0, while atmChunk still reflects the old index.
                atmChunk += combobox.SelectedIndex * Size;
            }
            // A negative result means the pointer is unused, so the block is greyed out and its
            // children are not read.
            if (translation < 0)
            {
                Enabled = panel.Enabled = false;
                return;
            }
            else
            {
                Enabled = panel.Enabled = true;
            }
            // Only "0" is listed here. The remaining indices are added lazily on the first
            // dropdown, and the null Tag marks that as still pending.
            combobox.Items.Clear();
            combobox.Items.Add("0");
            combobox.SelectedIndex = 0;
            combobox.Tag = null;
        }
        /// <summary>
        /// Lays out the controls within their respected parents including
        /// <c>panel</c>, <c>label</c> and <c>combobox</c>.
        /// </summary>
        /// <param name="pnl">The panel to be parented.</param>
        /// <param name="xpos">The x coord to place the node at.</param>
        /// <param name="ypos">The y coord to place the node at.</param>
        /// <returns>The y coord for the next control to use.</returns>
        public override int DisplayControls(Panel pnl, int xpos, int ypos)
        {
            Color initial = Parent == null ? pnl.BackColor : Parent.Colour;
            int r = initial.R + Globals.rShift;
            // A channel that would pass 255 restarts at the starting color, so nested blocks cycle
            // through shades.
            r = r > 255 ? Globals.ReflexiveStartingColor.R : r;
            int g = initial.G + Globals.gShift;
            g = g > 255 ? Globals.ReflexiveStartingColor.G : g;
            int b = initial.B + Globals.bShift;
            b = b > 255 ? Globals.ReflexiveStartingColor.B : b;
            Colour = Color.FromArgb(r, g, b);

            panel.Controls.Clear();
            panel.Left = xpos;
            panel.Top = ypos;
            panel.Width = pnl.Width - 24;
            panel.BackColor = Colour;
            panel.BorderStyle = BorderStyle.Fixed3D;

            yposPanel = 6;

            //Place the label
            label.AutoSize = true;
            label.Text = Name;
            label.Left = xpos;
            label.Top = yposPanel;
            panel.Controls.Add(label);
            yposPanel += label.Height + 3;

            //Place the combobox
            combobox.Left = xpos;
            combobox.Top = yposPanel;
            combobox.Width = panel.Width - 24;

            // Handlers are attached on every call while the block is enabled, so repeated layouts
            // add duplicate subscriptions.
            if (Enabled)
            {
                panel.MouseEnter += new System.EventHandler(panel_MouseEnter);
                panel.MouseLeave += new System.EventHandler(panel_MouseLeave);

                //Set events for combobox
                combobox.DropDownStyle = ComboBoxStyle.DropDownList;
                combobox.DropDown += new System.EventHandler(combobox_DropDown);
                combobox.SelectedIndexChanged += new System.EventHandler(combobox_SelectedIndexChanged);
            }
            //Add control to panel
            panel.Controls.Add(combobox);
            combobox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            yposPanel += combobox.Height + 12;


            panel.Height = yposPanel;

            pnl.Controls.Add(panel);
            if (Parent != null)
            {
                panel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            }
            else
            {
                // Only top-level blocks are registered with the reader's control list; nested ones
                // live inside their parent's panel.
                map.entReader.RControls.Add(panel);
            }

            return ypos + panel.Height + 6;
        }

        void panel_MouseLeave(object sender, EventArgs e)
        {
            map.ProgressLabel.Text = "Idle";
        }
        void panel_MouseEnter(object sender, EventArgs e)
        {
            map.ProgressLabel.Text = "Idle";
        }

        void combobox_DropDown(object sender, EventArgs e)
        {
            if (combobox.Tag == null)
            {
                for (int i = 1; i < chunkCount; i++)
                {
                    combobox.Items.Add(i.ToString());
                }
                combobox.Tag = "1";
            }
        }

        void combobox_SelectedIndexChanged(object sender, EventArgs e)
        {
            BinaryReader br = new BinaryReader(new FileStream(map.path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite));

            // Start of the chosen chunk: each chunk is Size bytes after the first.
            atmChunk = translation + combobox.SelectedIndex * Size;

            for (int i = 0; i < map.entReader.Nodes.Count; i++)
            {
                if (map.entReader.Nodes[i].IsVisible && map.entReader.Nodes[i].Parent != null)
                {
                    BaseNode parentNode;
                    //Walk up the chain of parents
                    for (parentNode = map.entReader.Nodes[i]; parentNode.Parent != null; parentNode = parentNode.Parent)
                    {
                        //If you found the parent that the loop is being modified, then update its stuffs
                        if (parentNode.Parent == this)
                        {
                            // This block's own reflexives are read relative to its chunk. Other
                            // nodes, deeper reflexives too, use their direct parent's chunk, and
                            // they are skipped when that parent is disabled.
                            if (map.entReader.Nodes[i].NodeType == NodeType.Reflexive && map.entReader.Nodes[i].Parent == this)
                            {
                                map.entReader.Nodes[i].ReadValue(br, atmChunk);
                            }
                            else
                            {
                                if (!map.entReader.Nodes[i].Parent.Enabled) break;
                                map.entReader.Nodes[i].ReadValue(br, map.entReader.Nodes[i].Parent.atmChunk);
                            }
                            break;
                        }
                    }
                }
                
            }
            br.Close();
        }
    }
}
