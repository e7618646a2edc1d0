/*
 * Draws and drives a vertical scrollbar as a user control, with an image button at each end, a
 * filled thumb between them and an outline. Value is held between Minimum and Maximum. Every
 * change, whether from the Value property, a button or track click, or a thumb drag, raises
 * ValueChanged and repaints. Thumb size is computed only when Maximum is set, from the control's
 * height at that moment. The press, move and release handlers share m_bThumbDown and
 * m_thumbClickOffset. GetThumbPos and the press handler map value to pixels with the same formula.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Patcher.Properties;

namespace Patcher
{
    public class CustomVerticalScrollbar : UserControl
    {
        /// <summary>
        /// Height in pixels of each end button; the thumb moves in the track between them, which is
        /// Height - 24 pixels tall.
        /// </summary>
        private const int k_buttonHeight = 12;
        private int m_maximum = 1;
        private int m_minimum = 0;
        private int m_value = 1;
        /// <summary>
        /// Thumb height in pixels, recomputed only in the Maximum setter.
        /// </summary>
        private int m_thumbSize = 1;
        /// <summary>
        /// Set by a press on the thumb and cleared by the next mouse-up; mouse moves drag the thumb
        /// only while it is set.
        /// </summary>
        private bool m_bThumbDown = false;
        /// <summary>
        /// Pointer Y at the press minus the thumb's offset within the track, so pointer Y minus
        /// this value gives the new track offset and the thumb keeps its grip point instead of
        /// jumping under the cursor.
        /// </summary>
        private int m_thumbClickOffset;
        private int m_largeStep = 30;
        private int m_smallStep = 10;
        private Image m_buttonUpImage;
        private Image m_buttonDownImage;
        private Color m_outlineColor;
        private Color m_thumbColor;
        private IContainer components;

        [DefaultValue(false), Browsable(true), Category("Behavior"), Description("LargeChange"), EditorBrowsable(EditorBrowsableState.Always)]
        public int LargeStep
        {
            get { return m_largeStep; }
            set { m_largeStep = value; }
        }
        [DefaultValue(false), Browsable(true), Category("Behavior"), Description("SmallStep"), EditorBrowsable(EditorBrowsableState.Always)]
        public int SmallStep
        {
            get { return m_smallStep; }
            set { m_smallStep = value; }
        }
        [DefaultValue(false), Browsable(true), Category("Appearance"), Description("OutlineColor"), EditorBrowsable(EditorBrowsableState.Always)]
        public Color OutlineColor
        {
            get { return m_outlineColor; }
            set 
            { 
                m_outlineColor = value; 
                Invalidate();
            }
        }
        [DefaultValue(false), Browsable(true), Category("Appearance"), Description("ThumbColor"), EditorBrowsable(EditorBrowsableState.Always)]
        public Color ThumbColor
        {
            get { return m_thumbColor; }
            set 
            { 
                m_thumbColor = value; 
                Invalidate();
            }
        }
        [DefaultValue(false), Browsable(true), Category("Behavior"), Description("Maximum"), EditorBrowsable(EditorBrowsableState.Always)]
        public int Maximum
        {
            get { return m_maximum; }
            set
            {
                // Flooring at 1 also keeps the divisions by m_maximum in GetThumbPos and the mouse
                // handlers away from zero.
                if(value < 1)
                {
                    value = 1;
                }

                m_maximum = value;

                // The thumb shrinks as the content grows past the visible height; e.g. Height 200
                // and Maximum 100 give content 300, track 176, ratio 0.667 and a thumb of 117
                // pixels.
                int contentHeight = this.Height + value;
                int visibleHeight = this.Height - (k_buttonHeight * 2);

                float fVisibleRatio = (float)this.Height / (float)contentHeight;

                m_thumbSize = (int)(visibleHeight * fVisibleRatio);
                if (m_thumbSize > visibleHeight)
                {
                    m_thumbSize = visibleHeight;
                }

                // A value past the new maximum is brought back within it.
                if (m_value > m_maximum)
                {
                    // Assigning through the property rather than the field also raises
                    // ValueChanged and repaints.
                    Value = m_maximum;
                }
            }
        }
        [DefaultValue(false), Browsable(true), Category("Behavior"), Description("Minimum"), EditorBrowsable(EditorBrowsableState.Always)]
        public int Minimum
        {
            get { return m_minimum; }
            set { m_minimum = value; }
        }
        [DefaultValue(false), Browsable(true), Category("Behavior"), Description("Value"), EditorBrowsable(EditorBrowsableState.Always)]
        public int Value
        {
            get { return m_value; }
            set
            {
                // Clamped to the maximum first and the minimum second, so the minimum wins if
                // Minimum exceeds Maximum; ValueChanged fires on every assignment, even when the
                // value ends up unchanged.
                m_value = value;
                if (m_value > m_maximum)
                {
                    m_value = m_maximum;
                }
                if (m_value < m_minimum)
                {
                    m_value = m_minimum;
                }
                if (ValueChanged != null)
                {
                    ValueChanged(this, new System.EventArgs());
                }

                Invalidate();
            }
        }

        public event System.EventHandler ValueChanged;


        public CustomVerticalScrollbar()
        {
            InitializeComponent();
            MouseDown += new MouseEventHandler(CustomVerticalScrollbar_MouseDown);
            MouseMove += new MouseEventHandler(CustomVerticalScrollbar_MouseMove);
            MouseUp += new MouseEventHandler(CustomVerticalScrollbar_MouseUp);
            // Repaints on every resize; the two buffering styles draw off-screen to cut flicker.
            SetStyle(ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.DoubleBuffer, true);

            m_buttonDownImage = Resources.ScrollBarButtonDown;
            m_buttonUpImage = Resources.ScrollBarButtonUp;
        }

        void CustomVerticalScrollbar_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Ends any drag; a release without a thumb press does nothing.
            if (m_bThumbDown)
            {
                m_bThumbDown = false;
            }
        }

        void MoveThumb(int newY)
        {
            // Value units per pixel of thumb travel; e.g. Height 200, thumb 117 gives travel 59,
            // so Maximum 100 is about 1.69 per pixel and newY 30 maps to value 50.
            float fContentPerPixel = (float)m_maximum / (float)(this.Height - (k_buttonHeight * 2) - m_thumbSize);

            int newValue = (int)(newY * fContentPerPixel);
            m_value = newValue;
            if (m_value > m_maximum)
            {
                m_value = m_maximum;
            }
            if (m_value < m_minimum)
            {
                m_value = m_minimum;
            }
            if (ValueChanged != null)
            {
                ValueChanged(this, new System.EventArgs());
            }

            Invalidate();
        }

        void CustomVerticalScrollbar_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (m_bThumbDown)
            {
                // Subtracting the grip offset turns pointer Y into the thumb's new offset within
                // the track.
                MoveThumb(e.Location.Y - m_thumbClickOffset);
            }
        }

        void CustomVerticalScrollbar_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Hit tests run in order: bottom button, top button, thumb, then the rest of the
            // track; each matched branch returns or ends the handler, so one click does one
            // action.
            Point clickLocation = e.Location;

            Rectangle downButtonRect = new Rectangle(new Point(0, this.Height - k_buttonHeight), new Size(this.Width, k_buttonHeight));
            if (downButtonRect.Contains(clickLocation))
            {
                // This path writes the field directly instead of using the Value setter, so it
                // clamps only the bound it moves toward.
                m_value += m_smallStep;
                if (m_value > m_maximum)
                {
                    m_value = m_maximum;
                }

                if (ValueChanged != null)
                {
                    ValueChanged(this, new System.EventArgs());
                }
                Invalidate();
                return;
            }
            Rectangle upButtonRect = new Rectangle(new Point(0, 0), new Size(this.Width, k_buttonHeight));
            if (upButtonRect.Contains(clickLocation))
            {
                m_value -= m_smallStep;
                if (m_value < m_minimum)
                {
                    m_value = m_minimum;                
                }

                if (ValueChanged != null)
                {
                    ValueChanged(this, new System.EventArgs());
                }
                Invalidate();
                return;
            }

            // Same value-to-pixel mapping as GetThumbPos, so the hit rectangle matches the painted
            // thumb.
            float fPercentage = (float)m_value / (float)m_maximum;
            int visibleHeight = this.Height - (k_buttonHeight * 2) - m_thumbSize;
            int thumbLocation = (int)(visibleHeight * fPercentage) + k_buttonHeight;

            Rectangle thumbRect = new Rectangle(new Point(1, thumbLocation), new Size(this.Width - 2, m_thumbSize));

            if (thumbRect.Contains(clickLocation))
            {
                m_bThumbDown = true;
                // Saved relative to the track, without the top button height, which is the form
                // MoveThumb expects after the subtraction in the move handler.
                m_thumbClickOffset = e.Location.Y - (int)(visibleHeight * fPercentage);
                return;
            }

            // A track click below the thumb pages down by LargeStep; anywhere above it pages up.
            if (clickLocation.Y > thumbLocation)
            {
                m_value += m_largeStep;
                if (m_value > m_maximum)
                {
                    m_value = m_maximum;
                }

                if (ValueChanged != null)
                {
                    ValueChanged(this, new System.EventArgs());
                }
                Invalidate();
            }
            else
            {
                m_value -= m_largeStep;
                if (m_value < m_minimum)
                {
                    m_value = m_minimum;
                }
                if (ValueChanged != null)
                {
                    ValueChanged(this, new System.EventArgs());
                }

                Invalidate();
            }
        }

        int GetThumbPos()
        {
            // Value's fraction of Maximum picks a point in the thumb's travel; e.g. thumb 117,
            // Height 200, Value 50 of 100 gives 29 + 12 = 41, and Value at Maximum puts the
            // thumb's bottom at Height - 12.
            float fPercentage = (float)m_value / (float)m_maximum;

            int visibleHeight = this.Height - (k_buttonHeight * 2) - m_thumbSize;

            return (int)(visibleHeight * fPercentage) + k_buttonHeight;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Nearest-neighbour scaling keeps the button images sharp when they are stretched to
            // Width by 12 pixels.
            e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            //Draw the outline
            Rectangle outlineRect = new Rectangle(new Point(0, 0), new Size(this.Width, this.Height));
            using (Pen outlinePen = new Pen(m_outlineColor, 2.0f))
            {
                e.Graphics.DrawRectangle(outlinePen, outlineRect);
            }

            //now the scroll up button
            Rectangle scrollUpButton = new Rectangle(new Point(0, 0), new Size(this.Width, k_buttonHeight));
            e.Graphics.DrawImage(m_buttonUpImage, scrollUpButton);

            //the thumb
            Rectangle thumb = new Rectangle(new Point(1, GetThumbPos()), new Size(this.Width - 2, m_thumbSize));
            // The thumb is inset one pixel on each side, the same rectangle the press handler
            // hit-tests.
            using (SolidBrush thumbBrush = new SolidBrush(m_thumbColor))
            {
                e.Graphics.FillRectangle(thumbBrush, thumb);
            }

            Rectangle scrollDownButton = new Rectangle(new Point(0, this.Height - k_buttonHeight), new Size(this.Width, k_buttonHeight));
            // Drawn last, at the bottom 12 pixels, matching the down button's hit rectangle.
            e.Graphics.DrawImage(m_buttonDownImage, scrollDownButton);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }
    }
}
