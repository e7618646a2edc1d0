namespace PatchUtil
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    public class ProgressBarEx : ProgressBar
    {
        public Font LabelFont_Left;
        public Font LabelFont_Right;
        private Image m_fillImage;
        private Color m_outlineColor;
        private Image m_trackImage;
        public string Text_Left = "";
        public string Text_Right = "";

        public ProgressBarEx()
        {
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
            Rectangle clip = new Rectangle(1, 1, base.Width - 2, base.Height - 2);
            Rectangle rectangle3 = clip;
            clip.Width = (int) (clip.Width * (((double) this.Value) / ((double) base.Maximum)));
            rectangle3.Width -= clip.Width;
            rectangle3.X = clip.Width + 1;
            if ((clip.Width > 0) && (clip.Height > 0))
            {
                int num = (int) Math.Floor((double) (((double) clip.Width) / ((double) this.m_fillImage.Width)));
                int num2 = num * this.m_fillImage.Width;
                int num3 = clip.Width - num2;
                for (int i = 0; i < num; i++)
                {
                    Rectangle rectangle4 = new Rectangle(new Point(clip.X + (i * this.m_fillImage.Width), clip.Y), new Size(this.m_fillImage.Width, clip.Height));
                    e.Graphics.DrawImageUnscaledAndClipped(this.m_fillImage, rectangle4);
                }
                if (num3 > 0)
                {
                    Rectangle rectangle5 = new Rectangle(new Point(clip.X + (num * this.m_fillImage.Width), clip.Y), new Size(num3, clip.Height));
                    e.Graphics.DrawImageUnscaledAndClipped(this.m_fillImage, rectangle5);
                }
            }
            if ((rectangle3.Width > 0) && (rectangle3.Height > 0))
            {
                int num4 = (int) Math.Floor((double) (((double) rectangle3.Width) / ((double) this.m_trackImage.Width)));
                int num5 = num4 * this.m_trackImage.Width;
                int num6 = rectangle3.Width - num5;
                for (int j = num4 - 1; j >= 0; j--)
                {
                    Rectangle rectangle6 = new Rectangle(new Point((rectangle3.X + num6) + (j * this.m_trackImage.Width), rectangle3.Y), new Size(this.m_trackImage.Width, rectangle3.Height));
                    e.Graphics.DrawImageUnscaledAndClipped(this.m_trackImage, rectangle6);
                }
                if (num6 > 0)
                {
                    Rectangle rectangle8 = new Rectangle(new Point(rectangle3.X, rectangle3.Y), new Size(num6, rectangle3.Height));
                    Rectangle srcRect = new Rectangle(new Point(this.m_trackImage.Width - num6, 0), new Size(num6, rectangle3.Height));
                    e.Graphics.DrawImage(this.m_trackImage, rectangle8, srcRect, GraphicsUnit.Pixel);
                }
            }
            if (this.Text_Left != "")
            {
                using (StringFormat format = new StringFormat {
                    Alignment = StringAlignment.Near,
                    LineAlignment = StringAlignment.Center
                })
                {
                    e.Graphics.DrawString(this.Text_Left, this.LabelFont_Left, Brushes.White, new PointF(0f, (float) ((this.Height / 2) + 1)), format);
                }
            }
            if (this.Text_Right != "")
            {
                using (StringFormat format2 = new StringFormat {
                    Alignment = StringAlignment.Far,
                    LineAlignment = StringAlignment.Center
                })
                {
                    e.Graphics.DrawString(this.Text_Right, this.LabelFont_Right, Brushes.White, new PointF((float) base.Width, (float) ((base.Height / 2) + 1)), format2);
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
