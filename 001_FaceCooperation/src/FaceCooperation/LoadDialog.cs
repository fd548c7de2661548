using System.Drawing;
using System.Windows.Forms;

namespace FaceCooperation
{
    /// <summary>
    /// Busy notice, shown modeless and closed by code; one Refresh paints it whole.
    /// </summary>
    public class LoadDialog : Form
    {
        public LoadDialog()
        {
            Text = "FaceCooperation";
            ClientSize = new Size(320, 90);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(new Label
            {
                Text = "処理中です。しばらくお待ちください。",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter
            });
        }
    }
}
