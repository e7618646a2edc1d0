using System.Drawing;
using System.Windows.Forms;
using System;

namespace Patcher
{
	public class CustomButton : Button
	{
		private const int kImagePadding = 5;
		private string m_text = "";
		private Image m_image;

		public Image CustomImage
		{
			get { return m_image; }
			set { m_image = value; }
		}

		public override string Text
		{
			get { return m_text; }
			// The caption is also kept in m_text, which is what OnPaint measures and draws.
			set { m_text = value; base.Text = value; }
		}

		public CustomButton()
		{
			InitializeComponent();
		}

		protected override void OnPaint(PaintEventArgs pe)
		{
			Graphics g = pe.Graphics;
			// BackgroundImage is stretched to the full button size on every paint, ignoring
			// BackgroundImageLayout.
			g.DrawImage(BackgroundImage, 0, 0, Width, Height);
			SizeF textSize = new SizeF();

			// Divide text so that it fits in our button
			textSize = g.MeasureString(m_text, Font, Width);
			Size textSize2 = new Size();
			textSize2 = TextRenderer.MeasureText(m_text, this.Font);
			SizeF realTextSize = new Size((int)textSize.Width, textSize2.Height);

			// Find the top left edge of where our text will render
			Point textStart = new Point(0, 0);

			// Only captions without an icon are wrapped. With an icon, the caption is drawn on one
			// line however long it is.
			if(m_image == null) // Horizontal Align - Center
			{
				// Manually divide text into multiple lines that fit
				SizeF totalTextSize = g.MeasureString(m_text, Font);
				if(totalTextSize.Width > Width)
				{
					// The wrapped text gets a 15 px margin on each side. Words are packed against
					// this narrower width, not against Width.
					int maxWidth = Width - 30;
					System.Collections.ArrayList lines = new System.Collections.ArrayList();
					string[] words = this.Text.Split(' ');
					System.Text.StringBuilder buffer = new System.Text.StringBuilder();
					int ii = 0;
					while(ii < words.Length)
					{
						// Add our first word to the current line
						buffer.Append(words[ii++]);
						
						// Add words to the line as long as they fit
						while(ii < words.Length)
						{
							SizeF currentMeasurement = g.MeasureString(buffer.ToString() + " " + words[ii], Font);
							if(currentMeasurement.Width > maxWidth)
								break;

							// A single word wider than maxWidth still gets a line of its own,
							// because the first word of a line is always appended before any
							// measuring.
							buffer.Append(" " + words[ii++]);
						}
						lines.Add(buffer.ToString());
						buffer = new System.Text.StringBuilder();
					}
					// Print out our new divided text
					int actualHeight = Font.Height - 4;
					// Integer division: for a 60 px button with three lines and Font.Height 18
					// (row 14), 60/3 - 14 + 4 = 10. The rows start at Height/lines.Count and are
					// not centred on the block as a whole.
					float startY = Height / lines.Count - actualHeight + 4;
					using(StringFormat format = new StringFormat())
					using(SolidBrush textBrush = new SolidBrush(this.ForeColor))
					{
						format.Alignment = StringAlignment.Center;
						format.LineAlignment = StringAlignment.Center;
						ii = 0;
						foreach(string line in lines)
						{
							g.DrawString(line, Font, textBrush,
								new RectangleF(new PointF(15, startY + (ii * actualHeight)), new SizeF(maxWidth, actualHeight)), format);
							ii++;
						}
					}
				}
				else
				{
					// Center text in middle of button
					using(StringFormat format = new StringFormat())
					using(SolidBrush textBrush = new SolidBrush(this.ForeColor))
					{
						format.Alignment = StringAlignment.Center;
						format.LineAlignment = StringAlignment.Center;
						textStart.X = (int)(Width / 2 - realTextSize.Width / 2);
						textStart.Y = (int)(Height / 2 - textSize.Height / 2);

						// Draw button text with some padding
						int fontSize = Font.Height / 6;
						g.DrawString(m_text, Font, textBrush, new RectangleF(new Point(15, fontSize), new Size(Width - 30, Height - fontSize)), format);
					}
				}
			}
			else // Horizontal Align - Center
			{
				// Center image and text combined in middle of button
				textStart.X = (int)(Width / 2 - (realTextSize.Width + m_image.Width + kImagePadding) / 2);
				textStart.Y = (int)(Height / 2 - realTextSize.Height / 2);

				// Draw button text
				using(SolidBrush textBrush = new SolidBrush(this.ForeColor))
				{
					g.DrawString(m_text, Font, textBrush, textStart.X, textStart.Y);
				}

				// Draw button icon
				g.DrawImage(m_image, new Point(textStart.X + (int)(realTextSize.Width) + kImagePadding, Height / 2 - m_image.Height / 2));
			}
		}

		protected override void Dispose(bool disposing)
		{
			if(disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}

		private System.ComponentModel.IContainer components;
	}
}
