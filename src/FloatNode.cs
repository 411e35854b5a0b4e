/*
 * Defines six editor nodes that share one pattern, one for each fixed-width number: a 32-bit
 * float, signed and unsigned 32-bit and 16-bit integers, and a byte. Each node is built from
 * string attributes and gets its controls from InitializeControls. ReadValue then seeks to the
 * field, reads it into val and shows it in a text box. DisplayControls lays a caption, the box and
 * the field name out in one row and, when the parent allows it, hooks the box so each valid edit
 * updates val. SaveChanges writes val back at the same position and width, and the box's Tag holds
 * the last text that parsed.
 */
using System.IO;
using System.Windows.Forms;

namespace Dark
{
    /// <summary>
    /// Edits a single-precision field; Size 4 matches the bytes ReadSingle reads and Write(float)
    /// writes.
    /// </summary>
    public class FloatNode : BaseNode
    {
        /// <summary>
        /// label is the type caption on the left; label2 shows the field's Name to the right of the
        /// box.
        /// </summary>
        private Label label;
        private TextBox textbox;
        private Label label2;
        /// <summary>
        /// The current value: set by ReadValue and by each edit that parses, and the only thing
        /// SaveChanges writes.
        /// </summary>
        private float val;

        /// <summary>
        /// Offset and Visible arrive as text and are parsed here, so text that int.Parse or
        /// bool.Parse rejects throws before the node exists; bool.Parse accepts "true" or "false"
        /// in any letter case.
        /// </summary>
        public FloatNode(Map map, StructNode Parent, string Name, string Offset, string Visible)
        {
            this.map = map;
            this.Parent = Parent;

            this.Name = Name;
            this.Offset = int.Parse(Offset);
            this.Visible = bool.Parse(Visible);
            this.Size = 4;
            this.NodeType = NodeType.Float;
        }
        /// <summary>
        /// Must run before ReadValue or DisplayControls, because both use these controls.
        /// </summary>
        public override void InitializeControls()
        {
            label = new Label();
            textbox = new TextBox();
            label2 = new Label();
        }
        public override void UpdateVisibility()
        {
            // Index 7 of the shared shown-items array is this type's switch; each node class reads
            // its own fixed index.
            IsVisible = Globals.MetaEditorShownItems[7];
        }
        public override void ReadValue(BinaryReader br, int seekOffset)
        {
            // A seekOffset of -1 makes the field relative to the meta of the currently selected
            // tag; any other value is used as the base directly. With MetaOffset 4096 and Offset
            // 12 the reader lands on 4108.
            br.BaseStream.Position = (seekOffset == -1 ? map.tags.tagsList[map.tags.selectedIndex].MetaOffset : seekOffset) + Offset;
            val = br.ReadSingle();
            // Tag is set before Text because setting Text raises TextChanged once the handler is
            // hooked, and that handler falls back to Tag when the text fails to parse.
            textbox.Tag = val.ToString();
            textbox.Text = val.ToString();
        }
        public override void SaveChanges(BinaryWriter bw, int seekOffset)
        {
            // Uses the same base rule as ReadValue, so a read and a save with the same seekOffset
            // touch the same 4 bytes.
            bw.BaseStream.Position = (seekOffset == -1 ? map.tags.tagsList[map.tags.selectedIndex].MetaOffset : seekOffset) + Offset;
            bw.Write(val);
        }
        public override int DisplayControls(Panel pnl, int xpos, int ypos)
        {
            // Lays out one row from left to right: caption, a 2-pixel gap, the box, another gap,
            // then the field name.
            label.AutoSize = true;
            label.Text = "Float";
            label.Left = xpos;
            label.Top = ypos;
            pnl.Controls.Add(label);
            xpos += label.Width + 2;
            // The box is raised 3 pixels and ypos is lowered again afterwards, so both labels sit
            // on the same top and line up with the box text.
            ypos -= 3;
            textbox.Left = xpos;
            textbox.Top = ypos;
            pnl.Controls.Add(textbox);
            xpos += textbox.Width + 2;
            ypos += 3;
            label2.AutoSize = true;
            label2.Text = Name;
            label2.Left = xpos;
            label2.Top = ypos;
            pnl.Controls.Add(label2);
            // Only a node with no parent or an enabled parent takes edits; otherwise the box shows
            // the value but typing never reaches val, so SaveChanges writes back what was read.
            if (Parent == null || Parent.Enabled)
            {
                textbox.TextChanged += textbox_TextChanged;
            }
            // Returns the top of the next row: this row's top plus the box height plus 6. For a
            // row at 10 with a 20-pixel box, the result is 36.
            return ypos + textbox.Height + 6;
        }
        /// <summary>
        /// Keeps val and the box in step. Text that parses becomes val and the new last-good text.
        /// Text that fails is replaced with Tag, which raises TextChanged again; that text parses.
        /// Clearing the box or typing "abc" therefore restores the previous value at once.
        /// </summary>
        void textbox_TextChanged(object sender, System.EventArgs e)
        {
            float test;
            if (float.TryParse(textbox.Text, out test))
            {
                val = test;
                textbox.Tag = textbox.Text;
            }
            else textbox.Text = textbox.Tag.ToString();
        }
    }
    /// <summary>
    /// Signed 4-byte variant with the same row layout and edit cycle as FloatNode.
    /// </summary>
    public class Int32Node : BaseNode
    {
        private Label label;
        private TextBox textbox;
        private Label label2;
        private int val;

