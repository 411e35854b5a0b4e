/*
 * Checks how a bitmap tag's chunks are decoded for display, extracted to DDS files, injected back
 * from them and internalized out of the shared map, by driving a map window the way a user would.
 * Each test builds a map through TestMap, opens it and selects tag 4, the bitm tag. It then reads
 * the picture box, the info label or bytes of the map file. Pixel and Swizzled work out what a
 * shown pixel should be from raw bytes, and Shown picks one of the tag's bitmaps in the window's
 * list.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Dark.Tests
{
    /// <summary>
    /// Bitmaps shown, extracted as DDS, injected from DDS and internalized from the shared map.
    /// </summary>
    public class BitmapTests : MapTest
    {
        /// <summary>
        /// Reads four bytes per pixel stored as blue, green, red, alpha, which is the layout the
        /// shown pixels are compared against; pixel 9 takes bytes 36 to 39, with alpha from byte
        /// 39.
        /// </summary>
        static Color Pixel(byte[] argb, int index)
        {
            return Color.FromArgb(argb[index * 4 + 3], argb[index * 4 + 2], argb[index * 4 + 1], argb[index * 4]);
        }

        /// <summary>
        /// The index of a pixel of an 8x8 image in its swizzled order: x and y bits interleaved.
        /// </summary>
        static int Swizzled(int x, int y)
        {
            int index = 0;
            // Three bits cover coordinates 0 to 7: bit n of x goes to index bit 2n and bit n of y
            // to bit 2n + 1, so x 1, y 2 gives 1 | 8 = 9, and x 7, y 7 gives 63.
            for (int bit = 0; bit < 3; bit++)
                index |= ((x >> bit) & 1) << (2 * bit) | ((y >> bit) & 1) << (2 * bit + 1);
            return index;
        }

        /// <summary>
        /// The image is read straight after the selection, and the tests rely on it then showing
        /// the chosen bitmap.
        /// </summary>
        static Bitmap Shown(MapForm mapForm, int bitmap)
        {
            mapForm.bitmapBox.SelectedIndex = bitmap;
            return (Bitmap)mapForm.pictureBox.Image;
        }

        [Fact]
        public void BitmapsOfOneTagDecodeToTheirPixels()
        {
            TestMap testMap = new TestMap();
            byte[] linear = testMap.Bitmaps[0].Raw;
            byte[] swizzled = new byte[linear.Length];
            // Moves each linear pixel i, at column i % 8 and row i / 8, to its swizzled slot, so a
            // correct deswizzle of the Flags 8 bitmap gives back exactly the linear pixels, as
            // checked further down.
            for (int i = 0; i < 64; i++)
                Array.Copy(linear, i * 4, swizzled, Swizzled(i % 8, i / 8) * 4, 4);
            // Four DXT1 blocks of red with one blue pixel each, at the second column of its tile.
            byte[] dxt1 = Enumerable.Repeat(new byte[] { 0x00, 0xF8, 0x1F, 0x00, 0x04, 0, 0, 0 }, 4).SelectMany(block => block).ToArray();
            // The first added bitmap is entry 1 of the list, after the map's own bitmap at entry
            // 0.
            testMap.Bitmaps.Add(new TestMap.Bitmap { Format = BitmapFormat.DXT1, Raw = dxt1 });
            testMap.Bitmaps.Add(new TestMap.Bitmap { Flags = 8, Raw = swizzled });
            // Each P8 byte is its pixel's index times 4, so pixel (1, 1), index 9, holds 36.
            testMap.Bitmaps.Add(new TestMap.Bitmap { Format = BitmapFormat.P8, Raw = Enumerable.Range(0, 64).Select(i => (byte)(i * 4)).ToArray() });
            // DXT1 blocks of blue and red in three-colour mode, their second pixel transparent;
            // opaque DXT2/3 blocks of red; A8Y8 and the unknown format, alpha then luminance.
            byte[] threeColour = Enumerable.Repeat(new byte[] { 0x1F, 0x00, 0x00, 0xF8, 0x0C, 0, 0, 0 }, 4).SelectMany(block => block).ToArray();
            byte[] dxt3 = Enumerable.Repeat(new byte[] { 255, 255, 255, 255, 255, 255, 255, 255, 0x00, 0xF8, 0x1F, 0x00, 0, 0, 0, 0 }, 4).SelectMany(block => block).ToArray();
            // Two bytes per pixel for the 64 pixels of an 8x8 image; the same bytes serve A8Y8 and
            // the unknown format, so one expectation checks both.
            byte[] alphaLuminance = TestMap.Pattern(8 * 8 * 2, 7);
            testMap.Bitmaps.Add(new TestMap.Bitmap { Format = BitmapFormat.DXT1, Raw = threeColour });
            testMap.Bitmaps.Add(new TestMap.Bitmap { Format = BitmapFormat.DXT2_3, Raw = dxt3 });
            testMap.Bitmaps.Add(new TestMap.Bitmap { Format = BitmapFormat.A8Y8, Raw = alphaLuminance });
            testMap.Bitmaps.Add(new TestMap.Bitmap { Format = BitmapFormat.Unknown, Raw = alphaLuminance });
            MapForm mapForm = Open(testMap);
            Select(mapForm, 4);
            // One entry per bitmap, named by position: the map's own plus the seven added.
            Assert.Equal(Enumerable.Range(0, 8).Select(i => i.ToString()), mapForm.bitmapBox.Items.Cast<string>());

            Bitmap plain = Shown(mapForm, 0);
            Assert.Equal(new Size(8, 8), plain.Size);
            // Pixel (1, 1) is linear index 1 * 8 + 1 = 9.
            Assert.Equal(Pixel(linear, 9).ToArgb(), plain.GetPixel(1, 1).ToArgb());
            Assert.Equal("8 x 8, A8R8G8B8, Internal", mapForm.bitmapLabel.Text);

            Bitmap dxt = Shown(mapForm, 1);
            Assert.Equal(Color.Red.ToArgb(), dxt.GetPixel(0, 0).ToArgb());
            // (5, 4) lies in the lower right 4x4 tile at its column 1, row 0, where the blue pixel
            // sits; (6, 4), in the same row of that tile, is red.
            Assert.Equal(Color.Blue.ToArgb(), dxt.GetPixel(5, 4).ToArgb());
            Assert.Equal(Color.Red.ToArgb(), dxt.GetPixel(6, 4).ToArgb());
            Assert.Equal("8 x 8, DXT1, Internal", mapForm.bitmapLabel.Text);

            Bitmap deswizzled = Shown(mapForm, 2);
            for (int i = 0; i < 64; i++)
                Assert.Equal(Pixel(linear, i).ToArgb(), deswizzled.GetPixel(i % 8, i / 8).ToArgb());

            // P8 is shown through the palette beside the program, a grayscale ramp.
            Assert.Equal(Color.FromArgb(255, 36, 36, 36).ToArgb(), Shown(mapForm, 3).GetPixel(1, 1).ToArgb());

            Bitmap transparent = Shown(mapForm, 4);
            Assert.Equal(Color.Blue.ToArgb(), transparent.GetPixel(0, 0).ToArgb());
            // The transparent pixel of a three-colour block decodes to zero in every channel,
            // alpha included.
            Assert.Equal(0, transparent.GetPixel(1, 0).ToArgb());
            Assert.Equal(Color.Red.ToArgb(), Shown(mapForm, 5).GetPixel(2, 2).ToArgb());
            foreach (int bitmap in new[] { 6, 7 })
            {
                Bitmap shown = Shown(mapForm, bitmap);
                for (int i = 0; i < 64; i++)
                {
                    // Byte 2i is alpha and byte 2i + 1 is luminance, repeated into red, green and
                    // blue.
                    byte y = alphaLuminance[i * 2 + 1];
                    Assert.Equal(Color.FromArgb(alphaLuminance[i * 2], y, y, y).ToArgb(), shown.GetPixel(i % 8, i / 8).ToArgb());
                }
            }
        }

        [Fact]
        public void InjectedDdsIsWrittenOverTheChunkAndALargerOneIsRefused()
        {
            TestMap testMap = new TestMap();
            MapForm mapForm = Open(testMap);
            Select(mapForm, 4);
            // Extract writes a 128-byte DDS header followed by the chunk's raw bytes unchanged,
            // here the 256 bytes of an 8x8 image at four bytes per pixel.
            string dds = MapPath("test.dds");
            AnswerFileDialog(dds);
            Click(mapForm, "Bitmap", "Extract DDS");
            byte[] extracted = File.ReadAllBytes(dds);
            Assert.Equal("DDS ", System.Text.Encoding.ASCII.GetString(extracted, 0, 4));
            Assert.Equal(testMap.Bitmaps[0].Raw, extracted.Skip(128));

            // Altering the first two data bytes makes the injection visible both in the file and
            // in pixel 0 of the picture.
            extracted[128] = 1;
            extracted[129] = 2;
            File.WriteAllBytes(dds, extracted);
            AnswerFileDialog(dds);
            Click(mapForm, "Bitmap", "Inject DDS");
            Assert.Equal(extracted.Skip(128), ReadBytes(mapForm.map.path, testMap.Bitmaps[0].Offset, 256));
            Assert.Equal(Pixel(extracted.Skip(128).ToArray(), 0).ToArgb(), ((Bitmap)mapForm.pictureBox.Image).GetPixel(0, 0).ToArgb());

            // Four extra bytes make the DDS data larger than the 256-byte chunk.
            File.WriteAllBytes(dds, extracted.Concat(new byte[4]).ToArray());
            string refusal = null;
            // The follow-up callback catches the modal window that comes after the file dialog,
            // records its type name and closes it, so the click can return.
            AnswerFileDialog(dds, form =>
            {
                refusal = form.GetType().Name;
                form.Close();
            });
            Click(mapForm, "Bitmap", "Inject DDS");
            Assert.Equal("MessageBoxForm", refusal);
            // The refused injection leaves the chunk as the previous injection wrote it.
            Assert.Equal(extracted.Skip(128), ReadBytes(mapForm.map.path, testMap.Bitmaps[0].Offset, 256));
        }

        [Fact]
        public void NarrowA8Y8BitmapIsExtractedAsColoursAndInjectedBackUnchanged()
        {
            TestMap testMap = new TestMap();
            // Four columns by eight rows at two bytes per pixel gives 64 raw bytes; the height
            // comes from the TestMap default, which the last assertion reads back as 8.
            testMap.Bitmaps[0] = new TestMap.Bitmap { Width = 4, Format = BitmapFormat.A8Y8, Raw = TestMap.Pattern(4 * 8 * 2, 7) };
            MapForm mapForm = Open(testMap);
            Select(mapForm, 4);
            string dds = MapPath("test.dds");
            AnswerFileDialog(dds);
            Click(mapForm, "Bitmap", "Extract DDS");
            byte[] raw = testMap.Bitmaps[0].Raw;
            // Each A8Y8 pixel becomes four DDS bytes, the luminance three times and then the
            // alpha, so 32 pixels give 128 bytes.
            byte[] colours = Enumerable.Range(0, 32).SelectMany(i => new[] { raw[i * 2 + 1], raw[i * 2 + 1], raw[i * 2 + 1], raw[i * 2] }).ToArray();
            Assert.Equal(colours, File.ReadAllBytes(dds).Skip(128));

            AnswerFileDialog(dds);
            Click(mapForm, "Bitmap", "Inject DDS");
            // Injecting that DDS back converts it to the two-byte form, which reproduces the
            // original bytes.
            Assert.Equal(raw, ReadBytes(mapForm.map.path, testMap.Bitmaps[0].Offset, raw.Length));
            // The bitmap record at meta + 76 holds width and height as 16-bit values from its + 4,
            // and these stay 4 and 8.
            Assert.Equal(new byte[] { 4, 0, 8, 0 }, ReadBytes(mapForm.map.path, testMap.MetaOffsets[4] + 76 + 4, 4));
        }

        [Fact]
        public void SharedBitmapsTakeNoDdsAndInternalizedKeepTheirPixelsAndEveryTagItsMeta()
        {
            TestMap testMap = new TestMap();
            // Marks the default bitmap as stored in the shared map and adds a second shared one
            // with its own pattern.
            testMap.Bitmaps[0].Shared = true;
            testMap.Bitmaps.Add(new TestMap.Bitmap { Shared = true, Raw = TestMap.Pattern(8 * 8 * 4, 13) });
            MapForm mapForm = Open(testMap);
            // The metas of tags 1, 5 and 6 are kept so the test can show that internalizing leaves
            // their bytes unchanged.
            byte[][] metas = new[] { 1, 5, 6 }.Select(i => ReadBytes(mapForm.map.path, testMap.MetaOffsets[i], testMap.MetaSizes[i])).ToArray();
            Select(mapForm, 4);
            Assert.Equal("8 x 8, A8R8G8B8, Shared", mapForm.bitmapLabel.Text);

            // A DDS is not written over a chunk in the shared map: neither file changes.
            string dds = MapPath("test.dds");
            AnswerFileDialog(dds);
            Click(mapForm, "Bitmap", "Extract DDS");
            byte[] before = File.ReadAllBytes(mapForm.map.path), sharedBefore = File.ReadAllBytes(testMap.SharedPath);
            // Disposing the timer after the click stops it from waiting for a dialog that Inject
            // on a shared bitmap may not show.
            using (AnswerFileDialog(dds))
                Click(mapForm, "Bitmap", "Inject DDS");
            Assert.Equal(before, File.ReadAllBytes(mapForm.map.path));
            Assert.Equal(sharedBefore, File.ReadAllBytes(testMap.SharedPath));

            // Internalize brings the raw bytes of both shared bitmaps into this map; reopening
            // checks what was written to disk rather than the window's state.
            Click(mapForm, "Bitmap", "Internalize");
            mapForm = Reopen(mapForm);
            Select(mapForm, 4);
            Assert.Equal("8 x 8, A8R8G8B8, Internal", mapForm.bitmapLabel.Text);
            Assert.Equal(testMap.Bitmaps[0].Raw, mapForm.map.rawData.rdh.rawChunks[0].MS.ToArray());
            Assert.Equal(testMap.Bitmaps[1].Raw, mapForm.map.rawData.rdh.rawChunks[1].MS.ToArray());
            Shown(mapForm, 1);
            Assert.Equal("8 x 8, A8R8G8B8, Internal", mapForm.bitmapLabel.Text);
            // The first internalized chunk starts at the offset TestMap reports as IndexOffset.
            Assert.Equal(testMap.IndexOffset, mapForm.map.rawData.rdh.rawChunks[0].Offset);
            Tag[] tags = mapForm.map.tags.tagsList;
            // Each meta is read at its tag's new offset, because internalizing may move it.
            Assert.Equal(metas, new[] { 1, 5, 6 }.Select(i => ReadBytes(mapForm.map.path, tags[i].MetaOffset, tags[i].MetaSize)));
            Select(mapForm, 0);
            // The unicode tables of tag 0 still read back, so their offsets follow any move.
            Assert.Equal(testMap.Unicode[0], ((UnicodeData)mapForm.map.rawData.rdh).langs[0].UniStrings.Select(s => s.uString));
        }
    }
}
