/*
 * Bitmap tab. ShowBitmaps fills the bitmap list from the selected tag's bitmap raw data. Picking a
 * bitmap runs LoadChunks, which lists that bitmap's chunks, and picking a chunk runs ShowBitmap.
 * ShowBitmap calls ReturnBitmap, which sets map.bitm.selectedChunkIndex. InjectDDS and Internalize
 * read that index, so they act on the chunk shown last. Internalize reads the map again
 * afterwards.
 */
using System.Windows.Forms;

namespace Dark
{
    /// <summary>
    /// The bitmaps of the selected bitmap tag: shown, extracted as DDS, injected from DDS, and
    /// internalized from a shared map.
    /// </summary>
    public partial class MapForm
    {
        public ComboBox bitmapBox;
        public ComboBox chunkBox;
        public PictureBox pictureBox;
        public Label bitmapLabel;

        void BuildBitmapTab()
        {
            Panel picturePanel = new Panel();
            picturePanel.AutoScroll = true;
            pictureBox = new PictureBox();
            pictureBox.SizeMode = PictureBoxSizeMode.AutoSize;
            picturePanel.Controls.Add(pictureBox);
            FlowLayoutPanel bar = AddTab("Bitmap", picturePanel);
            AddLabel(bar, "Bitmap");
            // Selecting a bitmap chains into LoadChunks and from there into ShowBitmap.
            bitmapBox = AddComboBox(bar, 60, delegate { LoadChunks(); });
            AddLabel(bar, "Chunk");
            chunkBox = AddComboBox(bar, 60, delegate { ShowBitmap(); });
            AddButton(bar, "Extract DDS", delegate { ExtractDDS(); });
            AddButton(bar, "Inject DDS", delegate { InjectDDS(); });
            AddButton(bar, "Internalize", delegate { Internalize(); });
            bitmapLabel = AddLabel(bar, "");
        }

        BitmapData SelectedBitmapData
        {
            // Null when the raw data is not bitmap data, for example after ShowSelectedTag sets
            // rdh to null for other tag types.
            get { return map.rawData.rdh as BitmapData; }
        }

        void ShowBitmaps()
        {
            bitmapBox.Items.Clear();
            chunkBox.Items.Clear();
            pictureBox.Image = null;
            bitmapLabel.Text = "";
            // The lists and picture are cleared first, so a tag with no loaded bitmap data shows
            // nothing left over.
            if (SelectedBitmapData == null || !SelectedBitmapData.Loaded)
                return;
            map.bitm.LoadBitmap(map.tags.selectedIndex);
            for (int i = 0; i < map.bitm.BitmapInfoList.Length; i++)
                bitmapBox.Items.Add(i.ToString());
            if (bitmapBox.Items.Count != 0)
                bitmapBox.SelectedIndex = 0;
        }

        void LoadChunks()
        {
            chunkBox.Items.Clear();
            // Only the chunks whose chunkNum equals the chosen bitmap's index are listed, labelled
            // by their innerChunkNum.
            foreach (BitmapRawDataChunk chunk in SelectedBitmapData.rawChunks)
                if (chunk.chunkNum == bitmapBox.SelectedIndex)
                    chunkBox.Items.Add(chunk.innerChunkNum.ToString());
            if (chunkBox.Items.Count != 0)
                chunkBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Shows the chosen chunk of the chosen bitmap; ReturnBitmap makes it the selected chunk.
        /// </summary>
        public void ShowBitmap()
        {
            BitmapInfo info = map.bitm.BitmapInfoList[bitmapBox.SelectedIndex];
            // ReturnBitmap takes the chunk's position in chunkBox, not its innerChunkNum. The
            // label reads selectedChunkIndex after this call, because the call is what sets it.
            pictureBox.Image = map.bitm.ReturnBitmap(bitmapBox.SelectedIndex, chunkBox.SelectedIndex, 0, 0, SelectedBitmapData.rawChunks);
            bitmapLabel.Text = info.Width + " x " + info.Height + ", " + info.bitmFormat + ", " +
                SelectedBitmapData.rawChunks[map.bitm.selectedChunkIndex].rawLocation;
        }

        void ExtractDDS()
        {
            if (chunkBox.SelectedIndex == -1)
                return;
            SaveFileDialog sf = new SaveFileDialog();
            sf.Filter = "DDS files (*.dds)|*.dds";
            if (sf.ShowDialog() == DialogResult.OK)
                map.bitm.dds.ExtractDDS(map.bitm.BitmapInfoList[bitmapBox.SelectedIndex], sf.FileName);
        }

        /// <summary>
        /// Writes a DDS over the shown chunk, which must lie in this map: Internalize brings a
        /// shared chunk in first.
        /// </summary>
        void InjectDDS()
        {
            // Nothing happens without a chunk or when the shown chunk lies outside this map.
            if (chunkBox.SelectedIndex == -1 || SelectedBitmapData.rawChunks[map.bitm.selectedChunkIndex].rawLocation != RawLocations.Internal)
                return;
            OpenFileDialog of = new OpenFileDialog();
            of.Filter = "DDS files (*.dds)|*.dds";
            // The picture is redrawn only when InjectDDS reports success.
            if (of.ShowDialog() == DialogResult.OK && map.bitm.dds.InjectDDS(map.bitm.BitmapInfoList[bitmapBox.SelectedIndex], of.FileName))
                ShowBitmap();
        }

        /// <summary>
        /// Copies the shown chunk's raw from the shared map it lies in into this map.
        /// </summary>
        void Internalize()
        {
            if (chunkBox.SelectedIndex == -1 || SelectedBitmapData.rawChunks[map.bitm.selectedChunkIndex].rawLocation == RawLocations.Internal)
                return;
            map.bitm.InternalizeSelectedBitmap();
            // The map is read again from disk, and the same tag is shown with its chunk now
            // internal.
            ReloadMap();
        }
    }
}
