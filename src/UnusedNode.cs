/*
 * Shows a gap of Size bytes in a structure as a row with a disabled, empty box and a byte count.
 * It overrides neither ReadValue nor SaveChanges, and it hooks no edit handler.
 */
using System.Windows.Forms;

namespace Dark
{
    public class UnusedNode : BaseNode
    {
        private Label label;
        private TextBox textbox;
        private Label label2;

        public UnusedNode(Map map, StructNode Parent, string Name, string Offset, string Visible, string Size)
        {
            this.map = map;
            this.Parent = Parent;

            this.Name = Name;
            this.Offset = int.Parse(Offset);
            // A missing Visible attribute means not visible rather than a parse error. Size is
            // parsed from text, unlike the fixed sizes of the value nodes.
            if (Visible != null)
                this.Visible = bool.Parse(Visible);
            else this.Visible = false;
            this.Size = int.Parse(Size);
            this.NodeType = NodeType.Unused;
        }
        public override void InitializeControls()
        {
            label = new Label();
            textbox = new TextBox();
            label2 = new Label();
        }
        public override void UpdateVisibility()
        {
            // Index 5 of the shown-items array controls this type.
            IsVisible = Globals.MetaEditorShownItems[5];
        }
        public override int DisplayControls(Panel pnl, int xpos, int ypos)
        {
            label.AutoSize = true;
            label.Text = "Unused";
            label.Left = xpos;
            label.Top = ypos;
            pnl.Controls.Add(label);
            xpos += label.Width + 2;
            ypos -= 3;
            textbox.Left = xpos;
            textbox.Top = ypos;
            textbox.Enabled = false;
            pnl.Controls.Add(textbox);
            xpos += textbox.Width + 2;

            ypos += 3;
            label2.AutoSize = true;
            // Where other nodes show Name, this label shows the size, for example "16 bytes" for a
            // Size of 16.
            label2.Text = Size.ToString() + " bytes";
            label2.Left = xpos;
            label2.Top = ypos;
            pnl.Controls.Add(label2);
            return ypos + textbox.Height + 6;
        }
    }
}
