using System;
using System.Windows.Forms;

namespace LorraNo.Starter
{
    /// <summary>
    /// Tells the user that the runtime is being installed; InstallWorker hides it when done.
    /// </summary>
    public class InstallWaitDlg : Form
    {
        public InstallWaitDlg()
        {
            Text = Helpers.Brand.getProductName();
            Width = 360;
            Height = 120;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Label label = new Label();
            label.Text = "Installing the Office runtime, please wait...";
            label.Dock = DockStyle.Fill;
            label.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            Controls.Add(label);
        }
    }
}