        public Int32Node(Map map, StructNode Parent, string Name, string Offset, string Visible)
        {
            this.map = map;
            this.Parent = Parent;

            this.Name = Name;
            this.Offset = int.Parse(Offset);
            this.Visible = bool.Parse(Visible);
            this.Size = 4;
            this.NodeType = NodeType.Int;
        }
        public override void InitializeControls()
        {
            label = new Label();
            textbox = new TextBox();
            label2 = new Label();
        }
        public override void UpdateVisibility()
        {
            // Index 8 of the shown-items array controls this type.
            IsVisible = Globals.MetaEditorShownItems[8];
        }
        public override void ReadValue(BinaryReader br, int seekOffset)
        {
            // Base is the selected tag's MetaOffset when seekOffset is -1, otherwise seekOffset;
            // the field's Offset is added to either.
            br.BaseStream.Position = (seekOffset == -1 ? map.tags.tagsList[map.tags.selectedIndex].MetaOffset : seekOffset) + Offset;
            val = br.ReadInt32();
            // Tag first, then Text, so the last-good text already matches the new value when
            // TextChanged fires.
            textbox.Tag = val.ToString();
            textbox.Text = val.ToString();
        }
        public override void SaveChanges(BinaryWriter bw, int seekOffset)
        {
            bw.BaseStream.Position = (seekOffset == -1 ? map.tags.tagsList[map.tags.selectedIndex].MetaOffset : seekOffset) + Offset;
            bw.Write(val);
        }
        public override int DisplayControls(Panel pnl, int xpos, int ypos)
        {
            label.AutoSize = true;
            label.Text = "Int32";
            label.Left = xpos;
            label.Top = ypos;
            pnl.Controls.Add(label);
            xpos += label.Width + 2;
            ypos -= 3;
            textbox.Left = xpos;
            textbox.Top = ypos;
            pnl.Controls.Add(textbox);
            xpos += textbox.Width + 2;
            ypos += 3;
            label2.AutoSize = true;
            label2.Text = Name;
            label2.Left = xpos;
            label2.Top = ypos;
            pnl.Controls.Add(label2);
            if (Parent == null || Parent.Enabled)
            {
                textbox.TextChanged += textbox_TextChanged;
            }
            return ypos + textbox.Height + 6;
        }
        /// <summary>
        /// int.TryParse rejects anything outside the 32-bit range, so typing 2147483648 reverts the
        /// box to the last value that parsed; a leading minus sign is accepted.
        /// </summary>
        void textbox_TextChanged(object sender, System.EventArgs e)
        {
            int test;
            if (int.TryParse(textbox.Text, out test))
            {
                val = test;
                textbox.Tag = textbox.Text;
            }
            else textbox.Text = textbox.Tag.ToString();
        }
    }
    /// <summary>
    /// Unsigned 4-byte variant; val goes back out as 4 bytes through Write(uint).
    /// </summary>
    public class UInt32Node : BaseNode
    {
        private Label label;
        private TextBox textbox;
        private Label label2;
        private uint val;

