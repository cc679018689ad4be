/*
 * Builds a borderless splash window, centred on screen and kept out of the taskbar, that holds one
 * label with the product title.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TCP_Server
{
    /// <summary>
    /// Shown by frmMain while it loads and closed in frmMain_Load.
    /// </summary>
    public class frmSplash : Form
    {
        private Label lblTitle;

        public frmSplash()
        {
            lblTitle = new Label();
            // Docking the label to fill the form lets MiddleCenter centre the title over the whole
            // 360 by 120 area.
            lblTitle.Dock = DockStyle.Fill;
            lblTitle.Font = new Font(FontFamily.GenericSansSerif, 16F, FontStyle.Bold);
            lblTitle.Text = "EPOS-WISE Server";
            lblTitle.TextAlign = ContentAlignment.MiddleCenter;

            ClientSize = new Size(360, 120);
            Controls.Add(lblTitle);
            FormBorderStyle = FormBorderStyle.None;
            Name = "frmSplash";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "EPOS-WISE Server";
        }
    }
}
