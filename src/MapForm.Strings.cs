using System;
using System.Windows.Forms;

namespace Dark
{
    /// <summary>
    /// The map's string IDs, and the unicode strings of its globals tag.
    /// </summary>
    public partial class MapForm
    {
        public ListBox stringsBox;
        public TextBox stringText;
        public ComboBox languageBox;
        public ListBox unicodeBox;
        public TextBox unicodeText;

        void BuildStringsTabs()
        {
            stringsBox = new ListBox();
            stringsBox.SelectedIndexChanged += delegate
            {
                stringText.Text = stringsBox.SelectedIndex == -1 ? "" : map.strings.stringsList[stringsBox.SelectedIndex];
                // A name is written over the old one, so it takes no more characters than that
                // has; a MaxLength of 0 would take any, so an empty name is read only.
                stringText.MaxLength = stringText.Text.Length;
                stringText.ReadOnly = stringText.Text.Length == 0;
            };
            FlowLayoutPanel bar = AddTab("String IDs", stringsBox);
            stringText = new TextBox();
            stringText.Width = 300;
            bar.Controls.Add(stringText);
            AddButton(bar, "Save", delegate { SaveString(); });

            unicodeBox = new ListBox();
            unicodeBox.SelectedIndexChanged += delegate { unicodeText.Text = unicodeBox.SelectedIndex == -1 ? "" : (string)unicodeBox.SelectedItem; };
            bar = AddTab("Unicode", unicodeBox);
            AddLabel(bar, "Language");
            languageBox = AddComboBox(bar, 100, delegate { LoadUnicodeStrings(); });
            languageBox.Items.AddRange(Enum.GetNames(typeof(Language)));
            unicodeText = new TextBox();
            unicodeText.Width = 300;
            bar.Controls.Add(unicodeText);
            AddButton(bar, "Save", delegate { SaveUnicode(); });
        }

        public void LoadStrings()
        {
            stringsBox.BeginUpdate();
            stringsBox.Items.Clear();
            stringsBox.Items.AddRange(map.strings.stringsList);
            stringsBox.EndUpdate();
        }

        void SaveString()
        {
            int index = stringsBox.SelectedIndex;
            if (index == -1)
                return;
            map.strings.WriteString(index, stringText.Text);
            stringsBox.Items[index] = stringText.Text;
        }

        /// <summary>
        /// The globals tag's unicode strings, when it is the selected tag.
        /// </summary>
        void ShowUnicode()
        {
            bool shown = map.rawData.rdh is UnicodeData;
            languageBox.Enabled = shown;
            if (shown && languageBox.SelectedIndex == -1)
                languageBox.SelectedIndex = 0;
            else
                LoadUnicodeStrings();
        }

        void LoadUnicodeStrings()
        {
            UnicodeData ud = map.rawData.rdh as UnicodeData;
            unicodeBox.Items.Clear();
            if (ud == null || languageBox.SelectedIndex == -1)
                return;
            foreach (UniString uniString in ud.langs[languageBox.SelectedIndex].UniStrings)
                unicodeBox.Items.Add(uniString.uString);
        }

        void SaveUnicode()
        {
            int index = unicodeBox.SelectedIndex;
            if (!(map.rawData.rdh is UnicodeData) || index == -1)
                return;
            map.unic.WriteUnicode(languageBox.SelectedIndex, index, unicodeText.Text);
            // A string of another length moves the data after it, so the map is read again.
            ReloadMap();
            unicodeBox.SelectedIndex = index;
        }
    }
}
