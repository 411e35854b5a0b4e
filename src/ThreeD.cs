using System;
using System.Drawing;
using System.Windows.Forms;

namespace Dark
{
    /// <summary>
    /// The 3D view of a map's model tags: the window the shared Direct3D device draws in. It takes
    /// the device each time it is shown.
    /// </summary>
    public class ThreeD : Form
    {
        public Map map;

        public ThreeD(Map map)
        {
            this.map = map;
            this.Text = "3D View";
            this.ClientSize = new Size(640, 480);
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible && Globals.SetUpDevice(this))
                Globals.DevWindow = this;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The map keeps one view for as long as it is open, so closing it only hides it.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }
    }
}
