/*
 * Reads and writes a fixed-size text field in tag meta, with UnicodeNode changing only the byte
 * size, encoding and node type. ReadValue seeks to the base offset plus Offset, decodes Size bytes
 * and cuts the text at the first NUL. SaveChanges writes a zero-filled buffer of Size bytes with
 * the encoded text copied in and truncated to fit. InitializeControls must run before ReadValue or
 * DisplayControls, since both use the controls it creates.
 */
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Dark
{
    /// <summary>
    /// Edits a text field of a fixed number of characters, one byte each (32 or 256); the text
    /// ends at the first zero, and the rest of the field is written as zeros.
    /// </summary>
    public class StringNode : BaseNode
    {
        protected Label label;
        protected TextBox textbox;
        protected Label label2;
        protected int length;
        protected Encoding encoding = Encoding.ASCII;

        public StringNode(Map map, StructNode Parent, string Name, string Offset, string Visible, int length)
        {
            this.map = map;
            this.Parent = Parent;

            this.Name = Name;
            this.Offset = int.Parse(Offset);
            this.Visible = bool.Parse(Visible);
            this.length = length;
            this.Size = length;
            this.NodeType = NodeType.String;
        }
        public override void InitializeControls()
        {
            label = new Label();
            textbox = new TextBox();
            label2 = new Label();
            // MaxLength counts characters, and length is also in characters, so for UnicodeNode
            // the box allows length characters while Size is twice that in bytes.
            textbox.MaxLength = length;
        }
        public override void UpdateVisibility()
        {
            // Items 19 and 20 show string32 and string256.
            IsVisible = Globals.MetaEditorShownItems[length == 32 ? 19 : 20];
        }
        public override void ReadValue(BinaryReader br, int seekOffset)
        {
            // A seekOffset of -1 selects the selected tag's meta offset as the base.
            br.BaseStream.Position = (seekOffset == -1 ? map.tags.tagsList[map.tags.selectedIndex].MetaOffset : seekOffset) + Offset;
            string text = encoding.GetString(br.ReadBytes(Size));
            // For example, "abc\0xyz" padded to 32 bytes shows as "abc"; a field with no zero is
            // shown whole.
            int end = text.IndexOf('\0');
            textbox.Text = end == -1 ? text : text.Substring(0, end);
        }
        public override void SaveChanges(BinaryWriter bw, int seekOffset)
        {
            bw.BaseStream.Position = (seekOffset == -1 ? map.tags.tagsList[map.tags.selectedIndex].MetaOffset : seekOffset) + Offset;
            // A new array is all zeros, so shorter text is padded with zeros, and text that fills
            // the whole field is written with no terminating zero.
            byte[] field = new byte[Size];
            byte[] text = encoding.GetBytes(textbox.Text);
            // Encoding.ASCII writes any non-ASCII character as '?'.
            System.Array.Copy(text, field, System.Math.Min(text.Length, Size));
            bw.Write(field);
        }
        public override int DisplayControls(Panel pnl, int xpos, int ypos)
        {
            label.AutoSize = true;
            // NodeType is set by the constructors, so a UnicodeNode shows "Unicode64" or
            // "Unicode256" and a StringNode shows "String32" or "String256".
            label.Text = (NodeType == NodeType.String ? "String" : "Unicode") + length;
            label.Left = xpos;
            label.Top = ypos;
            pnl.Controls.Add(label);
            xpos += label.Width + 2;
            // The text box is raised 3 pixels to line up with the label, and the row is lowered
            // again before the name label is placed.
            ypos -= 3;
            textbox.Left = xpos;
            textbox.Top = ypos;
            textbox.Width = 255;
            // A disabled struct's text cannot be changed.
            textbox.ReadOnly = !(Parent == null || Parent.Enabled);
            pnl.Controls.Add(textbox);
            xpos += textbox.Width + 2;
            ypos += 3;
            label2.AutoSize = true;
            label2.Text = Name;
            label2.Left = xpos;
            label2.Top = ypos;
            pnl.Controls.Add(label2);
            // The returned value is the top of the next row, 6 pixels below the text box.
            return ypos + textbox.Height + 6;
        }
    }

    /// <summary>
    /// A text field of 64 or 256 two-byte characters.
    /// </summary>
    public class UnicodeNode : StringNode
    {
        public UnicodeNode(Map map, StructNode Parent, string Name, string Offset, string Visible, int length)
            : base(map, Parent, Name, Offset, Visible, length)
        {
            // The base constructor first sets Size to length, and this constructor overrides it;
            // Encoding.Unicode is UTF-16 little-endian, two bytes per character, so 64 characters
            // take 128 bytes.
            this.Size = length * 2;
            this.encoding = Encoding.Unicode;
            this.NodeType = NodeType.Unicode;
        }
        public override void UpdateVisibility()
        {
            // Items 21 and 22 show unicode64 and unicode256.
            IsVisible = Globals.MetaEditorShownItems[length == 64 ? 21 : 22];
        }
    }
}
