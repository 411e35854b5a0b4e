/*
 * Edits a 4-byte tag reference through two drop-downs: one picks a tag type, the other a path of
 * that type. ReadValue reads the ident and resolves its type and path through the map's tag list.
 * Once DisplayControls has filled the lists, ReadValue also syncs the selections, so
 * InitializeControls and ReadValue must come before DisplayControls. Changing a selection
 * recomputes ident, which SaveChanges writes back. The path list starts with only the current
 * path, and combobox2.Tag stays null until the full list for a type has been loaded.
 */
using System.IO;
using System.Windows.Forms;

namespace Dark
{
    public class IDNode : BaseNode
    {
        private Label label;
        private ComboBox combobox;
        private ComboBox combobox2;
        private Label label2;
        public string tagType;
        /// <summary>
        /// The tag ident written by SaveChanges; it is set to -1 when the first path entry is
        /// chosen.
        /// </summary>
        public int ident;
        public string tagPath;

        public IDNode(Map map, StructNode Parent, string Name, string Offset, string Visible)
        {
            this.map = map;
            this.Parent = Parent;

            this.Name = Name;
            this.Offset = int.Parse(Offset);
            this.Visible = bool.Parse(Visible);
            this.Size = 4;
            this.NodeType = NodeType.ID;
        }
        public override void InitializeControls()
        {
            label = new Label();
            combobox = new ComboBox();
            combobox2 = new ComboBox();
            label2 = new Label();
        }
        public override void UpdateVisibility()
        {
            IsVisible = Globals.MetaEditorShownItems[2];
        }
        public override void ReadValue(BinaryReader br, int seekOffset)
        {
            br.BaseStream.Position = (seekOffset == -1 ? map.tags.tagsList[map.tags.selectedIndex].MetaOffset : seekOffset) + Offset;
            ident = br.ReadInt32();
            int index = map.tags.FindTagIndexByID(ident);
            tagType = map.tags.tagsList[index].Type;
            tagPath = map.tags.tagsList[index].Path;
            // The type list is empty until DisplayControls runs, so a read before display only
            // updates the fields.
            if (combobox.Items.Count != 0)
            {
                if (combobox.SelectedItem != null && combobox.SelectedItem.ToString() != tagType)
                {
                    // The path is copied first because selecting a new type raises
                    // combobox_SelectedIndexChanged. Its select-first step overwrites tagPath and
                    // ident, and reselecting the copy restores both. FindString picks the first
                    // item that begins with the text.
                    string temp = this.tagPath;
                    combobox.SelectedIndex = combobox.FindString(tagType);
                    combobox2.SelectedIndex = combobox2.FindString(temp);
                }
                else if (combobox2.Tag == null)
                {
                    // While only the partial list is loaded, the read path is appended and
                    // selected rather than searched for.
                    combobox2.SelectedIndex = combobox2.Items.Add(tagPath);
                }
                else
                {
                    combobox2.SelectedIndex = combobox2.FindString(tagPath);
                }
            }
        }
        public override void SaveChanges(BinaryWriter bw, int seekOffset)
        {
            bw.BaseStream.Position = (seekOffset == -1 ? map.tags.tagsList[map.tags.selectedIndex].MetaOffset : seekOffset) + Offset;
            bw.Write(ident);
        }
        public override int DisplayControls(Panel pnl, int xpos, int ypos)
        {
            label.AutoSize = true;
            label.Text = "Lone ID";
            label.Left = xpos;
            label.Top = ypos;
            pnl.Controls.Add(label);
            xpos += label.Width + 2;
            ypos -= 3;
            combobox.Left = xpos;
            combobox.Top = ypos;
            combobox.Width = 90;
            pnl.Controls.Add(combobox);
            xpos += combobox.Width + 2;
            combobox2.Left = xpos;
            combobox2.Top = ypos;
            combobox2.Width = 255;
            pnl.Controls.Add(combobox2);
            xpos += combobox2.Width + 2;

            ypos += 3;
            label2.AutoSize = true;
            label2.Text = Name;
            label2.Left = xpos;
            label2.Top = ypos;
            pnl.Controls.Add(label2);

            if (Parent == null || Parent.Enabled)
            {
                // Selections are made before the handlers are attached, so showing the row neither
                // reloads the path list nor recomputes ident.
                combobox.DropDownStyle = ComboBoxStyle.DropDownList;
                combobox.Items.AddRange(map.tags.tagTypes.ToArray());
                combobox.SelectedIndex = combobox.FindString(tagType);
                combobox.SelectedIndexChanged += combobox_SelectedIndexChanged;
                combobox2.DropDownStyle = ComboBoxStyle.DropDownList;
                combobox2.SelectedIndex = combobox2.Items.Add(tagPath);
                combobox2.DropDown += combobox2_DropDown;
                combobox2.SelectedIndexChanged += combobox2_SelectedIndexChanged;
            }
            return ypos + combobox.Height + 6;
        }
        void combobox_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // A new type replaces the path list with that type's paths, selects the first one and
            // marks the list as loaded.
            tagType = combobox.SelectedItem.ToString();
            combobox2.Items.Clear();
            combobox2.Items.AddRange(map.tags.LoadTagsFromTypeIntoStrings(tagType));
            combobox2.SelectedIndex = 0;
            combobox2.Tag = "1";
        }
        void combobox2_DropDown(object sender, System.EventArgs e)
        {
            // Loads the full list once, on the first drop-down, and keeps the shown path selected.
            if (combobox2.Tag == null)
            {
                string temp = combobox2.SelectedItem.ToString();
                combobox2.Items.Clear();
                combobox2.Items.AddRange(map.tags.LoadTagsFromTypeIntoStrings(tagType));
                combobox2.SelectedIndex = combobox2.FindString(temp);
                combobox2.Tag = "1";
            }
        }
        void combobox2_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            this.tagPath = combobox2.SelectedItem.ToString();
            // Index 0 maps to ident -1; any other path is looked up by type and path to get its
            // ident.
            if (combobox2.SelectedIndex != 0)
                this.ident = map.tags.tagsList[map.tags.FindTagIndexByTypeAndPath(this.tagType, this.tagPath)].Ident;
            else this.ident = -1;
        }
    }
}
