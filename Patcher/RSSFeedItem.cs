/*
 * Shows one feed entry as a clickable panel with three stacked labels for headline, description
 * and date. The constructor runs InitializeComponents, which sizes the panel, styles each label
 * and gives the panel and all three labels the same click and hover handlers, so the whole item
 * reacts alike. The text properties read and write the labels directly, while URL lives in a
 * field. That field is used only by the click handler. Resizing the panel stretches the labels to
 * its new width.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;

namespace Patcher
{
    public class RSSFeedItem : Panel
    {

        /// <summary>
        /// Meant to run once from the constructor, because a second call would subscribe every
        /// handler again and a click would open the link twice.
        /// </summary>
        public void InitializeComponents()
        {
            // Initialize
            this.Size = new Size(k_defaultItemWidth, k_defaultItemHeight);
            // The labels cover most of the panel and take their own mouse events, so each label
            // below is given these same handlers too.
            this.Click += new EventHandler(feedItem_Click);
            this.Cursor = Cursors.Hand;
            this.SizeChanged += new EventHandler(RSSFeedItem_SizeChanged);
            this.MouseEnter += new EventHandler(RSSFeedItem_MouseEnter);
            this.MouseLeave += new EventHandler(RSSFeedItem_MouseLeave);

            // Headline
            m_headline.Location = new Point(0, 1);
            m_headline.ForeColor = Color.Gainsboro;
            m_headline.BackColor = Color.Transparent;
            m_headline.Width = k_defaultItemWidth;
            m_headline.Click += new EventHandler(feedItem_Click);
            m_headline.MouseLeave += new EventHandler(RSSFeedItem_MouseLeave);
            m_headline.MouseEnter += new EventHandler(RSSFeedItem_MouseEnter);
            // Keeps the default family and size and changes only the style.
            m_headline.Font = new Font(m_headline.Font.FontFamily, m_headline.Font.Size, FontStyle.Bold);
            this.Controls.Add(m_headline);
            m_headline.BringToFront();

            // Description
            m_description.Location = new Point(0, 18);
            m_description.ForeColor = Color.LightGoldenrodYellow;
            m_description.BackColor = Color.Transparent;
            m_description.Width = k_defaultItemWidth;
            // Long descriptions are cut off with an ellipsis rather than spilling past their row.
            m_description.AutoEllipsis = true;
            m_description.Click += new EventHandler(feedItem_Click);
            m_description.MouseLeave += new EventHandler(RSSFeedItem_MouseLeave);
            m_description.MouseEnter += new EventHandler(RSSFeedItem_MouseEnter);
            this.Controls.Add(m_description);
            m_description.BringToFront();

            // Date
            m_date.Location = new Point(0, 35);
            m_date.ForeColor = Color.Gray;
            m_date.BackColor = Color.Transparent;
            m_date.Width = k_defaultItemWidth;
            m_date.TextAlign = ContentAlignment.MiddleRight;
            m_date.Click += new EventHandler(feedItem_Click);
            m_date.MouseLeave += new EventHandler(RSSFeedItem_MouseLeave);
            m_date.MouseEnter += new EventHandler(RSSFeedItem_MouseEnter);
            m_date.Font = new Font(m_date.Font.FontFamily, m_date.Font.Size, FontStyle.Italic);
            this.Controls.Add(m_date);
            m_date.BringToFront();
        }

        private void RSSFeedItem_MouseEnter(object sender, EventArgs e)
        {
            this.Focus();
            // Moving from the panel onto a label fires the panel's MouseLeave and then the label's
            // MouseEnter, so the highlight is restored at once.
            this.BackColor = Color.FromArgb(64, 64, 64);
        }

        private void RSSFeedItem_MouseLeave(object sender, EventArgs e)
        {
            this.BackColor = Color.Transparent;
        }

        private void RSSFeedItem_SizeChanged(object sender, EventArgs e)
        {
            m_headline.Width = this.Width;
            // For a 300-pixel item the date label gets 298, keeping its right-aligned text off the
            // edge.
            m_date.Width = this.Width - 2;
            m_description.Width = this.Width;
        }

        #region members
        Label m_headline = new Label();
        Label m_description = new Label();
        Label m_date = new Label();
        /// <summary>
        /// Stays empty until URL is set.
        /// </summary>
        string m_URL = "";

        private const int k_defaultItemHeight = 55;
        private const int k_defaultItemWidth = 300;
        #endregion

        #region accessors
        public string Headline
        {
            get { return m_headline.Text; }
            set { m_headline.Text = value; }
        }

        public string Date
        {
            get { return m_date.Text; }
            set { m_date.Text = value; }
        }

        public string Description
        {
            get { return m_description.Text; }
            set { m_description.Text = value; }
        }

        public string URL
        {
            get { return m_URL; }
            set { m_URL = value; }
        }
        #endregion

        public RSSFeedItem()
        {
            InitializeComponents();
        }

        private void feedItem_Click(object sender, EventArgs e)
        {
            Uri link;
            // Only absolute http or https links are opened, and anything else is silently ignored.
            if (!Uri.TryCreate(m_URL, UriKind.Absolute, out link) ||
                (link.Scheme != Uri.UriSchemeHttp && link.Scheme != Uri.UriSchemeHttps))
                return;
            // Passing the address to Process.Start hands it to the shell, which opens it in the
            // default browser.
            Process.Start(link.AbsoluteUri);
        }
    }
}
