/*
 * Progress bar that paints itself. It draws a 2-pixel outline, tiles the done part with FillImage
 * from the left, and tiles the remaining track with TrackImage anchored to the right edge, adding
 * optional white labels at both ends. The split between the two parts comes from Value over
 * Maximum. OnPaint reads each image's width whenever its part is non-empty, so both images need to
 * be assigned before the bar paints with that part showing.
 */
namespace PatchUtil
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    public class ProgressBarEx : ProgressBar
    {
        /// <summary>
        /// Fonts and label texts are plain public fields, so changing them does not repaint the bar
        /// by itself.
        /// </summary>
        public Font LabelFont_Left;
        public Font LabelFont_Right;
        private Image m_fillImage;
        private Color m_outlineColor;
        private Image m_trackImage;
        /// <summary>
        /// An empty string suppresses that label.
        /// </summary>
        public string Text_Left = "";
        public string Text_Right = "";

        public ProgressBarEx()
        {
            // UserPaint hands all drawing to OnPaint instead of the system style, and
            // OptimizedDoubleBuffer draws off-screen first to avoid flicker.
            base.SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
            this.LabelFont_Left = new Font("Arial", 8.25f, FontStyle.Bold);
            this.LabelFont_Right = new Font("Arial", 8.25f, FontStyle.Bold);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Rectangle rect = new Rectangle(0, 0, base.Width, base.Height);
            using (Pen outlinePen = new Pen(this.m_outlineColor, 2f))
            {
                e.Graphics.DrawRectangle(outlinePen, rect);
            }
            Rectangle fillRect = new Rectangle(1, 1, base.Width - 2, base.Height - 2);
            Rectangle trackRect = fillRect;
            // The fill width is the inner width scaled by Value / Maximum in double, then
            // truncated, e.g. inner width 200, Value 50 and Maximum 100 give 100 pixels; the track
            // takes the other 100 starting at X 101.
            fillRect.Width = (int) (fillRect.Width * ((double) this.Value / base.Maximum));
            trackRect.Width -= fillRect.Width;
            trackRect.X = fillRect.Width + 1;
            if ((fillRect.Width > 0) && (fillRect.Height > 0))
            {
                // Whole tiles go from the left, then one clipped tile: with a 30-pixel image and
                // 100 pixels of fill, 3 tiles cover 90 and the last 10 pixels show the image's
                // left part.
                int fillTiles = (int) Math.Floor((double) fillRect.Width / this.m_fillImage.Width);
                int fillTilesWidth = fillTiles * this.m_fillImage.Width;
                int fillRest = fillRect.Width - fillTilesWidth;
                for (int i = 0; i < fillTiles; i++)
                {
                    Rectangle tileRect = new Rectangle(new Point(fillRect.X + (i * this.m_fillImage.Width), fillRect.Y), new Size(this.m_fillImage.Width, fillRect.Height));
                    e.Graphics.DrawImageUnscaledAndClipped(this.m_fillImage, tileRect);
                }
                if (fillRest > 0)
                {
                    Rectangle restRect = new Rectangle(new Point(fillRect.X + (fillTiles * this.m_fillImage.Width), fillRect.Y), new Size(fillRest, fillRect.Height));
                    e.Graphics.DrawImageUnscaledAndClipped(this.m_fillImage, restRect);
                }
            }
            if ((trackRect.Width > 0) && (trackRect.Height > 0))
            {
                // The track is tiled from its right end so the pattern lines up with the bar's
                // right edge. With a 30-pixel image and 100 pixels of track at X 101, tiles start
                // at 111, 141 and 171. The 10-pixel gap at 101 is filled from the image's
                // rightmost 10 columns.
                int trackTiles = (int) Math.Floor((double) trackRect.Width / this.m_trackImage.Width);
                int trackTilesWidth = trackTiles * this.m_trackImage.Width;
                int trackRest = trackRect.Width - trackTilesWidth;
                for (int j = trackTiles - 1; j >= 0; j--)
                {
                    Rectangle tileRect = new Rectangle(new Point((trackRect.X + trackRest) + (j * this.m_trackImage.Width), trackRect.Y), new Size(this.m_trackImage.Width, trackRect.Height));
                    e.Graphics.DrawImageUnscaledAndClipped(this.m_trackImage, tileRect);
                }
                if (trackRest > 0)
                {
                    Rectangle restRect = new Rectangle(new Point(trackRect.X, trackRect.Y), new Size(trackRest, trackRect.Height));
                    Rectangle srcRect = new Rectangle(new Point(this.m_trackImage.Width - trackRest, 0), new Size(trackRest, trackRect.Height));
                    e.Graphics.DrawImage(this.m_trackImage, restRect, srcRect, GraphicsUnit.Pixel);
                }
            }
            if (this.Text_Left != "")
            {
                using (StringFormat format = new StringFormat {
                    Alignment = StringAlignment.Near,
                    LineAlignment = StringAlignment.Center
                })
                {
                    // The left label starts at the bar's left edge, centred vertically on Height /
                    // 2 + 1 using integer division.
                    e.Graphics.DrawString(this.Text_Left, this.LabelFont_Left, Brushes.White, new PointF(0f, (this.Height / 2) + 1), format);
                }
            }
            if (this.Text_Right != "")
            {
                using (StringFormat format = new StringFormat {
                    Alignment = StringAlignment.Far,
                    LineAlignment = StringAlignment.Center
                })
                {
                    // Far alignment from a point at the full width makes the right label end at
                    // the bar's right edge.
                    e.Graphics.DrawString(this.Text_Right, this.LabelFont_Right, Brushes.White, new PointF(base.Width, (base.Height / 2) + 1), format);
                }
            }
        }

        [EditorBrowsable(EditorBrowsableState.Always), Browsable(true), Category("Appearance"), DefaultValue(false), Description("FillImage")]
        public Image FillImage
        {
            get
            {
                return this.m_fillImage;
            }
            // Unlike OutlineColor, setting an image here or in TrackImage does not invalidate the
            // control; the new image shows at the next repaint.
            set
            {
                this.m_fillImage = value;
            }
        }

        [Browsable(true), DefaultValue(false), Category("Appearance"), EditorBrowsable(EditorBrowsableState.Always), Description("OutlineColor")]
        public Color OutlineColor
        {
            get
            {
                return this.m_outlineColor;
            }
            set
            {
                this.m_outlineColor = value;
                // Invalidate makes the new outline colour appear straight away.
                base.Invalidate();
            }
        }

        [Browsable(true), DefaultValue(false), Description("TrackImage"), Category("Appearance"), EditorBrowsable(EditorBrowsableState.Always)]
        public Image TrackImage
        {
            get
            {
                return this.m_trackImage;
            }
            set
            {
                this.m_trackImage = value;
            }
        }
    }
}
