/*
 * Raw tab and Lightmap tab. The Raw tab lists the selected tag's raw chunks, plays a sound chunk,
 * and opens the shared 3D model window. ShowPalettes finds the bsp whose lightmap tag is selected
 * and keeps its lightmap in the lightmap field. DrawPalette paints the chosen palette as a 16 by
 * 16 grid. A click turns the pixel into a colour index and opens a colour dialog, and
 * SetPaletteColor edits that palette array in place. Save writes the palettes to the map file.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Dark
{
    /// <summary>
    /// The raw chunks of a model, sound or lightmap tag, a sound chunk played, a model's 3D view,
    /// and a lightmap's palettes.
    /// </summary>
    public partial class MapForm
    {
        public ListView rawView;
        public ComboBox paletteBox;
        public PictureBox palettePicture;
        public LightMap lightmap;

        /// <summary>
        /// Each of a palette's 256 colours is shown as a square of this size, 16 to a row.
        /// </summary>
        const int swatch = 16;

        void BuildRawTabs()
        {
            rawView = NewListView(new[] { "Chunk", "Location", "Offset", "Size" }, new[] { 60, 140, 100, 100 });
            FlowLayoutPanel bar = AddTab("Raw", rawView);
            AddButton(bar, "Play", delegate { PlaySound(); });
            AddButton(bar, "3D view", delegate { ShowModel(); });

            palettePicture = new PictureBox();
            palettePicture.SizeMode = PictureBoxSizeMode.AutoSize;
            palettePicture.MouseClick += palettePicture_MouseClick;
            bar = AddTab("Lightmap", palettePicture);
            AddLabel(bar, "Palette");
            paletteBox = AddComboBox(bar, 60, delegate { DrawPalette(); });
            // Does nothing when no lightmap is loaded.
            AddButton(bar, "Save", delegate { if (lightmap != null) lightmap.WritePalettes(map.path); });
        }

        void ShowRawChunks()
        {
            rawView.Items.Clear();
            // matg and bitm tags load raw data as well, but their chunks are not listed here.
            if (map.rawData.rdh == null || SelectedTag.Type == "matg" || SelectedTag.Type == "bitm")
                return;
            for (int i = 0; i < map.rawData.rdh.rawChunks.Count; i++)
            {
                RawDataChunk chunk = map.rawData.rdh.rawChunks[i];
                ListViewItem item = new ListViewItem(i.ToString());
                item.SubItems.Add(chunk.rawLocation.ToString());
                item.SubItems.Add(chunk.Offset.ToString());
                item.SubItems.Add(chunk.Size.ToString());
                rawView.Items.Add(item);
            }
        }

        void PlaySound()
        {
            if (map.tags.selectedIndex != -1 && SelectedTag.Type == "snd!" && rawView.SelectedIndices.Count != 0)
                statusLabel.Text = "Playing " + map.snd_.PlayChunk(map.rawData.rdh.rawChunks[rawView.SelectedIndices[0]]);
        }

        public void ShowModel()
        {
            if (map.tags.selectedIndex == -1 || SelectedTag.Type != "mode")
                return;
            map.mode.Text = "3D view - " + SelectedTag.Path;
            // map.mode is shown and brought forward, not created again.
            map.mode.Show();
            map.mode.BringToFront();
        }

        /// <summary>
        /// The palettes of the selected lightmap tag's lightmap.
        /// </summary>
        void ShowPalettes()
        {
            paletteBox.Items.Clear();
            palettePicture.Image = null;
            // Reset first so that no palette from a previous tag stays in use.
            lightmap = null;
            if (SelectedTag.Type != "ltmp")
                return;
            int bspIndex = map.sbsp.FindIndexByLightmapTagID(SelectedTag.Ident);
            // Without a bsp for this lightmap tag there are no palettes to show.
            if (bspIndex == -1)
                return;
            lightmap = map.sbsp.sbspInfoList[bspIndex].lightmap;
            for (int i = 0; i < lightmap.Palettes.Count; i++)
                paletteBox.Items.Add(i.ToString());
            // Fires DrawPalette for the first palette.
            if (paletteBox.Items.Count != 0)
                paletteBox.SelectedIndex = 0;
        }

        void DrawPalette()
        {
            Bitmap image = new Bitmap(16 * swatch, 16 * swatch);
            Graphics g = Graphics.FromImage(image);
            PaletteColor[] palette = lightmap.Palettes[paletteBox.SelectedIndex];
            for (int i = 0; i < 256; i++)
            {
                SolidBrush brush = new SolidBrush(Color.FromArgb(palette[i].r, palette[i].g, palette[i].b));
                // Colour i goes to column i % 16 and row i / 16; for i = 37 that is column 5, row
                // 2, at x 80, y 32.
                g.FillRectangle(brush, (i % 16) * swatch, (i / 16) * swatch, swatch, swatch);
                brush.Dispose();
            }
            g.Dispose();
            palettePicture.Image = image;
        }

        /// <summary>
        /// Sets the clicked colour of the shown palette; Save writes the palettes.
        /// </summary>
        public void SetPaletteColor(int index, Color color)
        {
            PaletteColor[] palette = lightmap.Palettes[paletteBox.SelectedIndex];
            // The array belongs to the lightmap, so this change is what the Save button writes.
            palette[index].r = color.R;
            palette[index].g = color.G;
            palette[index].b = color.B;
            DrawPalette();
        }

        void palettePicture_MouseClick(object sender, MouseEventArgs e)
        {
            // A click at (85, 40) gives row 2 and column 5, so index 2 * 16 + 5 = 37.
            int index = (e.Y / swatch) * 16 + e.X / swatch;
            // With no palette chosen, lightmap may be null, so nothing is read.
            if (paletteBox.SelectedIndex == -1 || index > 255)
                return;
            PaletteColor old = lightmap.Palettes[paletteBox.SelectedIndex][index];
            ColorDialog cd = new ColorDialog();
            cd.Color = Color.FromArgb(old.r, old.g, old.b);
            if (cd.ShowDialog() == DialogResult.OK)
                SetPaletteColor(index, cd.Color);
        }
    }
}
