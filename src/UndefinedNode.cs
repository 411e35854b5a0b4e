/*
 * Shows a 4-byte field as a float in a text box, with the same read, edit and save cycle as
 * FloatNode but its own caption and visibility switch. ReadValue always interprets the bytes as a
 * single, edits that parse replace val, and SaveChanges writes val back at the same position. Tag
 * holds the last text that parsed, so a failed edit restores it.
 */
using System.IO;
using System.Windows.Forms;

namespace Dark
{
    public class UndefinedNode : BaseNode
    {
        private Label label;
        private TextBox textbox;
        private Label label2;
        private float val;

        public UndefinedNode(Map map, StructNode Parent, string Name, string Offset, string Visible)
        {
            this.map = map;
            this.Parent = Parent;

            this.Name = Name;
            this.Offset = int.Parse(Offset);
            this.Visible = bool.Parse(Visible);
            this.Size = 4;
            // 4 bytes, the width ReadSingle reads and Write(float) writes.
            this.NodeType = NodeType.Undefined;
        }
        public override void InitializeControls()
        {
            label = new Label();
            textbox = new TextBox();
            label2 = new Label();
        }
        public override void UpdateVisibility()
        {
            // Index 6 of the shared shown-items array controls this type.
            IsVisible = Globals.MetaEditorShownItems[6];
        }
        public override void ReadValue(BinaryReader br, int seekOffset)
        {
            // A seekOffset of -1 uses the selected tag's MetaOffset as the base; the field's
            // Offset is added either way.
            br.BaseStream.Position = (seekOffset == -1 ? map.tags.tagsList[map.tags.selectedIndex].MetaOffset : seekOffset) + Offset;
            val = br.ReadSingle();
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
            label.Text = "Undefined";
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
            // Without an enabled or absent parent no handler is hooked, so the shown number cannot
            // change val.
            if (Parent == null || Parent.Enabled)
            {
                textbox.TextChanged += textbox_TextChanged;
            }
            return ypos + textbox.Height + 6;
        }
        /// <summary>
        /// Text that fails float.TryParse, such as an empty box, is replaced with the last good
        /// text held in Tag.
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
}
