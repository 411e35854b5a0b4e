/*
 * Drives the Settings dialog from the main form's File menu and checks where its values end up.
 * They land in Globals fields, in the tag's meta editor and in the settings file at Globals.sav.
 * Globals.Load then reads that file back after the fields are cleared. The dialog is filled and
 * closed from the OnNextDialog handler, which gets it when the menu click opens it.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Dark.Tests
{
    /// <summary>
    /// The settings dialog: OK keeps and saves the settings, which are read again at start;
    /// Cancel keeps the old ones.
    /// </summary>
    public class SettingsTests : MapTest
    {
        void OpenSettings(System.Action<SettingsForm> act)
        {
            // The handler must be registered before PerformClick, since the click is what opens
            // the dialog it receives.
            OnNextDialog(form => act((SettingsForm)form));
            ToolStripMenuItem file = (ToolStripMenuItem)form1.MainMenuStrip.Items[0];
            file.DropDownItems.Cast<ToolStripItem>().First(item => item.Text == "&Settings...").PerformClick();
        }

        static int MetaBoxes(MapForm mapForm)
        {
            // Counts the text boxes in the meta panel's first control; the bitm meta shows 10
            // while every item is shown.
            return mapForm.metaPanel.Controls[0].Controls.OfType<TextBox>().Count();
        }

        [Fact]
        public void SettingsOkedAreKeptSavedAndReadAtStart()
        {
            MapForm mapForm = Open(new TestMap());
            Select(mapForm, 4);
            Assert.Equal(10, MetaBoxes(mapForm));

            OpenSettings(settings =>
            {
                settings.mainMenuBox.Text = "/maps/mainmenu.map";
                settings.sharedBox.Text = "/maps/shared.map";
                settings.singlePlayerSharedBox.Text = "/maps/single_player_shared.map";
                settings.shownItemsBox.SetItemChecked(11, false);
                settings.colorButton.BackColor = Color.FromArgb(10, 20, 30);
                settings.rShiftBox.Value = 1;
                settings.gShiftBox.Value = 2;
                settings.bShiftBox.Value = 3;
                settings.okButton.PerformClick();
            });

            Assert.Equal("/maps/shared.map", Globals.sharedLoc);
            Assert.False(Globals.MetaEditorShownItems[11]);
            // Unchecking item 11 takes the bitm editor from 10 boxes to 4 without the tag being
            // selected again.
            Assert.Equal(4, MetaBoxes(mapForm));
            Assert.Equal("/maps/mainmenu.map", File.ReadLines(Globals.sav).First());

            // Each field is cleared first, so the asserts below prove that Load read the values
            // from the file.
            Globals.mainMenuLoc = Globals.sharedLoc = Globals.singlePlayerSharedLoc = null;
            Globals.MetaEditorShownItems[11] = true;
            Globals.ReflexiveStartingColor = Color.Empty;
            Globals.rShift = Globals.gShift = Globals.bShift = 0;
            Globals.Load();
            Assert.Equal(new[] { "/maps/mainmenu.map", "/maps/shared.map", "/maps/single_player_shared.map" },
                new[] { Globals.mainMenuLoc, Globals.sharedLoc, Globals.singlePlayerSharedLoc });
            Assert.False(Globals.MetaEditorShownItems[11]);
            Assert.True(Globals.MetaEditorShownItems[10]);
            // Compared as ARGB because Color equality also checks the name and kind of colour, not
            // just its channels.
            Assert.Equal(Color.FromArgb(10, 20, 30).ToArgb(), Globals.ReflexiveStartingColor.ToArgb());
            Assert.Equal(new[] { 1, 2, 3 }, new[] { Globals.rShift, Globals.gShift, Globals.bShift });
        }

        [Fact]
        public void SettingsCancelledChangeNothing()
        {
            Globals.sharedLoc = "/maps/shared.map";
            OpenSettings(settings =>
            {
                settings.sharedBox.Text = "/elsewhere.map";
                settings.shownItemsBox.SetItemChecked(0, false);
                settings.rShiftBox.Value = 200;
                settings.cancelButton.PerformClick();
            });

            // Every change typed before Cancel is dropped: rShift is still 56 rather than 200, and
            // no settings file is written.
            Assert.Equal("/maps/shared.map", Globals.sharedLoc);
            Assert.True(Globals.MetaEditorShownItems[0]);
            Assert.Equal(56, Globals.rShift);
            Assert.False(File.Exists(Globals.sav));
        }
    }
}
