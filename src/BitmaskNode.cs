/*
 * Two meta editor nodes that edit an integer field of a tag's meta, one as check boxes for single
 * bits and one as a drop-down of named values. Both follow the same call order. InitializeControls
 * creates the controls, ReadValue seeks to the field and fills them, DisplayControls lays them out
 * on the panel and returns the next free y, user edits change only the private val, and
 * SaveChanges writes val back to the same spot. ReadValue sets values on the controls, so
 * InitializeControls must run before it. The 1, 2 or 4-byte reads and writes are shared through
 * BitmaskNode's static helpers.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace Dark
{
    /// <summary>
    /// Edits an 8, 16 or 32-bit field as one check box per option; an option's Value is the number
    /// of the bit it names.
    /// </summary>
    public class BitmaskNode : BaseNode
    {
        /// <summary>
        /// The options, filled in by the caller. Their count fixes how many check boxes
        /// InitializeControls makes, so the list must be complete before that call.
        /// </summary>
        public List<OptionNode> Nodes = new List<OptionNode>();
        private Label label;
        private Label label2;
        private CheckBox[] checkboxes;
        /// <summary>
        /// The field's current value and the only one SaveChanges writes; the check boxes change
        /// this, never the stream.
        /// </summary>
        private int val;

        public BitmaskNode(Map map, StructNode Parent, string Name, string Offset, string Visible, int bits)
        {
            this.map = map;
            this.Parent = Parent;

            this.Name = Name;
            this.Offset = int.Parse(Offset);
            this.Visible = bool.Parse(Visible);
            // 8, 16 or 32 bits give a Size of 1, 2 or 4 bytes, which sets both the stream width
            // and the settings item that UpdateVisibility checks.
            this.Size = bits / 8;
            this.NodeType = NodeType.Bitmask;
        }
        public override void InitializeControls()
        {
            label = new Label();
            label2 = new Label();
            // Check box i stands for Nodes[i], so the two share indices throughout.
            checkboxes = new CheckBox[Nodes.Count];
            for (int i = 0; i < Nodes.Count; i++)
                checkboxes[i] = new CheckBox();
        }
        public override void UpdateVisibility()
        {
            // Items 13, 14 and 15 show bitmask8, bitmask16 and bitmask32.
            IsVisible = Globals.MetaEditorShownItems[Size == 1 ? 13 : Size == 2 ? 14 : 15];
        }
        public override void ReadValue(BinaryReader br, int seekOffset)
        {
            // A seekOffset of -1 means the selected tag's meta; any other value is used as the
            // base in its place, and the field lies Offset bytes past that base.
            br.BaseStream.Position = (seekOffset == -1 ? map.tags.tagsList[map.tags.selectedIndex].MetaOffset : seekOffset) + Offset;
            val = ReadSized(br, Size);
            for (int i = 0; i < Nodes.Count; i++)
                checkboxes[i].Checked = (val & (1 << Nodes[i].Value)) != 0;
        }
        public override void SaveChanges(BinaryWriter bw, int seekOffset)
        {
            bw.BaseStream.Position = (seekOffset == -1 ? map.tags.tagsList[map.tags.selectedIndex].MetaOffset : seekOffset) + Offset;
            // val is written even when nothing was changed, cut down to Size bytes by WriteSized.
            WriteSized(bw, Size, val);
        }
        public override int DisplayControls(Panel pnl, int xpos, int ypos)
        {
            label.AutoSize = true;
            label.Text = "Bitmask" + (Size * 8);
            label.Left = xpos;
            label.Top = ypos;
            pnl.Controls.Add(label);
            label2.AutoSize = true;
            label2.Text = Name;
            label2.Left = xpos + label.Width + 2;
            label2.Top = ypos;
            pnl.Controls.Add(label2);
            // The check boxes start one row below the two labels and sit 12 pixels to the right of
            // them.
            ypos += label.Height + 3;
            for (int i = 0; i < Nodes.Count; i++)
            {
                checkboxes[i].AutoSize = true;
                checkboxes[i].Text = Nodes[i].Name;
                // The Tag holds the bit number, so the handler needs no lookup in Nodes.
                checkboxes[i].Tag = Nodes[i].Value;
                checkboxes[i].Left = xpos + 12;
                checkboxes[i].Top = ypos;
                pnl.Controls.Add(checkboxes[i]);
                // As with the other nodes, a disabled struct's values cannot be changed.
                if (Parent == null || Parent.Enabled)
                    checkboxes[i].CheckedChanged += checkbox_CheckedChanged;
                else
                    checkboxes[i].Enabled = false;
                ypos += checkboxes[i].Height;
            }
            // Leaves a 6-pixel gap before the next node.
            return ypos + 6;
        }
        void checkbox_CheckedChanged(object sender, System.EventArgs e)
        {
            CheckBox checkbox = (CheckBox)sender;
            // For Tag 5 the mask is 32; a checked box ORs it into val, and an unchecked one clears
            // it with the mask's complement.
            int bit = 1 << (int)checkbox.Tag;
            val = checkbox.Checked ? val | bit : val & ~bit;
        }

        /// <summary>
        /// Reads an unsigned value of 1, 2 or 4 bytes.
        /// </summary>
        internal static int ReadSized(BinaryReader br, int size)
        {
            // Sizes other than 1 and 2 read 4 bytes. Bytes and ushorts are zero-extended, so a
            // 16-bit 0xFFFF gives 65535 and not -1.
            return size == 1 ? br.ReadByte() : size == 2 ? br.ReadUInt16() : br.ReadInt32();
        }

        /// <summary>
        /// Writes the low 1, 2 or 4 bytes of a value.
        /// </summary>
        internal static void WriteSized(BinaryWriter bw, int size, int value)
        {
            // The casts keep only the low bytes: 0x1234 written with size 1 stores 0x34.
            if (size == 1)
                bw.Write((byte)value);
            else if (size == 2)
                bw.Write((ushort)value);
            else
                bw.Write(value);
        }
    }

    /// <summary>
    /// Edits an 8, 16 or 32-bit field as a drop-down of its options; an option's Value is the value
    /// it stands for. A value that no option names shows no selection and is saved unchanged.
    /// </summary>
    public class EnumNode : BaseNode
    {
        /// <summary>
        /// The combo box items are added in this list's order, so a combo box index is also an
        /// index here.
        /// </summary>
        public List<OptionNode> Nodes = new List<OptionNode>();
        private Label label;
        private ComboBox combobox;
        private Label label2;
        /// <summary>
        /// Stays at the value that was read until an option is chosen.
        /// </summary>
        private int val;

        public EnumNode(Map map, StructNode Parent, string Name, string Offset, string Visible, int bits)
        {
            this.map = map;
            this.Parent = Parent;

            this.Name = Name;
            this.Offset = int.Parse(Offset);
            this.Visible = bool.Parse(Visible);
            this.Size = bits / 8;
            this.NodeType = NodeType.Enum;
        }
        public override void InitializeControls()
        {
            label = new Label();
            combobox = new ComboBox();
            label2 = new Label();
            // DropDownList allows only the listed option names to be picked.
            combobox.DropDownStyle = ComboBoxStyle.DropDownList;
            for (int i = 0; i < Nodes.Count; i++)
                combobox.Items.Add(Nodes[i].Name);
        }
        public override void UpdateVisibility()
        {
            // Items 16, 17 and 18 show enum8, enum16 and enum32.
            IsVisible = Globals.MetaEditorShownItems[Size == 1 ? 16 : Size == 2 ? 17 : 18];
        }
        public override void ReadValue(BinaryReader br, int seekOffset)
        {
            br.BaseStream.Position = (seekOffset == -1 ? map.tags.tagsList[map.tags.selectedIndex].MetaOffset : seekOffset) + Offset;
            val = BitmaskNode.ReadSized(br, Size);
            // FindIndex gives -1 when no option's Value matches, which clears the selection; when
            // two options share a value, the first one is shown.
            combobox.SelectedIndex = Nodes.FindIndex(option => option.Value == val);
        }
        public override void SaveChanges(BinaryWriter bw, int seekOffset)
        {
            bw.BaseStream.Position = (seekOffset == -1 ? map.tags.tagsList[map.tags.selectedIndex].MetaOffset : seekOffset) + Offset;
            BitmaskNode.WriteSized(bw, Size, val);
        }
        public override int DisplayControls(Panel pnl, int xpos, int ypos)
        {
            label.AutoSize = true;
            label.Text = "Enum" + (Size * 8);
            label.Left = xpos;
            label.Top = ypos;
            pnl.Controls.Add(label);
            xpos += label.Width + 2;
            // The combo box is raised 3 pixels to line up with the label text, and ypos is
            // restored after it is placed.
            ypos -= 3;
            combobox.Left = xpos;
            combobox.Top = ypos;
            combobox.Width = 150;
            pnl.Controls.Add(combobox);
            xpos += combobox.Width + 2;
            ypos += 3;
            label2.AutoSize = true;
            label2.Text = Name;
            label2.Left = xpos;
            label2.Top = ypos;
            pnl.Controls.Add(label2);
            // With a disabled struct the combo box can still be changed, but no handler is
            // attached, so val is never updated.
            if (Parent == null || Parent.Enabled)
                combobox.SelectedIndexChanged += combobox_SelectedIndexChanged;
            return ypos + combobox.Height + 6;
        }
        void combobox_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // Index -1 (no selection) is ignored, so a value that no option names is kept and
            // saved unchanged.
            if (combobox.SelectedIndex != -1)
                val = Nodes[combobox.SelectedIndex].Value;
        }
    }
}
