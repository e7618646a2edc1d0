/*
 * Shows a cross-fade or wipe from Image1 to Image2 inside a panel. startBlend resets the progress
 * value mBlend to 0 and starts a timer. On every tick, blendTick adds 0.02, caps the value at 1
 * and requests a repaint. OnPaint reads mBlend and the chosen TransitionStyle to compose the two
 * images for the current frame. It then lets the base panel paint and draws the border over
 * everything. A full transition takes about 50 ticks, so roughly 2.5 seconds at the default 50 ms
 * interval.
 */
using System.Drawing;
using System.Windows.Forms;
using System;
using System.ComponentModel;
using System.Timers;

namespace PatchUtil
{
    public class BlendPanel : Panel
    {
        /// <summary>
        /// Image1 is the picture the transition starts from and Image2 the one it ends on; OnPaint
        /// only composes them when both are non-null, otherwise it fills the panel with BackColor.
        /// </summary>
        private System.Drawing.Image mImg1;
        private System.Drawing.Image mImg2;
        /// <summary>
        /// Transition progress, kept between 0 and 1. It starts at 1, so before any startBlend call
        /// a panel with both images set simply shows Image2.
        /// </summary>
        private float mBlend = 1.0f;
        /// <summary>
        /// Milliseconds between blend ticks; with 0.02 per tick, the default 50 ms gives about 2.5
        /// seconds per transition.
        /// </summary>
        private int mBlendInterval = 50;
        /// <summary>
        /// Created by the first startBlend call and reused by later ones; Dispose releases it.
        /// </summary>
        private System.Timers.Timer mBlendTimer;
        private TransitionStyle m_transitionStyle;

        /// <summary>
        /// OnPaint reads this on every repaint, so changing it during a transition switches the
        /// effect from the next frame on. The setter does not request a repaint itself.
        /// </summary>
        [
        Category("Behavior"),
        Browsable(true),
        EditorBrowsable(EditorBrowsableState.Always),
        DefaultValue(false),
        Description("Image1"),
        ]
        public TransitionStyle TransitionStyle
        {
            get { return m_transitionStyle; }
            set { m_transitionStyle = value; }
        }

        [
        Category("Appearance"),
        Browsable(true),
        EditorBrowsable(EditorBrowsableState.Always),
        DefaultValue(false),
        Description("Image1"),
        ]
        public System.Drawing.Image Image1
        {
            get { return mImg1; }
            // Invalidate makes the new image appear at once, even when no transition is running.
            set { mImg1 = value; Invalidate(); }
        }

        [
        Category("Appearance"),
        Browsable(true),
        EditorBrowsable(EditorBrowsableState.Always),
        DefaultValue(false),
        Description("Image2"),
        ]
        public System.Drawing.Image Image2
        {
            get { return mImg2; }
            set { mImg2 = value; Invalidate(); }
        }

        [
        Category("Appearance"),
        Browsable(true),
        EditorBrowsable(EditorBrowsableState.Always),
        DefaultValue(false),
        Description("BorderColor"),
        ]
        public Color BorderColor
        {
            get { return mBorderColor; }
            set { mBorderColor = value; Invalidate(); }
        }

        [
        Category("Appearance"),
        Browsable(true),
        EditorBrowsable(EditorBrowsableState.Always),
        DefaultValue(false),
        Description("BorderWidth"),
        ]
        public int BorderWidth
        {
            get { return mBorderWidth; }
            // Unlike the colour setter, this one does not invalidate, so a new width shows on the
            // next repaint.
            set { mBorderWidth = value; }
        }

        [
        Category("Behavior"),
        Browsable(true),
        EditorBrowsable(EditorBrowsableState.Always),
        DefaultValue(false),
        Description("BlendInterval"),
        ]
        public int BlendInterval
        {
            get { return mBlendInterval; }
            set
            {
                // The value is also pushed to a running timer, so the speed can change during a
                // transition. Before the first startBlend it is only stored, and it is used when
                // the timer is created.
                mBlendInterval = value;
                if (mBlendTimer != null)
                {
                    mBlendTimer.Interval = value;
                }
            }
        }

        private Color mBorderColor = Color.Black;
        private int mBorderWidth = 2;

        public BlendPanel()
        {
            // Double buffering plus painting everything in WM_PAINT lets the timer's frequent
            // Invalidate calls redraw the images without visible flicker.
            SetStyle(ControlStyles.UserPaint |
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer, true);
        }

