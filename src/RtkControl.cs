/*
 * Draws a toolbar button with a status bitmap at its left edge and the status text to its right,
 * in columns of two lines each. Setting RtkImage or RtkText repaints the button only when the
 * value changes. Each paint works out the button's width again from the measured text, so the
 * button grows or shrinks with its content.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using RtkInjectPlugin.GpsDriver;

namespace RtkInjectPlugin
{
    public class RtkControl : ToolStripButton
    {
        private Bitmap m_icon = Properties.Resources.sat_grey;
        private string m_infotext = "";

        private int ImageWidth = 20;
        private int ImageHeight = 20;
        private int controlHeight = 32;

        public Bitmap RtkImage
        {
            get
            {
                return m_icon;
            }
            set
            {
                // The bitmaps are compared by reference, so assigning the same Bitmap instance
                // again does not repaint.
                if (!ReferenceEquals(m_icon, value))
                {
                    m_icon = value;
                    this.Invalidate();
                }
            }
        }

        public string RtkText
        {
            get
            {
                return m_infotext;
            }
            set
            {
                if (!m_infotext.Equals(value))
                {
                    m_infotext = value;
                    Invalidate();
                }
            }
        }

        private Color textColor = Color.White;
        public RtkControl()
        {
        }

        public Color TextColor
        {
            get { return textColor; }
            // Changing the colour does not repaint, so callers invalidate the control afterwards.
            set { textColor = value; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            Graphics g = e.Graphics;

            // Centres the 20-pixel icon in the 32-pixel height: (32 - 20) * 0.5 gives a top offset
            // of 6.
            g.DrawImage(m_icon, 0, (int)Math.Floor(Math.Abs(controlHeight - ImageHeight) *0.5f), ImageWidth, ImageHeight);
            DrawTextInfo(g, m_infotext);
        }

        private void DrawTextInfo(Graphics g, string textLine)
        {
            Font font = new Font("Arial", 7.5f);
            SolidBrush brush = new SolidBrush(textColor);
            string[] line_splits = textLine.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            int columnCount = (int)Math.Ceiling(line_splits.Length * 0.5f);
            int posX = ImageWidth + 3;
            int index = 0;
            for (int i = 0; i < columnCount; i++)
            {
                string columnText = "";
                if (index >= line_splits.Length - 1)
                {
                    columnText = line_splits[index];
                }
                else
                {
                    columnText = line_splits[index] + "\n" + line_splits[index + 1];
                    index += 2;
                }

                Size text_size = TextRenderer.MeasureText(columnText, font);
                int posY = (text_size.Height > controlHeight) ? 0 : (int)Math.Floor(Math.Abs(controlHeight - text_size.Height) * 0.5f) + 2;

                g.DrawString(columnText, font, brush, posX, posY);

                posX += text_size.Width + 10;
            }
            font.Dispose();
            brush.Dispose();

            // With no columns the width is 20 + 3 + 3 = 26, and each column adds its measured
            // width plus a 10-pixel gap.
            this.Width = posX + 3;
        }
    }
}