        public UInt32Node(Map map, StructNode Parent, string Name, string Offset, string Visible)
        {
            this.map = map;
            this.Parent = Parent;

            this.Name = Name;
            this.Offset = int.Parse(Offset);
            this.Visible = bool.Parse(Visible);
            this.Size = 4;
            this.NodeType = NodeType.UInt;
        }
        public override void InitializeControls()
        {
            label = new Label();
            textbox = new TextBox();
            label2 = new Label();
        }
        public override void UpdateVisibility()
        {
            // Index 9 of the shown-items array controls this type.
            IsVisible = Globals.MetaEditorShownItems[9];
        }
        public override void ReadValue(BinaryReader br, int seekOffset)
        {
            br.BaseStream.Position = (seekOffset == -1 ? map.tags.tagsList[map.tags.selectedIndex].MetaOffset : seekOffset) + Offset;
            // Reads the same 4 bytes an Int32Node would, but shows patterns above 2147483647 as
            // large positive numbers instead of negatives.
            val = br.ReadUInt32();
            textbox.Tag = val.ToString();
            textbox.Text = val.ToString();
        }
        public override void SaveChanges(BinaryWriter bw, int seekOffset)
        {
            bw.BaseStream.Position = (seekOffset == -1 ? map.tags.tagsList[map.tags.selectedIndex].MetaOffset : seekOffset) + Offset;
            bw.Write(val);
        }
        public override int DisplayControls(Panel pnl, int xpos, int ypos)
        {
            label.AutoSize = true;
            label.Text = "UInt32";
            label.Left = xpos;
            label.Top = ypos;
            pnl.Controls.Add(label);
            xpos += label.Width + 2;
            ypos -= 3;
            textbox.Left = xpos;
            textbox.Top = ypos;
            pnl.Controls.Add(textbox);
            xpos += textbox.Width + 2;
            ypos += 3;
            label2.AutoSize = true;
            label2.Text = Name;
            label2.Left = xpos;
            label2.Top = ypos;
            pnl.Controls.Add(label2);
            if (Parent == null || Parent.Enabled)
            {
                textbox.TextChanged += textbox_TextChanged;
            }
            return ypos + textbox.Height + 6;
        }
        /// <summary>
        /// Negative text such as -1 fails uint.TryParse and reverts, so only 0 through 4294967295
        /// are ever committed.
        /// </summary>
        void textbox_TextChanged(object sender, System.EventArgs e)
        {
            uint test;
            if (uint.TryParse(textbox.Text, out test))
            {
                val = test;
                textbox.Tag = textbox.Text;
            }
            else textbox.Text = textbox.Tag.ToString();
        }
    }
    /// <summary>
    /// Signed 2-byte variant; Size 2 matches ReadInt16 and Write(short).
    /// </summary>
    public class ShortNode : BaseNode
    {
        private Label label;
        private TextBox textbox;
        private Label label2;
        private short val;

