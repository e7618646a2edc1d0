/*
 * Shows a scrollable list of news items read from an RSS feed, inside a frame drawn with two
 * colored borders. loadRSS starts a worker thread that downloads and parses the feed at RssURL.
 * Each item element becomes an RSSFeedItem, and addFeedItem, marshalled to the UI thread, stacks
 * it into innerFeedPanel with a LineSeparator between neighbours. The scroll range is set once all
 * items are queued, and scrolling moves innerFeedPanel up inside the clipping outerFeedPanel. The
 * colors, URL, spacing values and initialization flag are static, so every RSSPanel shares them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Xml;
using Patcher.Properties;

namespace Patcher
{
    public class RSSPanel : UserControl
    {
        //---------------------------------------------------------
        //---------------------------------------------------------
        // Private datamembers
        //---------------------------------------------------------
        private const int k_ItemGap = 10;
        private const int k_ScrollPadding = 20;
        private const int k_itemRightPadding = 24;
        private const int k_linePadding = 6;

        /// <summary>
        /// Scaled copies of the constants above, recomputed in ScaleControl from the accumulated
        /// scale factor; being static, the latest scaling applies to every panel.
        /// </summary>
        private static int m_ItemGap = k_ItemGap;
        private static int m_ScrollPadding = k_ScrollPadding;
        private static int m_itemRightPadding = k_itemRightPadding;
        private static int m_linePadding = k_linePadding;
        private static bool m_bInitialized = false;

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// The inner feed panel that holds the rss items
        /// </summary>
        private Panel innerFeedPanel;
        private Panel outerFeedPanel;
        private Label feedHeader;
        private Panel framePanel;
        private CustomVerticalScrollbar feedVScrollBar;
        private LineSeparator headerSeparator;
        private PictureBox pb_headerImage;
        /// <summary>
        /// This panel's items and the separators between them. Nothing in this class clears them.
        /// </summary>
        private List<RSSFeedItem> m_rssItems = new List<RSSFeedItem>();
        /// <summary>
        /// Holds one separator for each item after the first, in the order they were added, so
        /// Resize and ColorLines can reach them.
        /// </summary>
        private List<LineSeparator> m_lineSeparators = new List<LineSeparator>();

        //---------------------------------------------------------
        //---------------------------------------------------------
        // Public properties
        //---------------------------------------------------------
        [DefaultValue(false)]
        [Category("Appearance")]
        [Description("PrimaryColor")]
        [EditorBrowsable(EditorBrowsableState.Always), Browsable(true)]
        public Color PrimaryColor
        {
            get { return m_primaryColor; }
            // Affects only the outer border painted in OnPaint.
            set { m_primaryColor = value; this.Invalidate(); }
        }
        private static Color m_primaryColor;

        [DefaultValue(false)]
        [Category("Appearance")]
        [Description("SecondaryColor")]
        [EditorBrowsable(EditorBrowsableState.Always), Browsable(true)]
        public Color SecondaryColor
        {
            get { return m_secondaryColor; }
            // Recolors the header separator and every item separator at once, then repaints the
            // inner border.
            set { m_secondaryColor = value; ColorLines(); this.Invalidate(); }
        }
        private static Color m_secondaryColor;

        [DefaultValue(false)]
        [Category("Behavior")]
        [Description("RSS URL")]
        [EditorBrowsable(EditorBrowsableState.Always), Browsable(true)]
        public string RssURL { get { return m_rssUrl; } set { m_rssUrl = value; } }
        /// <summary>
        /// Read by the worker thread in loadRSS_Thread, so it must be set before loadRSS is called.
        /// </summary>
        private static string m_rssUrl;

        private Thread m_loadingThread;

        /// <summary>
        /// Product of every factor passed to ScaleControl, starting at 1 x 1.
        /// </summary>
        private SizeF currentScaleFactor = new SizeF(1, 1);

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.framePanel = new System.Windows.Forms.Panel();
            this.feedHeader = new System.Windows.Forms.Label();
            this.pb_headerImage = new System.Windows.Forms.PictureBox();
            this.headerSeparator = new Patcher.LineSeparator();
            this.outerFeedPanel = new System.Windows.Forms.Panel();
            this.feedVScrollBar = new Patcher.CustomVerticalScrollbar();
            this.innerFeedPanel = new System.Windows.Forms.Panel();
            this.framePanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pb_headerImage)).BeginInit();
            this.outerFeedPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // framePanel
            // 
            this.framePanel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.framePanel.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(24)))), ((int)(((byte)(24)))), ((int)(((byte)(24)))));
            this.framePanel.Controls.Add(this.feedHeader);
            this.framePanel.Controls.Add(this.pb_headerImage);
            this.framePanel.Controls.Add(this.headerSeparator);
            this.framePanel.Controls.Add(this.outerFeedPanel);
            this.framePanel.Location = new System.Drawing.Point(6, 6);
            this.framePanel.Name = "framePanel";
            this.framePanel.Size = new System.Drawing.Size(335, 345);
            this.framePanel.TabIndex = 3;
            // 
            // feedHeader
            // 
            this.feedHeader.AutoSize = true;
            this.feedHeader.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.feedHeader.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(35)))), ((int)(((byte)(150)))), ((int)(((byte)(241)))));
            this.feedHeader.Location = new System.Drawing.Point(17, 5);
            this.feedHeader.Margin = new System.Windows.Forms.Padding(3, 0, 0, 0);
            this.feedHeader.Name = "feedHeader";
            this.feedHeader.Size = new System.Drawing.Size(161, 25);
            this.feedHeader.TabIndex = 2;
            this.feedHeader.Text = "LATEST NEWS";
            this.feedHeader.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // pb_headerImage
            // 
            this.pb_headerImage.BackgroundImage = global::Patcher.Properties.Resources.RSSHeaderFullBar;
            this.pb_headerImage.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.pb_headerImage.Location = new System.Drawing.Point(7, 6);
            this.pb_headerImage.Name = "pb_headerImage";
            this.pb_headerImage.Size = new System.Drawing.Size(322, 23);
            this.pb_headerImage.TabIndex = 3;
            this.pb_headerImage.TabStop = false;
            // 
            // headerSeparator
            // 
            this.headerSeparator.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.headerSeparator.LineColor = System.Drawing.Color.FromArgb(((int)(((byte)(35)))), ((int)(((byte)(150)))), ((int)(((byte)(241)))));
            this.headerSeparator.Location = new System.Drawing.Point(7, 34);
            this.headerSeparator.Name = "headerSeparator";
            this.headerSeparator.Size = new System.Drawing.Size(323, 2);
            this.headerSeparator.TabIndex = 0;
            // 
            // outerFeedPanel
            // 
            this.outerFeedPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.outerFeedPanel.BackColor = System.Drawing.Color.Transparent;
            this.outerFeedPanel.Controls.Add(this.feedVScrollBar);
            this.outerFeedPanel.Controls.Add(this.innerFeedPanel);
            this.outerFeedPanel.Location = new System.Drawing.Point(0, 43);
            this.outerFeedPanel.Name = "outerFeedPanel";
            this.outerFeedPanel.Size = new System.Drawing.Size(335, 297);
            this.outerFeedPanel.TabIndex = 1;
            // 
            // feedVScrollBar
            // 
            this.feedVScrollBar.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.feedVScrollBar.LargeStep = 65;
            this.feedVScrollBar.Location = new System.Drawing.Point(319, 0);
            this.feedVScrollBar.Maximum = 1;
            this.feedVScrollBar.Minimum = 0;
            this.feedVScrollBar.Name = "feedVScrollBar";
            this.feedVScrollBar.OutlineColor = System.Drawing.Color.FromArgb(((int)(((byte)(23)))), ((int)(((byte)(88)))), ((int)(((byte)(142)))));
            this.feedVScrollBar.Size = new System.Drawing.Size(11, 297);
            this.feedVScrollBar.SmallStep = 10;
            this.feedVScrollBar.TabIndex = 1;
            this.feedVScrollBar.ThumbColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.feedVScrollBar.Value = 0;
            // 
            // innerFeedPanel
            // 
            this.innerFeedPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.innerFeedPanel.AutoSize = true;
            this.innerFeedPanel.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(24)))), ((int)(((byte)(24)))), ((int)(((byte)(24)))));
            this.innerFeedPanel.Location = new System.Drawing.Point(3, 5);
            this.innerFeedPanel.Name = "innerFeedPanel";
            this.innerFeedPanel.Size = new System.Drawing.Size(305, 289);
            this.innerFeedPanel.TabIndex = 0;
            // 
            // RSSPanel
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.Controls.Add(this.framePanel);
            this.DoubleBuffered = true;
            this.Name = "RSSPanel";
            this.Size = new System.Drawing.Size(346, 356);
            this.Resize += new System.EventHandler(this.RSSPanel_Resize);
            this.framePanel.ResumeLayout(false);
            this.framePanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pb_headerImage)).EndInit();
            this.outerFeedPanel.ResumeLayout(false);
            this.outerFeedPanel.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion


        protected override void ScaleControl(SizeF factor, BoundsSpecified specified)
        {
            base.ScaleControl(factor, specified);
            // Factors accumulate: scaling by 1.25 and then by 1.2 gives 1.5 on both axes, so
            // m_ItemGap becomes round(10 x 1.5) = 15 and m_ScrollPadding becomes round(20 x 1.5) =
            // 30.
            currentScaleFactor = new SizeF(currentScaleFactor.Width * factor.Width, currentScaleFactor.Height * factor.Height);

            m_ItemGap = (int)Math.Round(k_ItemGap * currentScaleFactor.Height);
            m_ScrollPadding = (int)Math.Round(k_ScrollPadding * currentScaleFactor.Width);
            m_itemRightPadding = (int)Math.Round(k_itemRightPadding * currentScaleFactor.Width);
            m_linePadding = (int)Math.Round(k_linePadding * currentScaleFactor.Height);

            // This flag is set at the end of the constructor. Scaling that happens during
            // construction only updates the sizes; later it also sets the scroll range again.
            // framePanel is scaled by the framework with the other child controls.
            if (m_bInitialized)
            {
                adjustScaling();
            }
        }

        /// <summary>
        /// Recomputes the scroll range so that it uses the newly scaled m_ScrollPadding.
        /// </summary>
        private void adjustScaling()
        {
            adjustVScrollBar();
        }

        public RSSPanel()
        {
            InitializeComponent();

            this.SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.OptimizedDoubleBuffer, true);

            this.MouseWheel += RSSPanel_MouseWheel;
            
            feedVScrollBar.ValueChanged += (object sender, EventArgs e) =>
                {
                    // The scrollbar value becomes a negative offset for the inner panel, and
                    // outerFeedPanel clips what falls outside it; a value of 70 puts the inner
                    // panel's top at -70.
                    this.innerFeedPanel.Top = -(this.feedVScrollBar.Value);
                };
            m_bInitialized = true;
        }

        private void RSSPanel_MouseWheel(object sender, MouseEventArgs e)
        {
            // Ignores wheel events whose position lies outside this control's client area.
            if (!this.ClientRectangle.Contains(e.Location))
            {
                return;
            }
            else
            {
                // With a wheel notch of 120 and 3 scroll lines, 120 x 3 / 60 = 6 pixels; wheeling
                // up gives a positive delta and lowers the value, which scrolls toward the top.
                int lineDelta = (e.Delta * SystemInformation.MouseWheelScrollLines / 60);
                feedVScrollBar.Value -= lineDelta;
            }
        }


        public void ColorLines()
        {
            headerSeparator.LineColor = m_secondaryColor;

            if (m_lineSeparators.Count > 0)
            {
                foreach (LineSeparator line in m_lineSeparators)
                {
                    line.LineColor = m_secondaryColor;
                }
            }
        }

        public void loadRSS()
        {
            // The feed is downloaded and parsed off the UI thread, and every UI change goes
            // through addFeedItem and adjustVScrollBar, which marshal back with BeginInvoke.
            m_loadingThread = new Thread(loadRSS_Thread);
            m_loadingThread.Name = "RSS Loading Thread";
            m_loadingThread.Start();
        }

        public void loadRSS_Thread(object state=null)
        {
            XmlNode rss = null;
            XmlNode channel = null;

            try
            { 
 
                // load stuff here
                XmlDocument xml = new XmlDocument();
                using (XmlTextReader reader = new XmlTextReader(m_rssUrl))
                {
                    // With both resolvers null, external resources referenced by the document are
                    // not fetched.
                    reader.XmlResolver = null;
                    xml.XmlResolver = null;
                    xml.Load(reader);
                }
                // Only the first top-level element named rss and its first channel child are used;
                // if either is missing, the method returns with no items and no message.
                for (int i = 0; i < xml.ChildNodes.Count; i++)
                {
                    if (xml.ChildNodes[i].Name == "rss")
                    {
                        rss = xml.ChildNodes[i];
                        break;
                    }
                }
                if (rss == null)
                {
                    return;
                }
                for (int i = 0; i < rss.ChildNodes.Count; i++)
                {
                    if (rss.ChildNodes[i].Name == "channel")
                    {
                        channel = rss.ChildNodes[i];
                        break;
                    }
                }
                if (channel == null)
                {
                    return;
                }
                
                for (int i = 0; i < channel.ChildNodes.Count; i++)
                {
                    if (channel.ChildNodes[i].Name == "item")
                    {
                        XmlNode item = channel.ChildNodes[i];
                        RSSFeedItem feedItem = new RSSFeedItem();

                        // Every item needs title, link, pubDate and description children; a
                        // missing one throws a NullReferenceException, which the catch below
                        // reports, and items added before it stay in the panel.
                        feedItem.Headline = item["title"].InnerText;
                        feedItem.URL = item["link"].InnerText;
                        feedItem.Date = item["pubDate"].InnerText;
                        string desc = item["description"].InnerText;
                        // InnerText has already decoded XML entities, so this only turns literal
                        // "&nbsp;" text left in the description into spaces.
                        desc = desc.Replace("&nbsp;", " ");
                        feedItem.Description = desc;
                        addFeedItem(feedItem);

                    }
                
                }
            
                // Posted after all of this thread's addFeedItem calls, so on the UI thread it runs
                // once those items are in innerFeedPanel and that auto-sizing panel has grown to
                // fit them.
                adjustVScrollBar();
            }
            catch (Exception e)
            {
                // Any download, parse or item error ends loading here and shows the exception
                // message.
                System.Windows.Forms.MessageBox.Show("Error loading RSS feed!\r\n\r\n" + e.Message, "RSS Error");
            }
        }

        // It's necessary to create this delegate method to add an item to the RSS panel as we may need to use an invoker beforehand
        private void addFeedItem(RSSFeedItem newItem)
        {
            // If the component is different from the parent, we can't directly add the newly created text to it.
            // We need to use the invoke method of either this control or our parent:
            if (this.InvokeRequired)
            {
                // BeginInvoke queues the call and returns at once, so the worker keeps parsing
                // while the items are added on the UI thread in the order they were posted.
                this.BeginInvoke((MethodInvoker)delegate()
                {
                    addFeedItem(newItem);
                });
                return;
            }

            innerFeedPanel.Controls.Add(newItem);

            // Positions assume every item is as tall as this one: item n goes at y = (Height +
            // m_ItemGap) x n.
            int heightWithGap = (newItem.Height + m_ItemGap);
            // For a 346-pixel-wide panel with unscaled padding, this gives 346 - 24 - 12 = 310.
            newItem.Width = this.Width - m_itemRightPadding - (m_linePadding * 2);

            // The first item gets no separator; each later item gets one in the gap above it.
            if (m_rssItems.Count > 0)
            {
                LineSeparator midLine = new LineSeparator(this.Width - m_itemRightPadding - (m_linePadding * 2), Color.FromArgb(35, 150, 241));
                // With 60-pixel items and a gap of 10, the second item starts at 70, and its
                // separator sits at 70 - 6 = 64, between the first item's bottom at 60 and the
                // second item's top.
                midLine.Location = new Point(m_linePadding, (heightWithGap * m_rssItems.Count) - k_linePadding);
                midLine.LineColor = m_secondaryColor;
                midLine.BringToFront();
                innerFeedPanel.Controls.Add(midLine);
                m_lineSeparators.Add(midLine);
            }
            
            newItem.Location = new Point(5, heightWithGap * m_rssItems.Count);

            // Added last so that m_rssItems.Count above still equals this item's index.
            m_rssItems.Add(newItem);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            // The outer border, in PrimaryColor, lies one pixel inside the control's edge; the
            // inner one, in SecondaryColor, lies five pixels inside.
            Rectangle outerRect = new Rectangle(1, 1, this.Width - 2, this.Height - 2);
            using (Pen outerPen = new Pen(m_primaryColor, 1))
            {
                e.Graphics.DrawRectangle(outerPen, outerRect);
            }

            int inValue = 5;
            Rectangle innerRect = new Rectangle(inValue, inValue, this.Width - (inValue*2), this.Height - (inValue*2));

            using (Pen innerPen = new Pen(m_secondaryColor, 1))
            {
                e.Graphics.DrawRectangle(innerPen, innerRect);
            }
        }

        private void RSSPanel_Resize(object sender, EventArgs e)
        {
            adjustVScrollBar();

            // Widths use the same formula as addFeedItem so resized items and separators stay
            // aligned.
            foreach (RSSFeedItem item in m_rssItems)
            {
                item.Width = this.Width - m_itemRightPadding - (m_linePadding * 2);
            }

            foreach (LineSeparator line in m_lineSeparators)
            {
                line.Width = this.Width - m_itemRightPadding - (m_linePadding * 2);
            }

            // headerSeparator is anchored left and right, so its width already follows the frame,
            // and the header image is matched to it.
            pb_headerImage.Width = headerSeparator.Width;
        }

        private void adjustVScrollBar()
        {
            // Marshal the call to the UI thread when needed
            if (this.InvokeRequired)
            {
                this.BeginInvoke((MethodInvoker)delegate()
                {
                    adjustVScrollBar();
                });
                return;
            }

            // For example, content 700 pixels tall in a 297-pixel outer panel with padding 20
            // gives a maximum of 700 - 297 + 20 = 423; content that fits gives 0.
            int innerFeedHeight = innerFeedPanel.Height;
            int outerFeedHeight = outerFeedPanel.Height;
            if (innerFeedHeight > outerFeedHeight)
            {
                feedVScrollBar.Maximum = innerFeedHeight - outerFeedHeight + m_ScrollPadding;
            }
            else 
            {
                feedVScrollBar.Maximum = 0;
            }
            feedVScrollBar.Minimum = 0;
            // Repaints the scrollbar so the new range shows at once.
            feedVScrollBar.Refresh();
        }
    }
}
