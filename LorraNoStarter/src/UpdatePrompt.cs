/*
 * A fixed-size modal-style prompt with Yes and No buttons. Only a Yes click sets the flag, then
 * closes the form. The caller shows the form and reads yesClicked after it closes.
 */
using System;
using System.Windows.Forms;

namespace LorraNo.Starter
{
    /// <summary>
    /// Asks whether to install the new version now.
    /// </summary>
    public class UpdatePrompt : Form
    {
        /// <summary>
        /// The flag stays false when the form closes by No, by Escape or by the title bar's close
        /// box.
        /// </summary>
        private bool yes = false;

        public UpdatePrompt()
        {
            Text = Helpers.Brand.getProductName();
            Width = 360;
            Height = 140;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            Label label = new Label();
            label.Text = "A new version is available. Install it now?";
            label.SetBounds(10, 10, 330, 30);
            Button yesButton = new Button();
            yesButton.Text = "Yes";
            yesButton.SetBounds(170, 60, 75, 25);
            // The flag is set before Close, so it is already true when the caller regains control.
            yesButton.Click += delegate { yes = true; Close(); };
            Button noButton = new Button();
            noButton.Text = "No";
            noButton.SetBounds(255, 60, 75, 25);
            noButton.Click += delegate { Close(); };
            Controls.AddRange(new Control[] { label, yesButton, noButton });
            // Enter presses Yes and Escape presses No.
            AcceptButton = yesButton;
            CancelButton = noButton;
        }

        public bool yesClicked()
        {
            return yes;
        }
    }
}
