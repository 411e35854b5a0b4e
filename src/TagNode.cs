/*
 * Edits a tag reference inside meta: four class bytes stored reversed, followed by a 32-bit ident,
 * where ident -1 means no tag. ReadValue decodes both into tagType and tagPath, and
 * DisplayControls fills the class list and hooks the events. The two combobox handlers turn the
 * user's choices back into tagType and ident, which SaveChanges then writes. The path list is
 * loaded only on its first drop-down, and combobox2.Tag marks it as loaded.
 */
using System;
using System.Collections.Generic;

using System.Drawing;

using System.IO;

using System.Windows.Forms;

namespace Dark
{
    /// <summary>
    /// <c>TagNode</c> holds both tagType comboboxes along with
    /// adding the label for the node.
    /// </summary>
    public class TagNode : BaseNode
    {
        Label label;
        ComboBox combobox;
        ComboBox combobox2;
        Label label2;
        public string tagType;
        /// <summary>
        /// True when the class shown is the "Nulled Out" entry, either because the map's class is
        /// not in the type list or because -1 has been written. SaveChanges uses it to avoid
        /// writing the marker again.
        /// </summary>
        public bool tagTypeInMapIsNull;

        public int ident;
        public string tagPath;
        public TagNode(Map map, StructNode Parent, string Name, string Offset, string Visible)
        {
            this.map = map;
            this.Parent = Parent;
            this.Name = Name;
            this.Offset = int.Parse(Offset);
            this.Visible = bool.Parse(Visible);
            this.Size = 4;
            this.NodeType = NodeType.Tag;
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
            IsVisible = Globals.MetaEditorShownItems[1];
        }
        public override void ReadValue(BinaryReader br, int seekOffset)
        {
            // A seekOffset of -1 means the selected tag's meta; any other value is the chunk
            // address supplied by the parent reflexive.
            br.BaseStream.Position = (seekOffset == -1 ? map.tags.tagsList[map.tags.selectedIndex].MetaOffset : seekOffset) + Offset;

            byte[] temp = br.ReadBytes(4);
            // The class is stored byte-reversed, so it is flipped before the four bytes become
            // characters.
            Array.Reverse(temp);

            tagType = "";
            for (int i = 0; i < 4; i++)
            {
                tagType += Convert.ToChar(temp[i]);
            }

            ident = br.ReadInt32();

            if (ident == -1) tagPath = "Nulled Out";
            else
            {
                int index = map.tags.FindTagIndexByID(ident);
                // An ident that is not found in the tag list is shown the same way as -1.
                tagPath = index == -1 ? "Nulled Out" : map.tags.tagsList[index].Path;
            }

            // The list has items only after DisplayControls has filled it for an enabled node, so
            // the first read sets the fields only.
            if (combobox.Items.Count != 0)
            {
                if (combobox.SelectedItem.ToString() != tagType)
                {
                    // Changing the selection below fires combobox_SelectedIndexChanged, which
                    // resets combobox2 and, through its handler, tagPath and ident. The path read
                    // above is therefore kept first and put back afterwards.
                    string oldPath = tagPath;

                    if ((combobox.SelectedIndex = combobox.FindString(tagType)) == -1)
                    {
                        // A class that is missing from the list falls back to the "Nulled Out"
                        // entry.
                        combobox.SelectedIndex = 0;
                        tagTypeInMapIsNull = true;
                    }
                    else tagTypeInMapIsNull = false;


                    combobox2.Items.Clear();
                    combobox2.SelectedIndex = combobox2.Items.Add(oldPath);
                }
                else
                {
                    // Until the full path list has been loaded, it holds only the current path.
                    if (combobox2.Tag == null)
                    {
                        combobox2.Items.Clear();
                        combobox2.SelectedIndex = combobox2.Items.Add(tagPath);
                    }
                    else combobox2.SelectedIndex = combobox2.FindString(tagPath);
                }
            }
        }
        public override void SaveChanges(BinaryWriter bw, int seekOffset)
        {
            bw.BaseStream.Position = (seekOffset == -1 ? map.tags.tagsList[map.tags.selectedIndex].MetaOffset : seekOffset) + Offset;
            
            if (combobox.SelectedIndex == 0)
            {
                // Writes the null class marker only when the map did not already hold one;
                // otherwise the class bytes in the map are kept.
                if (!tagTypeInMapIsNull)
                {
                    bw.Write(-1);
                    tagTypeInMapIsNull = true;
                }
                else bw.BaseStream.Position += 4;
            }
            else
            {
                // The chosen class is written reversed, matching how ReadValue flips it.
                bw.Write(map.Reverse(tagType).ToCharArray());
                tagTypeInMapIsNull = false;
            }

            // The ident always follows the 4-byte class field, whether or not the class was
            // written.
            bw.Write(ident);
        }
        /// <summary>
        /// Lays out the <c>label</c>, the <c>tagType</c> combobox, the <c>tagPath</c> combobox and
        /// finally, the name label.
        /// </summary>
        /// <param name="pnl">The panel to be parented.</param>
        /// <param name="xpos">The x coord to place the node at.</param>
        /// <param name="ypos">The y coord to place the node at.</param>
        /// <returns>The y coord for the next control to use.</returns>
        public override int DisplayControls(Panel pnl, int xpos, int ypos)
        {
            label.AutoSize = true;
            label.Text = "Tag";
            label.Left = xpos;
            label.Top = ypos;
            pnl.Controls.Add(label);

            // The comboboxes sit 3 pixels higher than the labels. ypos is restored before the name
            // label, so the returned value is the starting ypos plus the combobox height and a
            // 6-pixel gap.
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

            // Nodes under a disabled reflexive get empty, inert comboboxes, and later ReadValue
            // calls skip their update.
            if (Parent == null || Parent.Enabled)
            {
                //Setting up tagType events and static options
                combobox.DropDownStyle = ComboBoxStyle.DropDownList;
                // Index 0 is the null entry; SaveChanges and both handlers rely on that position.
                combobox.Items.Add("Nulled Out");
                combobox.Items.AddRange(map.tags.tagTypes.ToArray());

                //Set the index of the combobox based on tag type
                if ((combobox.SelectedIndex = combobox.FindString(tagType)) == -1)
                {
                    combobox.SelectedIndex = 0;
                    tagTypeInMapIsNull = true;
                }
                else tagTypeInMapIsNull = false;
                
                // The handler is hooked only after the initial selection, so setting that
                // selection does not reset the path list.
                combobox.SelectedIndexChanged += new System.EventHandler(combobox_SelectedIndexChanged);

                //Setting up events for the tagType
                combobox2.DropDownStyle = ComboBoxStyle.DropDownList;
                combobox2.Items.Clear();
                combobox2.SelectedIndex = combobox2.Items.Add(tagPath);

                combobox2.DropDown += new System.EventHandler(combobox2_DropDown);
                combobox2.SelectedIndexChanged += new System.EventHandler(combobox2_SelectedIndexChanged);
            }
            return ypos + combobox.Height + 6;
        }

