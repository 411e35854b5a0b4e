using System;
using System.Drawing;
using System.Windows.Forms;

namespace Dark
{
    /// <summary>
    /// The main window: each open map is a MapForm inside it. Settings are read when it starts
    /// and saved when it closes.
    /// </summary>
    public class Form1 : Form
    {
        private MenuStrip menuStrip;
        private ToolStripMenuItem windowMenu;

        public Form1()
        {
            Globals.Load();

            this.Text = "Dark";
            this.IsMdiContainer = true;
            this.ClientSize = new Size(1200, 800);

            menuStrip = new MenuStrip();
            ToolStripMenuItem fileMenu = new ToolStripMenuItem("&File");
            fileMenu.DropDownItems.Add("&Open map...", null, openMap_Click);
            fileMenu.DropDownItems.Add("&Settings...", null, settings_Click);
            fileMenu.DropDownItems.Add(new ToolStripSeparator());
            fileMenu.DropDownItems.Add("E&xit", null, delegate { Close(); });
            windowMenu = new ToolStripMenuItem("&Window");
            menuStrip.Items.Add(fileMenu);
            menuStrip.Items.Add(windowMenu);
            menuStrip.MdiWindowListItem = windowMenu;
            this.MainMenuStrip = menuStrip;
            this.Controls.Add(menuStrip);
        }

        /// <summary>
        /// Opens a map in a window of its own.
        /// </summary>
        public MapForm OpenMap(string path)
        {
            MapForm mapForm = new MapForm(this, path);
            mapForm.MdiParent = this;
            mapForm.Show();
            return mapForm;
        }

        void openMap_Click(object sender, EventArgs e)
        {
            OpenFileDialog of = new OpenFileDialog();
            of.Filter = "Map files (*.map)|*.map|All files (*.*)|*.*";
            if (of.ShowDialog() == DialogResult.OK)
                OpenMap(of.FileName);
        }

        void settings_Click(object sender, EventArgs e)
        {
            if (new SettingsForm().ShowDialog(this) != DialogResult.OK)
                return;
            // Each map window shows its tag again, with the new meta editor items and shared maps.
            foreach (MapForm mapForm in MdiChildren)
                if (mapForm.map.tags.selectedIndex != -1)
                    mapForm.ShowSelectedTag();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            Globals.Save();
        }
    }
}
