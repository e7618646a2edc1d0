/*
 * Draws a thin horizontal rule: a 2-pixel-tall control that paints itself, with double buffering,
 * as a single 1-pixel line in LineColor across its whole width. Both constructors set the same
 * paint styles, and the second also takes the width and the color.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Patcher
{
    public class LineSeparator : UserControl
    {
        private System.ComponentModel.IContainer components;

        public LineSeparator()
        {
            InitializeComponent();

            this.SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true);

            // Two pixels leave room for the line that OnPaint draws at y = 1.
            this.Height = 2;
        
        }

        public LineSeparator(int width, Color color)
        {
            InitializeComponent();

            this.SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true);

            this.Width = width;
            this.Height = 2;

            this.LineColor = color;
        }

        private Color m_color;
        /// <summary>
        /// Only stores the color; OnPaint reads m_color the next time the control is painted.
        /// </summary>
        public Color LineColor
        {
            get
            {
                return m_color;
            }
            set
            {
                m_color = value;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (Pen pen = new Pen(m_color, 1))
            {
                // The line runs from x = 0 to the control's width at y = 1, the middle of the
                // 2-pixel height, so resizing the control changes the line's length.
                g.DrawLine(pen, new Point(0, 1), new Point(this.Width, 1));
            }
        }

        /// <summary>
        /// Releases the designer container created in InitializeComponent before the base control
        /// is disposed.
        /// </summary>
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
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        }

        #endregion
    }
}