        /// <summary>
        /// A new class empties the path list down to "Nulled Out" and clears Tag, so the next
        /// drop-down loads paths of the new class. The index change also sets ident to -1 through
        /// combobox2_SelectedIndexChanged.
        /// </summary>
        void combobox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (combobox.SelectedItem != null)
            {
                tagType = combobox.SelectedItem.ToString();
            }
            combobox2.Items.Clear();
            combobox2.Items.Add("Nulled Out");
            combobox2.SelectedIndex = 0;
            combobox2.Tag = null;
        }

        void combobox2_DropDown(object sender, EventArgs e)
        {
            // Loads once per class and never for the null class; the previous selection is found
            // again by its text.
            if (combobox2.Tag == null && combobox.SelectedIndex != 0)
            {
                string selected = combobox2.SelectedItem.ToString();
                combobox2.Items.Clear();
                combobox2.Items.Add("Nulled Out");
                combobox2.Items.AddRange(map.tags.LoadTagsFromTypeIntoStrings(tagType));
                combobox2.SelectedIndex = combobox2.FindString(selected);
                combobox2.Tag = "1";
            }
        }

        void combobox2_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Runs both when the user picks a path and when code sets SelectedIndex.
            tagPath = combobox2.SelectedItem.ToString();
            // "Nulled Out" is stored as ident -1. Before the full list is loaded, index 0 holds
            // the current path instead.
            ident = tagPath == "Nulled Out" ? -1 : map.tags.tagsList[map.tags.FindTagIndexByTypeAndPath(tagType, tagPath)].Ident;
        }
    }
}
