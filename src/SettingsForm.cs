/*
 * Builds a fixed-size dialog in code and seeds every control from Globals: three map path rows, a
 * checked list of meta editor items, a colour button and three shift boxes. Controls are placed
 * top to bottom from a running y that AddLocation advances, and the other controls hang off that
 * y. Nothing reaches Globals until okButton_Click copies each control back, calls Globals.Save and
 * sets DialogResult. The cancel button only carries DialogResult.Cancel, so closing through it or
 * Escape writes nothing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Dark
{
    /// <summary>
    /// The settings kept in Globals: where the shared maps are, which meta editor items are shown,
    /// and the colours of the meta editor's reflexives. OK keeps and saves them; Cancel leaves
    /// them as they were.
    /// </summary>
    public class SettingsForm : Form
    {
        /// <summary>
        /// What each of Globals.MetaEditorShownItems shows.
        /// </summary>
        public static readonly string[] ShownItemNames = {
            "struct", "tag", "id", "string id", "items marked not visible", "unused", "undefined",
            "float", "int", "uint", "short", "ushort", "byte", "bitmask8", "bitmask16", "bitmask32",
            "enum8", "enum16", "enum32", "string32", "string256", "unicode64", "unicode256" };

        public TextBox mainMenuBox;
        public TextBox sharedBox;
        public TextBox singlePlayerSharedBox;
        public CheckedListBox shownItemsBox;
        public Button colorButton;
        public NumericUpDown rShiftBox;
        public NumericUpDown gShiftBox;
        public NumericUpDown bShiftBox;
        public Button okButton;
        public Button cancelButton;

        public SettingsForm()
        {
            this.Text = "Settings";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(520, 520);
            // y starts at 12, and each of the three AddLocation calls adds 56, so the list and
            // colour controls start at y = 12 + 3 × 56 = 180.
            int y = 12;
            mainMenuBox = AddLocation("Main menu map", Globals.mainMenuLoc, ref y);
            sharedBox = AddLocation("Shared map", Globals.sharedLoc, ref y);
            singlePlayerSharedBox = AddLocation("Single player shared map", Globals.singlePlayerSharedLoc, ref y);

            AddLabel("Meta editor shows", 12, y);
            shownItemsBox = new CheckedListBox();
            shownItemsBox.CheckOnClick = true;
            shownItemsBox.SetBounds(12, y + 20, 240, 300);
            // Row i pairs ShownItemNames[i] with Globals.MetaEditorShownItems[i], so that array
            // must hold at least as many entries as there are names (23), or indexing throws;
            // StringNode reads the same indices 19 to 22.
            for (int i = 0; i < ShownItemNames.Length; i++)
                shownItemsBox.Items.Add(ShownItemNames[i], Globals.MetaEditorShownItems[i]);
            Controls.Add(shownItemsBox);

            AddLabel("Reflexive starting colour", 270, y);
            colorButton = new Button();
            colorButton.SetBounds(270, y + 20, 100, 24);
            // The button's back colour is the only place the chosen colour is held until OK reads
            // it back.
            colorButton.BackColor = Globals.ReflexiveStartingColor;
            colorButton.Click += colorButton_Click;
            Controls.Add(colorButton);
            // The three shift rows sit 30 pixels apart beside the list, below the colour button.
            rShiftBox = AddShift("Red shift", Globals.rShift, y + 60);
            gShiftBox = AddShift("Green shift", Globals.gShift, y + 90);
            bShiftBox = AddShift("Blue shift", Globals.bShift, y + 120);

            okButton = new Button();
            okButton.Text = "OK";
            okButton.SetBounds(340, 480, 80, 28);
            okButton.Click += okButton_Click;
            cancelButton = new Button();
            cancelButton.Text = "Cancel";
            cancelButton.SetBounds(428, 480, 80, 28);
            // On a dialog shown modally, this DialogResult closes the form when the button is
            // clicked, with no handler needed.
            cancelButton.DialogResult = DialogResult.Cancel;
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            // AcceptButton makes Enter raise okButton's Click, so Enter saves just as clicking OK
            // does.
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }

        void AddLabel(string text, int x, int y)
        {
            Label label = new Label();
            label.Text = text;
            label.AutoSize = true;
            label.Location = new Point(x, y);
            Controls.Add(label);
        }

        TextBox AddLocation(string text, string location, ref int y)
        {
            AddLabel(text, 12, y);
            TextBox textbox = new TextBox();
            textbox.SetBounds(12, y + 20, 410, 24);
            textbox.Text = location;
            Button browse = new Button();
            browse.Text = "Browse...";
            browse.SetBounds(428, y + 19, 80, 26);
            // Each anonymous handler captures its own textbox, so every Browse button fills only
            // its own row.
            browse.Click += delegate
            {
                OpenFileDialog of = new OpenFileDialog();
                of.Filter = "Map files (*.map)|*.map|All files (*.*)|*.*";
                // If the file dialog is cancelled, the text box keeps whatever was typed or
                // loaded.
                if (of.ShowDialog(this) == DialogResult.OK)
                    textbox.Text = of.FileName;
            };
            Controls.Add(textbox);
            Controls.Add(browse);
            // 56 pixels covers the 20-pixel label plus the text box row and a gap, ready for the
            // next caller.
            y += 56;
            return textbox;
        }

        NumericUpDown AddShift(string text, int value, int y)
        {
            AddLabel(text, 270, y + 2);
            NumericUpDown box = new NumericUpDown();
            box.Maximum = 255;
            box.SetBounds(370, y, 60, 24);
            // NumericUpDown.Value throws ArgumentOutOfRangeException outside Minimum (0 by
            // default) to Maximum (255), so a stored value is clamped first: 300 shows as 255 and
            // -5 as 0.
            box.Value = Math.Max(0, Math.Min(255, value));
            Controls.Add(box);
            return box;
        }

        void colorButton_Click(object sender, EventArgs e)
        {
            ColorDialog cd = new ColorDialog();
            // The colour dialog opens on the current colour, so cancelling it leaves the button
            // unchanged.
            cd.Color = colorButton.BackColor;
            if (cd.ShowDialog(this) == DialogResult.OK)
                colorButton.BackColor = cd.Color;
        }

        void okButton_Click(object sender, EventArgs e)
        {
            // Paths are stored exactly as typed, and nothing here checks that the file exists.
            Globals.mainMenuLoc = mainMenuBox.Text;
            Globals.sharedLoc = sharedBox.Text;
            Globals.singlePlayerSharedLoc = singlePlayerSharedBox.Text;
            for (int i = 0; i < ShownItemNames.Length; i++)
                Globals.MetaEditorShownItems[i] = shownItemsBox.GetItemChecked(i);
            Globals.ReflexiveStartingColor = colorButton.BackColor;
            Globals.rShift = (int)rShiftBox.Value;
            Globals.gShift = (int)gShiftBox.Value;
            Globals.bShift = (int)bShiftBox.Value;
            // Globals is updated in memory before Save runs, so if Save throws, the new values
            // stay in Globals and the dialog stays open, because DialogResult is never set.
            Globals.Save();
            // Setting DialogResult on a modal form closes it and returns OK to the caller.
            DialogResult = DialogResult.OK;
        }
    }
}