        public ShortNode(Map map, StructNode Parent, string Name, string Offset, string Visible)
        {
            this.map = map;
            this.Parent = Parent;

            this.Name = Name;
            this.Offset = int.Parse(Offset);
            this.Visible = bool.Parse(Visible);
            this.Size = 2;
            this.NodeType = NodeType.Short;
        }
        public override void InitializeControls()
        {
            label = new Label();
            textbox = new TextBox();
            label2 = new Label();
        }
        public override void UpdateVisibility()
        {
            // Index 10 of the shown-items array controls this type.
            IsVisible = Globals.MetaEditorShownItems[10];
        }
        public override void ReadValue(BinaryReader br, int seekOffset)
        {
            br.BaseStream.Position = (seekOffset == -1 ? map.tags.tagsList[map.tags.selectedIndex].MetaOffset : seekOffset) + Offset;
            val = br.ReadInt16();
            textbox.Tag = val.ToString();
            textbox.Text = val.ToString();
        }
        public override void SaveChanges(BinaryWriter bw, int seekOffset)
        {
            bw.BaseStream.Position = (seekOffset == -1 ? map.tags.tagsList[map.tags.selectedIndex].MetaOffset : seekOffset) + Offset;
            bw.Write(val);
        }
        public override int DisplayControls(Panel pnl, int xpos, int ypos)
        {
            label.AutoSize = true;
            label.Text = "Short";
            label.Left = xpos;
            label.Top = ypos;
            pnl.Controls.Add(label);
            xpos += label.Width + 2;
            ypos -= 3;
            textbox.Left = xpos;
            textbox.Top = ypos;
            pnl.Controls.Add(textbox);
            xpos += textbox.Width + 2;
            ypos += 3;
            label2.AutoSize = true;
            label2.Text = Name;
            label2.Left = xpos;
            label2.Top = ypos;
            pnl.Controls.Add(label2);
            if (Parent == null || Parent.Enabled)
            {
                textbox.TextChanged += textbox_TextChanged;
            }
            return ypos + textbox.Height + 6;
        }
        /// <summary>
        /// short.TryParse limits commits to -32768 through 32767; typing 40000 reverts the box to
        /// the last good text.
        /// </summary>
        void textbox_TextChanged(object sender, System.EventArgs e)
        {
            short test;
            if (short.TryParse(textbox.Text, out test))
            {
                val = test;
                textbox.Tag = textbox.Text;
            }
            else textbox.Text = textbox.Tag.ToString();
        }
    }
    /// <summary>
    /// Unsigned 2-byte variant; Size 2 matches ReadUInt16 and Write(ushort).
    /// </summary>
    public class UShortNode : BaseNode
    {
        private Label label;
        private TextBox textbox;
        private Label label2;
        private ushort val;

