/*
 * Meta tab and References tab. ShowMeta loads the plugin for the selected tag's type into
 * map.entReader and runs its four steps in order. ScanReferences fills map.refs's reflexive, ident
 * and string ID lists, either by guessing or through the plugin. ShowReferences shows the list
 * chosen in the filter box. The swap buttons change the chosen row and then scan again the same
 * way as the last scan, using lastScanByPlugin. ClearReferences runs whenever a tag is shown; it
 * empties the lists and refills the swap choices.
 */
using System.Windows.Forms;

namespace Dark
{
    /// <summary>
    /// The meta editor, from the tag type's plugin, and the references of the selected tag.
    /// </summary>
    public partial class MapForm
    {
        public Panel metaPanel;
        public Label metaLabel;
        /// <summary>
        /// Whether the plugin of the selected tag's type was found and is shown.
        /// </summary>
        public bool metaLoaded;
        public ListView refsView;
        public ComboBox refsFilterBox;
        public ComboBox swapTypeBox;
        public ComboBox swapPathBox;
        public ComboBox swapStringBox;
        /// <summary>
        /// The mode of the last scan, so that a swap rescans the same way; false until the first
        /// scan.
        /// </summary>
        private bool lastScanByPlugin;

        void BuildMetaTab()
        {
            metaPanel = new Panel();
            metaPanel.AutoScroll = true;
            FlowLayoutPanel bar = AddTab("Meta", metaPanel);
            AddButton(bar, "Save", delegate { SaveMeta(); });
            metaLabel = AddLabel(bar, "");
        }

        /// <summary>
        /// Shows the selected tag's meta through its type's plugin, with the items chosen in the
        /// settings.
        /// </summary>
        public void ShowMeta()
        {
            metaPanel.Controls.Clear();
            // The short-circuit stops SelectedTag from being read with an index of -1.
            metaLoaded = map.tags.selectedIndex != -1 && map.entReader.Load(SelectedTag.Type);
            if (!metaLoaded)
            {
                metaLabel.Text = map.tags.selectedIndex == -1 ? "" : "No plugin for " + SelectedTag.Type;
                return;
            }
            metaLabel.Text = map.entReader.entPath;
            // The order matters: the nodes' ReadValue fills controls that InitializeMetaControls
            // creates, and DisplayMeta lays out what was read.
            map.entReader.UpdateMetaVisibility();
            map.entReader.InitializeMetaControls();
            map.entReader.ReadMetaValues();
            map.entReader.DisplayMeta(metaPanel);
        }

        void SaveMeta()
        {
            // Without a loaded plugin there are no nodes to save.
            if (metaLoaded)
                map.entReader.SaveMetaValues();
        }

        void BuildReferencesTab()
        {
            refsView = NewListView(new[] { "Name", "Offset", "Value", "" }, new[] { 160, 70, 160, 300 });
            FlowLayoutPanel bar = AddTab("References", refsView);
            AddButton(bar, "Scan", delegate { ScanReferences(false); });
            AddButton(bar, "Scan by plugin", delegate { ScanReferences(true); });
            refsFilterBox = AddComboBox(bar, 100, delegate { ShowReferences(); });
            // ShowReferences maps these positions 0, 1 and 2 to Reflexive, ID and StringID.
            refsFilterBox.Items.AddRange(new object[] { "Reflexives", "Idents", "String IDs" });
            // Choosing a type fills swapPathBox with that type's tags.
            swapTypeBox = AddComboBox(bar, 70, swapTypeBox_SelectedIndexChanged);
            swapPathBox = AddComboBox(bar, 220, null);
            AddButton(bar, "Swap ident", delegate { SwapIdent(); });
            swapStringBox = AddComboBox(bar, 160, null);
            AddButton(bar, "Swap string", delegate { SwapString(); });
            // This fires ShowReferences, so map.refs.Filter is set before any scan.
            refsFilterBox.SelectedIndex = 0;
        }

        void ClearReferences()
        {
            map.refs.rList.Clear();
            map.refs.iList.Clear();
            map.refs.sList.Clear();
            ShowReferences();
            swapTypeBox.Items.Clear();
            // The swap targets are the map's tag types and its string IDs.
            swapTypeBox.Items.AddRange(map.tags.tagTypes.ToArray());
            swapStringBox.Items.Clear();
            swapStringBox.Items.AddRange(map.strings.stringsList);
        }

        /// <summary>
        /// Scans the selected tag by guessing, with its own bsp's magic for a bsp or lightmap, or
        /// through its plugin when it has one.
        /// </summary>
        public void ScanReferences(bool byPlugin)
        {
            if (map.tags.selectedIndex == -1)
                return;
            lastScanByPlugin = byPlugin;
            if (byPlugin)
            {
                // Without a plugin only a message is shown; the lists are left as they were.
                if (!map.entReader.Load(SelectedTag.Type))
                {
                    metaLabel.Text = "No plugin for " + SelectedTag.Type;
                    return;
                }
                map.refs.EntScan();
                // The scan read a new copy of the plugin, so the meta editor is shown again.
                ShowMeta();
            }
            else
            {
                // -1 is kept for other tag types and when no bsp matches.
                int bspIndex = -1;
                if (SelectedTag.Type == "sbsp")
                    bspIndex = map.sbsp.FindIndexByTagID(SelectedTag.Ident);
                else if (SelectedTag.Type == "ltmp")
                    bspIndex = map.sbsp.FindIndexByLightmapTagID(SelectedTag.Ident);
                map.refs.ManualScan(map.tags.selectedIndex, bspIndex);
            }
            ShowReferences();
        }

        void ShowReferences()
        {
            // Position 1 gives ID and 2 gives StringID; anything else, including -1, gives
            // Reflexive.
            map.refs.Filter = refsFilterBox.SelectedIndex == 1 ? NodeType.ID : refsFilterBox.SelectedIndex == 2 ? NodeType.StringID : NodeType.Reflexive;
            refsView.Items.Clear();
            refsView.Items.AddRange(map.refs.LoadRefsIntoListviewItems());
        }

        void swapTypeBox_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            swapPathBox.Items.Clear();
            // "Nulled Out" is first, ahead of the type's paths; SwapIdent passes the chosen text.
            swapPathBox.Items.Add("Nulled Out");
            swapPathBox.Items.AddRange(map.tags.LoadTagsFromTypeIntoStrings(swapTypeBox.Text));
            swapPathBox.SelectedIndex = 0;
        }

        void SwapIdent()
        {
            // Only rows of the Idents filter can be swapped, since the row index refers to the
            // list shown.
            if (map.refs.Filter != NodeType.ID || refsView.SelectedIndices.Count == 0 || swapPathBox.SelectedIndex == -1)
                return;
            map.refs.SwapIdent(refsView.SelectedIndices[0], swapTypeBox.Text, swapPathBox.Text);
            // The scan is run again so the list shows the new values.
            ScanReferences(lastScanByPlugin);
        }

        void SwapString()
        {
            if (map.refs.Filter != NodeType.StringID || refsView.SelectedIndices.Count == 0 || swapStringBox.SelectedIndex == -1)
                return;
            // Both the chosen string and its index in the string ID list are passed on.
            map.refs.SwapString(refsView.SelectedIndices[0], swapStringBox.Text, swapStringBox.SelectedIndex);
            ScanReferences(lastScanByPlugin);
        }
    }
}
