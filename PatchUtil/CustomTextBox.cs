namespace PatchUtil
{
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// The suite's own message box: a small modal form with the patcher's title bar. Safe to show
    /// from a worker thread, where ShowDialog runs its own message loop.
    /// </summary>
    public class CustomTextBox : Form
    {
        private const int k_titleBarHeight = 24;
        private Panel m_titleBar = new Panel();
        private Label m_text = new Label();
        private FlowLayoutPanel m_buttons = new FlowLayoutPanel();

        private CustomTextBox(string a_title, string a_text)
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.TopMost = true;
            this.BackColor = Color.FromArgb(41, 47, 52);
            this.ForeColor = Color.Gainsboro;
            this.ClientSize = new Size(420, 190);
            this.Text = a_title;

            m_text.Dock = DockStyle.Fill;
            m_text.Padding = new Padding(12);
            m_text.Text = a_text;

            m_titleBar.Dock = DockStyle.Top;
            m_titleBar.Height = k_titleBarHeight;
            m_titleBar.BackColor = Color.Black;
            m_titleBar.Paint += new PaintEventHandler(titleBar_Paint);

            m_buttons.Dock = DockStyle.Bottom;
            m_buttons.FlowDirection = FlowDirection.RightToLeft;
            m_buttons.Height = 36;

            // The control added last is docked first, so the text fills what the bars leave.
            this.Controls.Add(m_text);
            this.Controls.Add(m_titleBar);
            this.Controls.Add(m_buttons);
        }

        private void addButton(string a_text, DialogResult a_result)
        {
            Button button = new Button();
            button.Text = a_text;
            button.DialogResult = a_result;
            button.AutoSize = true;
            button.BackColor = SystemColors.Control;
            button.ForeColor = SystemColors.ControlText;
            // FlowDirection is right to left, so the first button added stands rightmost; keep
            // the caller's order from left to right instead.
            m_buttons.Controls.Add(button);
            m_buttons.Controls.SetChildIndex(button, 0);
            if (this.AcceptButton == null)
            {
                this.AcceptButton = button;
            }
        }

        private void titleBar_Paint(object sender, PaintEventArgs e)
        {
            Image left = Properties.Resources.PatcherTitleBarLeftCorner;
            Image right = Properties.Resources.PatcherTitleBarRightCorner;
            e.Graphics.DrawImage(left, 0, 0, left.Width, k_titleBarHeight);
            e.Graphics.DrawImage(right, m_titleBar.Width - right.Width, 0, right.Width, k_titleBarHeight);
            Rectangle titleRect = new Rectangle(left.Width + 4, 0, m_titleBar.Width - left.Width - right.Width - 8, k_titleBarHeight);
            TextRenderer.DrawText(e.Graphics, this.Text, this.Font, titleRect, this.ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.Left);
        }

        public static DialogResult ShowBox(string a_text)
        {
            return ShowBox("", a_text, "Ok");
        }

        public static DialogResult ShowBox(string a_title, string a_text, string a_button)
        {
            CustomTextBox box = new CustomTextBox(a_title, a_text);
            box.addButton(a_button, DialogResult.OK);
            return show(box);
        }

        /// <summary>
        /// The first button answers DialogResult.Yes, the second DialogResult.No.
        /// </summary>
        public static DialogResult ShowBox(string a_title, string a_text, string a_yesText, string a_noText)
        {
            CustomTextBox box = new CustomTextBox(a_title, a_text);
            box.addButton(a_yesText, DialogResult.Yes);
            box.addButton(a_noText, DialogResult.No);
            return show(box);
        }

        private static DialogResult show(CustomTextBox a_box)
        {
            using (a_box)
            {
                return a_box.ShowDialog();
            }
        }
    }
}