        public UShortNode(Map map, StructNode Parent, string Name, string Offset, string Visible)
        {
            this.map = map;
            this.Parent = Parent;

            this.Name = Name;
            this.Offset = int.Parse(Offset);
            this.Visible = bool.Parse(Visible);
            this.Size = 2;
            this.NodeType = NodeType.UShort;
        }
        public override void InitializeControls()
        {
            label = new Label();
            textbox = new TextBox();
            label2 = new Label();
        }
        public override void UpdateVisibility()
        {
            // Index 11 of the shown-items array controls this type.
            IsVisible = Globals.MetaEditorShownItems[11];
        }
        public override void ReadValue(BinaryReader br, int seekOffset)
        {
            br.BaseStream.Position = (seekOffset == -1 ? map.tags.tagsList[map.tags.selectedIndex].MetaOffset : seekOffset) + Offset;
            val = br.ReadUInt16();
            textbox.Tag = val.ToString();
            textbox.Text = val.ToString();
        }
        public override void SaveChanges(BinaryWriter bw, int seekOffset)
        {
            bw.BaseStream.Position = (seekOffset == -1 ? map.tags.tagsList[map.tags.selectedIndex].MetaOffset : seekOffset) + Offset;
            bw.Write(val);
        }
        public override int DisplayControls(Panel pnl, int xpos, int ypos)
        {
            label.AutoSize = true;
            label.Text = "UShort";
            label.Left = xpos;
            label.Top = ypos;
            pnl.Controls.Add(label);
            xpos += label.Width + 2;
            ypos -= 3;
            textbox.Left = xpos;
            textbox.Top = ypos;
            pnl.Controls.Add(textbox);
            xpos += textbox.Width + 2;
            ypos += 3;
            label2.AutoSize = true;
            label2.Text = Name;
            label2.Left = xpos;
            label2.Top = ypos;
            pnl.Controls.Add(label2);
            if (Parent == null || Parent.Enabled)
            {
                textbox.TextChanged += textbox_TextChanged;
            }
            return ypos + textbox.Height + 6;
        }
        /// <summary>
        /// Accepts 0 through 65535; 65536 or any negative number fails and reverts.
        /// </summary>
        void textbox_TextChanged(object sender, System.EventArgs e)
        {
            ushort test;
            if (ushort.TryParse(textbox.Text, out test))
            {
                val = test;
                textbox.Tag = textbox.Text;
            }
            else textbox.Text = textbox.Tag.ToString();
        }
    }
    /// <summary>
    /// Single-byte variant; Size 1, and SaveChanges writes exactly one byte.
    /// </summary>
    public class ByteNode : BaseNode
    {
        private Label label;
        private TextBox textbox;
        private Label label2;
        private byte val;

        public ByteNode(Map map, StructNode Parent, string Name, string Offset, string Visible)
        {
            this.map = map;
            this.Parent = Parent;

            this.Name = Name;
            this.Offset = int.Parse(Offset);
            this.Visible = bool.Parse(Visible);
            this.Size = 1;
            this.NodeType = NodeType.Byte;
        }
        public override void InitializeControls()
        {
            label = new Label();
            textbox = new TextBox();
            label2 = new Label();
        }
        public override void UpdateVisibility()
        {
            // Index 12 of the shown-items array controls this type.
            IsVisible = Globals.MetaEditorShownItems[12];
        }
        public override void ReadValue(BinaryReader br, int seekOffset)
        {
            br.BaseStream.Position = (seekOffset == -1 ? map.tags.tagsList[map.tags.selectedIndex].MetaOffset : seekOffset) + Offset;
            val = br.ReadByte();
            textbox.Tag = val.ToString();
            textbox.Text = val.ToString();
        }
        public override void SaveChanges(BinaryWriter bw, int seekOffset)
        {
            bw.BaseStream.Position = (seekOffset == -1 ? map.tags.tagsList[map.tags.selectedIndex].MetaOffset : seekOffset) + Offset;
            bw.Write(val);
        }
        public override int DisplayControls(Panel pnl, int xpos, int ypos)
        {
            label.AutoSize = true;
            label.Text = "Byte";
            label.Left = xpos;
            label.Top = ypos;
            pnl.Controls.Add(label);
            xpos += label.Width + 2;
            ypos -= 3;
            textbox.Left = xpos;
            textbox.Top = ypos;
            pnl.Controls.Add(textbox);
            xpos += textbox.Width + 2;
            ypos += 3;
            label2.AutoSize = true;
            label2.Text = Name;
            label2.Left = xpos;
            label2.Top = ypos;
            pnl.Controls.Add(label2);
            if (Parent == null || Parent.Enabled)
            {
                textbox.TextChanged += textbox_TextChanged;
            }
            return ypos + textbox.Height + 6;
        }
        /// <summary>
        /// Commits only 0 through 255; typing 256 or -1 reverts the box to the last value that
        /// parsed.
        /// </summary>
        void textbox_TextChanged(object sender, System.EventArgs e)
        {
            byte test;
            if (byte.TryParse(textbox.Text, out test))
            {
                val = test;
                textbox.Tag = textbox.Text;
            }
            else textbox.Text = textbox.Tag.ToString();
        }
    }
}
