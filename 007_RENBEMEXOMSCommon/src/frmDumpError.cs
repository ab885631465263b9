/*
 * Builds a plain error dialog in code: a read-only multiline text box fills the form above two
 * bottom-docked buttons. The buttons' DialogResult values close a modal ShowDialog with OK or
 * Cancel.
 */
using System;
using System.Windows.Forms;

namespace RENBEMEX.OMS.Common
{
    /// <summary>
    /// Shows an error text and asks whether to write a process dump: ShowDialog gives OK for
    /// "Write Dump" and Cancel otherwise.
    /// </summary>
    public class frmDumpError : Form
    {
        private TextBox txtError;
        private Button btnDump;
        private Button btnCancel;

        public frmDumpError()
        {
            txtError = new TextBox();
            txtError.Multiline = true;
            txtError.ReadOnly = true;
            txtError.ScrollBars = ScrollBars.Both;
            txtError.Dock = DockStyle.Fill;

            btnDump = new Button();
            btnDump.Text = "Write Dump";
            btnDump.DialogResult = DialogResult.OK;
            btnDump.Dock = DockStyle.Bottom;

            btnCancel = new Button();
            btnCancel.Text = "Cancel";
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Dock = DockStyle.Bottom;

            Controls.Add(txtError);
            Controls.Add(btnDump);
            Controls.Add(btnCancel);
            // Enter presses Write Dump and Esc presses Cancel, so the keyboard gives the same OK
            // or Cancel results as the buttons.
            AcceptButton = btnDump;
            CancelButton = btnCancel;
            Text = "Error";
            Width = 600;
            Height = 400;
        }

        /// <summary>
        /// Replaces any earlier text in the box.
        /// </summary>
        public void SetErrorstring(string error)
        {
            txtError.Text = error;
        }
    }
}