        /// <summary>
        /// Calling this again during a transition stops the timer and restarts from mBlend = 0, so
        /// the panel jumps back to showing Image1.
        /// </summary>
        public void startBlend()
        {
            if (mBlendTimer == null)
            {
                mBlendTimer = new System.Timers.Timer();
                mBlendTimer.Elapsed += new ElapsedEventHandler(blendTick);
                mBlendTimer.Interval = mBlendInterval;
                mBlendTimer.Enabled = true;
            }
            else
            {
                mBlendTimer.Stop();
            }
            // Resetting to 0 after stopping means the next paint shows Image1 alone and each tick
            // moves toward Image2.
            mBlend = 0;
            mBlendTimer.Start();
        }

        /// <summary>
        /// Raised by System.Timers.Timer on each interval. The check comes before the increment, so
        /// the tick after mBlend reaches 1 stops the timer and repaints one final time.
        /// </summary>
        private void blendTick(object sender, EventArgs e)
        {
            if (mBlend >= 1.0f)
            {
                mBlendTimer.Stop();
            }

            mBlend += 0.02f;
            // The cap keeps mBlend at exactly 1.0f, which OnPaint's equality test needs to select
            // the finished-state branch; without it, accumulated 0.02 steps could overshoot to a
            // value such as 1.0000001.
            if (mBlend > 1.0f)
            {
                mBlend = 1.0f;
            }

            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Without both images there is nothing to compose, so the whole panel is cleared to
            // the background colour.
            if (mImg1 == null || mImg2 == null)
            {
                using (SolidBrush backBrush = new SolidBrush(BackColor))
                {
                    e.Graphics.FillRectangle(backBrush, new Rectangle(0, 0, Width, Height));
                }
            }
            else if (mBlend == 1.0f)
            {
                // The transition is complete (blendTick caps mBlend at exactly 1.0f), so Image2 is
                // stretched over the full panel.
                Rectangle destRect = new Rectangle(0, 0, Width, Height);
                if (mImg2 != null)
                {
                    e.Graphics.DrawImage(mImg2, destRect, 0, 0, mImg2.Width, mImg2.Height, GraphicsUnit.Pixel);
                }
                else 
                {
                    e.Graphics.DrawImage(mImg1, destRect, 0, 0, mImg1.Width, mImg1.Height, GraphicsUnit.Pixel);
                }
            }
            else
            {
                //Let's compose the two images appropriately
                switch (m_transitionStyle)
                {
                    // Fade draws Image2 with opacity mBlend and then Image1 over it with opacity 1
                    // − mBlend. For example, at mBlend 0.25 Image2 is drawn at 25% and Image1 at
                    // 75% on top.
                    case TransitionStyle.Fade:
                        {
                            Rectangle destRect = new Rectangle(0, 0, Width, Height);
                            System.Drawing.Imaging.ColorMatrix clrMatrix = new System.Drawing.Imaging.ColorMatrix();
                            // Matrix33 scales the alpha channel, so it sets the opacity applied to
                            // the image drawn next.
                            clrMatrix.Matrix33 = mBlend;

                            using (System.Drawing.Imaging.ImageAttributes imgAttributes = new System.Drawing.Imaging.ImageAttributes())
                            {
                                imgAttributes.SetColorMatrix(clrMatrix);
                                e.Graphics.DrawImage(mImg2, destRect, 0, 0, mImg2.Width, mImg2.Height, GraphicsUnit.Pixel, imgAttributes);

                                // The same ImageAttributes object is reused with the complementary
                                // alpha, so the two draws share one object.
                                clrMatrix.Matrix33 = 1f - mBlend;
                                imgAttributes.SetColorMatrix(clrMatrix);
                                e.Graphics.DrawImage(mImg1, destRect, 0, 0, mImg1.Width, mImg1.Height, GraphicsUnit.Pixel, imgAttributes);
                            }
                            break;
                        }
                    // Slide moves a vertical seam from left to right. Left of the seam is the
                    // matching left part of Image2; right of it is the rest of Image1. For
                    // example, with a 400 px panel at mBlend 0.25, the left 100 px show Image2's
                    // left quarter and the right 300 px show Image1 from a quarter of its width
                    // onward.
                    case TransitionStyle.Slide:
                        {
                            float newWidth1 = Width * mBlend;
                            RectangleF destRect1 = new RectangleF(0, 0, newWidth1, Height);
                            RectangleF destRect2 = new RectangleF(newWidth1, 0, Width - newWidth1, Height);
                            // Crop rectangles are in each image's own pixels, so one fraction of
                            // mBlend maps images of any size onto the panel-space split.
                            float cropSize1 = mImg1.Width * mBlend;
                            RectangleF cropRect1 = new RectangleF(0, 0, mImg2.Width * mBlend, mImg2.Height);
                            RectangleF cropRect2 = new RectangleF(cropSize1, 0, mImg1.Width - cropSize1, mImg1.Height);
                            e.Graphics.DrawImage(mImg2, destRect1, cropRect1, GraphicsUnit.Pixel);
                            e.Graphics.DrawImage(mImg1, destRect2, cropRect2, GraphicsUnit.Pixel);
                            break;
                        }
                    // Identical split to Slide, followed by a dark gradient band on each side of
                    // the seam.
                    case TransitionStyle.FadingSlide:
                        {
                            float newWidth1 = Width * mBlend;
                            RectangleF destRect1 = new RectangleF(0, 0, newWidth1, Height);
                            RectangleF destRect2 = new RectangleF(newWidth1, 0, Width - newWidth1, Height);
                            float cropSize1 = mImg1.Width * mBlend;
                            RectangleF cropRect1 = new RectangleF(0, 0, mImg2.Width * mBlend, mImg2.Height);
                            RectangleF cropRect2 = new RectangleF(cropSize1, 0, mImg1.Width - cropSize1, mImg1.Height);
                            e.Graphics.DrawImage(mImg2, destRect1, cropRect1, GraphicsUnit.Pixel);
                            e.Graphics.DrawImage(mImg1, destRect2, cropRect2, GraphicsUnit.Pixel);

                            // Each shadow band is 50 px wide. The left band fades from transparent
                            // to dark grey ending at the seam, and the right band fades from dark
                            // grey back to transparent.
                            int fadeWidth = 50;

                            Color darkColor = Color.FromArgb(255, 30, 30, 30);
                            Color transparent = Color.FromArgb(0, 0, 0, 0);

                            //draw the first fade
                            int xPos = (int)newWidth1 - fadeWidth;

                            // Near the start of the transition the seam is closer than 50 px to
                            // the left edge, so the left band is pinned to x = 0 and no longer
                            // ends exactly at the seam.
                            if (xPos < 0)
                            {
                                xPos = 0;
                            }

                            Rectangle lastRect = new Rectangle(xPos, 0, fadeWidth, this.Height);
                            using (System.Drawing.Drawing2D.LinearGradientBrush myBrush = new System.Drawing.Drawing2D.LinearGradientBrush(lastRect, transparent, darkColor,
                                System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
                            {
                                e.Graphics.FillRectangle(myBrush, lastRect);
                            }

                            //and the second
                            Rectangle lastRect2 = new Rectangle((int)newWidth1, 0, fadeWidth, this.Height);
                            // The second band starts at the seam with the colours reversed, so the
                            // darkest column sits right on the boundary.
                            using (System.Drawing.Drawing2D.LinearGradientBrush myBrush2 = new System.Drawing.Drawing2D.LinearGradientBrush(lastRect2, darkColor, transparent,
                            System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
                            {
                                e.Graphics.FillRectangle(myBrush2, lastRect2);
                            }


                            break;
                        }
                    // Any TransitionStyle value not handled above paints only the background for
                    // the whole transition, until mBlend reaches 1 and Image2 is shown.
                    default:
                        using (SolidBrush backBrush = new SolidBrush(BackColor))
                        {
                            e.Graphics.FillRectangle(backBrush, new Rectangle(0, 0, Width, Height));
                        }
                        break;
                }
            }
            //this draws the child controls
            base.OnPaint(e);
            // The border is drawn after base.OnPaint, so it sits on top of the composed images.
            using (Pen borderPen = new Pen(this.mBorderColor, this.mBorderWidth))
            {
                e.Graphics.DrawRectangle(borderPen, this.ClientRectangle);
            }
        }

        /// <summary>
        /// Disposes the component container and the blend timer when the panel is disposed
        /// explicitly.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if (disposing && (mBlendTimer != null))
            {
                mBlendTimer.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Container set up by InitializeComponent.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();

        }
    }
}
