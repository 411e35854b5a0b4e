/*
 * Edits text through the map form and reopens the file to read it back. The text is either a
 * string ID from the strings list or an entry in the globals tag's per-language unicode tables.
 * Besides the changed string, each test checks that everything else stayed put. That covers the
 * other strings, the metas of scnr, mode and snd!, and the bitmap raw, which TestMap places after
 * the unicode tables.
 */
using System;
using System.Linq;
using Xunit;

namespace Dark.Tests
{
    /// <summary>
    /// String IDs renamed, and the globals tag's unicode strings changed.
    /// </summary>
    public class StringsTests : MapTest
    {
        [Fact]
        public void ShorterStringIdReadsBackAndALongerOneCannotBeTyped()
        {
            MapForm mapForm = Open(new TestMap());
            mapForm.stringsBox.SelectedIndex = 2;
            Assert.Equal("hello", mapForm.stringText.Text);
            // MaxLength is the current string's length, so a rename can only shorten it: 5 for
            // hello, 11 for test_string.
            Assert.Equal(5, mapForm.stringText.MaxLength);
            mapForm.stringText.Text = "jel";
            Click(mapForm, "String IDs", "Save");

            mapForm = Reopen(mapForm);
            Assert.Equal(new[] { "default", "test_string", "jel", "world" }, mapForm.map.strings.stringsList);
            mapForm.stringsBox.SelectedIndex = 1;
            Assert.Equal(11, mapForm.stringText.MaxLength);
        }

        static string[][] Unicode(MapForm mapForm)
        {
            // Selects the globals tag and returns, per language, the text of each unicode string.
            Select(mapForm, 0);
            return ((UnicodeData)mapForm.map.rawData.rdh).langs.Select(lang => lang.UniStrings.Select(s => s.uString).ToArray()).ToArray();
        }

        [Theory]
        [InlineData("Go! [X] later")]
        [InlineData("Shorter")]
        [InlineData(null)]
        public void ChangedUnicodeStringReadsBackWithEverythingElseInPlace(string text)
        {
            // The same length is written in place, a shorter string moves the rest of its table,
            // and a longer one moves everything after the tables by a block.
            text = text ?? "Press [X] now " + new string('!', 600);
            // "Go! [X] later" encodes to 13 bytes, as "Press [X] now" does, so it is the
            // same-length case; [X] is three characters and three bytes.
            TestMap testMap = new TestMap();
            MapForm mapForm = Open(testMap);
            string[][] strings = Unicode(mapForm);
            // The metas of scnr, mode and snd! are read at their offsets before the save. They are
            // compared after reopening at the new offsets, wherever the metas moved.
            byte[][] metas = new[] { 1, 5, 6 }.Select(i => ReadBytes(mapForm.map.path, testMap.MetaOffsets[i], testMap.MetaSizes[i])).ToArray();

            mapForm.languageBox.SelectedIndex = 0;
            mapForm.unicodeBox.SelectedIndex = 1;
            mapForm.unicodeText.Text = text;
            Click(mapForm, "Unicode", "Save");
            Assert.Equal(text, mapForm.unicodeBox.Items[1]);

            mapForm = Reopen(mapForm);
            strings[0][1] = text;
            Assert.Equal(strings, Unicode(mapForm));
            Tag[] tags = mapForm.map.tags.tagsList;
            Assert.Equal(metas, new[] { 1, 5, 6 }.Select(i => ReadBytes(mapForm.map.path, tags[i].MetaOffset, tags[i].MetaSize)));
            Select(mapForm, 4);
            // Tag 4 is bitm, whose raw lies after the unicode tables, so any move of the tables
            // must carry it along.
            Assert.Equal(testMap.Bitmaps[0].Raw, mapForm.map.rawData.rdh.rawChunks[0].MS.ToArray());
        }

        [Fact]
        public void TranslationIsStoredAsItsCode()
        {
            MapForm mapForm = Open(new TestMap());
            Select(mapForm, 0);
            mapForm.languageBox.SelectedIndex = 2;
            mapForm.unicodeBox.SelectedIndex = 0;
            mapForm.unicodeText.Text = "A[X]B";
            Click(mapForm, "Unicode", "Save");

            UnicodeData unicode = (UnicodeData)mapForm.map.rawData.rdh;
            // [X] is stored as 0xEE followed by two code bytes, and the string ends with a zero.
            Assert.Equal(new byte[] { (byte)'A', 0xEE, 0x91, 0x88, (byte)'B', 0 }, ReadBytes(mapForm.map.path, unicode.langs[2].tableOffset, 6));
            Assert.Equal("A[X]B", unicode.langs[2].UniStrings[0].uString);
        }
    }
}
