/*
 * Edits a string reference stored as a 16-bit index into the map's string list, shown in a
 * drop-down. ReadValue reads the index, and DisplayControls places the row and hooks the list when
 * the parent allows edits. combobox.Tag stays null while the list holds only the current string,
 * and becomes "1" once a drop-down has loaded every string. After that, selecting an entry sets
 * strIndex, which SaveChanges writes back.
 */
using System.IO;
using System.Windows.Forms;

namespace Dark
{
    public class StringIDNode : BaseNode
    {
        private Label label;
        private ComboBox combobox;
        private Label label2;
        /// <summary>
        /// Read and written as 2 bytes at Offset.
        /// </summary>
        public short strIndex;

        public StringIDNode(Map map, StructNode Parent, string Name, string Offset, string Visible)
        {
            this.map = map;
            this.Parent = Parent;

            this.Name = Name;
            this.Offset = int.Parse(Offset);
            this.Visible = bool.Parse(Visible);
            this.Size = 4;
            this.NodeType = NodeType.StringID;
        }
        public override void InitializeControls()
        {
            label = new Label();
            combobox = new ComboBox();
            label2 = new Label();
        }
        public override void UpdateVisibility()
        {
            IsVisible = Globals.MetaEditorShownItems[3];
        }
        public override void ReadValue(BinaryReader br, int seekOffset)
        {
            br.BaseStream.Position = (seekOffset == -1 ? map.tags.tagsList[map.tags.selectedIndex].MetaOffset : seekOffset) + Offset;
            strIndex = br.ReadInt16();

            // Before the full list is loaded, the list holds just the string at strIndex, or
            // nothing when the index is negative or past the end; index 5 in a 3-string list
            // leaves it empty.
            if (combobox.Tag == null)
            {
                combobox.Items.Clear();
                if (strIndex >= 0 && strIndex < map.strings.stringsList.Length)
                {
                    combobox.Items.Add(map.strings.stringsList[strIndex]);
                    combobox.SelectedIndex = 0;
                }
            }
            else
            {
                // With the full list loaded, the list position equals the string index, so the
                // index is selected directly, or nothing when it is outside the list.
                combobox.SelectedIndex = strIndex >= 0 && strIndex < map.strings.stringsList.Length ? strIndex : -1;
            }
        }
        public override void SaveChanges(BinaryWriter bw, int seekOffset)
        {
            bw.BaseStream.Position = (seekOffset == -1 ? map.tags.tagsList[map.tags.selectedIndex].MetaOffset : seekOffset) + Offset;
            bw.Write(strIndex);
        }
        public override int DisplayControls(Panel pnl, int xpos, int ypos)
        {
            label.AutoSize = true;
            label.Text = "S-ID";
            label.Left = xpos;
            label.Top = ypos;
            pnl.Controls.Add(label);
            xpos += label.Width + 2;
            ypos -= 3;
            combobox.Left = xpos;
            combobox.Top = ypos;
            combobox.Width = 255;
            pnl.Controls.Add(combobox);
            xpos += combobox.Width + 2;

            ypos += 3;
            label2.AutoSize = true;
            label2.Text = Name;
            label2.Left = xpos;
            label2.Top = ypos;
            pnl.Controls.Add(label2);
            
            // Handlers are hooked only for an enabled or parentless node; otherwise the list never
            // loads and strIndex keeps the value that was read.
            if (Parent == null || Parent.Enabled)
            {
                combobox.DropDownStyle = ComboBoxStyle.DropDownList;
                combobox.DropDown += combobox_DropDown;
                combobox.SelectedIndexChanged += combobox_SelectedIndexChanged;
            }
            return ypos + combobox.Height + 6;
        }
        /// <summary>
        /// On first opening, swaps the one-item list for every string so that list position equals
        /// string index, then reselects the current index.
        /// </summary>
        void combobox_DropDown(object sender, System.EventArgs e)
        {
            if (combobox.Tag == null)
            {
                combobox.Items.Clear();
                combobox.Items.AddRange(map.strings.stringsList);
                combobox.SelectedIndex = strIndex >= 0 && strIndex < map.strings.stringsList.Length ? strIndex : -1;
                // Tag is set last, so the selection changes above reach
                // combobox_SelectedIndexChanged while Tag is still null and leave strIndex alone.
                combobox.Tag = "1";
            }
        }
        void combobox_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // The list position is the string index once the full list is loaded; a position above
            // short.MaxValue would wrap to a negative value when cast. No selection keeps the index
            // that was read.
            if (combobox.Tag != null && combobox.SelectedIndex != -1)
                strIndex = (short)combobox.SelectedIndex;
        }
    }
}
