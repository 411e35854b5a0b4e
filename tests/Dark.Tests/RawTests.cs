/*
 * Drives a MapForm opened on a TestMap through the raw-data pane. Select takes a tag's index in
 * TestMap.Types: 3 is ltmp, 5 is mode and 6 is snd!. Selecting a tag fills rawView with one row
 * per chunk. The tests compare those rows and the chunk bytes with the offsets and Pattern seeds
 * TestMap recorded. Further cases cover a shared map that cannot be found, a sound chunk played to
 * a cache file, a lightmap palette edit and the mode's 3D window.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Dark.Tests
{
    /// <summary>
    /// Raw chunks of models, sounds and lightmaps, a sound played, lightmap palettes and the 3D
    /// view.
    /// </summary>
    public class RawTests : MapTest
    {
        /// <summary>
        /// Each row reads as chunk number, Internal or Shared, offset and size, as the assertions
        /// below compare them.
        /// </summary>
        static string[][] Rows(MapForm mapForm)
        {
            return Rows(mapForm.rawView);
        }

        [Fact]
        public void RawChunksOfAModelASoundAndALightmapAreListed()
        {
            TestMap testMap = new TestMap();
            MapForm mapForm = Open(testMap);

            Select(mapForm, 5);
            // Chunk 1 of the mode comes from the shared map: its offset is the one TestMap gave it
            // inside the shared buffer, and its bytes are Pattern(96, 11).
            Assert.Equal(new[] {
                new[] { "0", "Internal", testMap.ModeRaw.ToString(), "128" },
                new[] { "1", "Shared", testMap.SharedModeRaw.ToString(), "96" } }, Rows(mapForm));
            ModelRawDataChunk shared = (ModelRawDataChunk)mapForm.map.rawData.rdh.rawChunks[1];
            Assert.Equal(TestMap.Pattern(96, 11), shared.MS.ToArray());
            // 24 and 1 are the chunk size and count TestMap wrote after the shared section's
            // offset and size.
            Assert.Equal(new[] { 24, 1 }, new[] { shared.chunkSize, shared.chunkCount });

            Select(mapForm, 6);
            Assert.Equal(new[] {
                new[] { "0", "Internal", testMap.SoundRaw[0].ToString(), "100" },
                new[] { "1", "Internal", testMap.SoundRaw[1].ToString(), "60" } }, Rows(mapForm));
            // The second sound chunk is Pattern(60, 4), because TestMap seeds sound chunk i with 3
            // + i.
            Assert.Equal(TestMap.Pattern(60, 4), mapForm.map.rawData.rdh.rawChunks[1].MS.ToArray());

            Select(mapForm, 3);
            Assert.Equal(new[] { new[] { "0", "Internal", testMap.LightmapRaw.ToString(), "64" } }, Rows(mapForm));
        }

        [Fact]
        public void ModelWhoseSharedMapIsMissingLoadsNoChunks()
        {
            MapForm mapForm = Open(new TestMap());
            Globals.sharedLoc = MapPath("missing.map");
            string shown = null;
            // The handler is set before Select, so the message box raised by the missing file is
            // caught, named and closed.
            OnNextDialog(form => { shown = form.GetType().Name; form.Close(); });
            Select(mapForm, 5);

            Assert.Equal("MessageBoxForm", shown);
            // Nothing is kept from the failed load, not even the internal chunk, and the list
            // stays empty.
            Assert.False(mapForm.map.rawData.rdh.Loaded);
            Assert.Empty(mapForm.map.rawData.rdh.rawChunks);
            Assert.Empty(mapForm.rawView.Items);
        }

        [Fact]
        public void PlayedSoundChunkIsCachedUntilTheProgramCloses()
        {
            MapForm mapForm = Open(new TestMap());
            Select(mapForm, 6);
            // Row 1 is the 60-byte sound chunk.
            mapForm.rawView.Items[1].Selected = true;
            Click(mapForm, "Raw", "Play");

            // Single also checks that exactly one cache file was made.
            string cache = Globals.SoundCachePaths.Single();
            Assert.Equal(TestMap.Pattern(60, 4), File.ReadAllBytes(cache));
            // After the main form closes, the cache file is gone and the settings file exists.
            form1.Close();
            Assert.False(File.Exists(cache));
            Assert.True(File.Exists(Globals.sav));
        }

        [Fact]
        public void ChangedPaletteColourReadsBack()
        {
            MapForm mapForm = Open(new TestMap());
            Select(mapForm, 3);
            Assert.Equal(1, mapForm.paletteBox.Items.Count);
            mapForm.SetPaletteColor(17, Color.FromArgb(1, 2, 3));
            Click(mapForm, "Lightmap", "Save");

            mapForm = Reopen(mapForm);
            PaletteColor[] palette = mapForm.map.sbsp.sbspInfoList[0].lightmap.Palettes[0];
            // Alpha reads back as 255 although only RGB was set. Colour 18 keeps TestMap's pattern
            // i, 255 - i, i / 2, 255, so it still reads 18, 237, 9, 255.
            Assert.Equal(new[] { 1, 2, 3, 255 }, new[] { palette[17].r, palette[17].g, palette[17].b, palette[17].a });
            Assert.Equal(new[] { 18, 237, 9, 255 }, new[] { palette[18].r, palette[18].g, palette[18].b, palette[18].a });
        }

        [Fact]
        public void ThreeDViewOfAModelTakesTheDevice()
        {
            MapForm mapForm = Open(new TestMap());
            Select(mapForm, 5);
            Click(mapForm, "Raw", "3D view");

            // The mode's 3D window becomes the device window, and its title carries the model's
            // path.
            Assert.True(mapForm.map.mode.Visible);
            Assert.True(Globals.devLoaded);
            Assert.Same(mapForm.map.mode, Globals.DevWindow);
            Assert.Contains("objects\\test\\test", mapForm.map.mode.Text);
        }
    }
}
