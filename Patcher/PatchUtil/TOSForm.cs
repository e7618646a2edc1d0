/*
 * Shows terms from a rich-text file in a modal dialog and reports whether the user accepted them.
 * Accept becomes enabled only once the VScroll handler measures the text as scrolled to the very
 * bottom. The static m_dlgResult carries the choice out: Accept sets Yes, and a confirmed Decline
 * sets No. Closing while it is still None asks for confirmation first and cancels the close unless
 * the user agrees. ShowTOS returns whatever the field holds once the dialog closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
namespace PatchUtil
{
    public partial class TOSForm : Form
    {
        /// <summary>
        /// Static, so all instances share it and it outlives the form; it starts as
        /// DialogResult.None, which FormClosing treats as no decision yet.
        /// </summary>
        static DialogResult m_dlgResult;
        public TOSForm(string tosLocation)
        {
            InitializeComponent();
            // The file is read as RTF; LoadFile throws if it is not in that format.
            TOSRichTextBox.LoadFile(tosLocation, RichTextBoxStreamType.RichText);
        }

        void TOSRichTextBox_VScroll(object sender, EventArgs e)
        {
            // Get the text start position
            Point nTextStartPos = TOSRichTextBox.GetPositionFromCharIndex(0);

            // Get the text end position. By width subtract 1, so we don't move to next line
            Point nTextEndPos = TOSRichTextBox.GetPositionFromCharIndex(TOSRichTextBox.TextLength - 1);

            // By default we are at top
            int nPos = -nTextStartPos.Y;

            // If end position is still within the window height, we can't move any more
            int nScrollHeight = nTextEndPos.Y - nTextStartPos.Y;
            // Example: first character at Y -300, last at 500, window 440 gives height 800,
            // maximum 360 and position 300, about 83 percent, so Accept stays disabled until the
            // position reaches 360.
            int nWindowHeight = TOSRichTextBox.ClientSize.Height;
            int nMaxScrollPos = nScrollHeight - nWindowHeight;

            // When the whole text fits, the handler returns and leaves Accept in its current
            // state.
            if (nMaxScrollPos <= 0)
                return;

            // Calculate position as percentage
            double dScrollPercentageY = 100d * nPos / nMaxScrollPos;

            // Make sure we are at the valid range
            if (dScrollPercentageY < 0) dScrollPercentageY = 0;
            else if (dScrollPercentageY > 100) dScrollPercentageY = 100;

            if (dScrollPercentageY == 100)
            {
                buttonAccept.Enabled = true;

            }
            else
                buttonAccept.Enabled = false;

        }

        public static DialogResult ShowTOS(string tosLocation)
        {
            TOSForm dlg = new TOSForm(tosLocation);
            dlg.ShowDialog();
            // Returns the static field, not the result of ShowDialog.
            return m_dlgResult;
        }

        private void TOSRichTextBox_LinkClicked(object sender, LinkClickedEventArgs e)
        {
            Process.Start(e.LinkText);
        }

        private void buttonDecline_Click(object sender, EventArgs e)
        {
            DialogResult result = MessageBox.Show("Declining these terms will prevent MechWarrior Online from updating, which will prevent you from being able to play.  Is this what you want?",
                                                  "Warning", MessageBoxButtons.YesNo);
            if (result == System.Windows.Forms.DialogResult.Yes)
            {
                // Recording No before Close lets FormClosing pass without asking again.
                m_dlgResult = DialogResult.No;
                Close();
            }

        }

        private void buttonAccept_Click(object sender, EventArgs e)
        {
            m_dlgResult = DialogResult.Yes;
            Close();
        }

        private void TOSForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Still None means the window is closing without Accept or a confirmed Decline.
            if (m_dlgResult == DialogResult.None)
            {
                DialogResult result = MessageBox.Show("Declining these terms will prevent MechWarrior Online from updating, which will prevent you from being able to play.  Is this what you want?",
                                                  "Warning", MessageBoxButtons.YesNo);
                if (result == System.Windows.Forms.DialogResult.Yes)
                {
                    m_dlgResult = DialogResult.No;
                    return;
                }
                else
                {
                    // Cancelling the close keeps the dialog open so the user can still choose.
                    e.Cancel = true;
                }
            }
        }
    }

}
