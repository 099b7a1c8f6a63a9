/*
 * Renders text in bold Arial, right-aligned and right-to-left, onto a white bitmap of a given
 * width. It first measures the wrapped text on a 1x1 scratch bitmap to choose the height, capping
 * both the text length and the height.
 */
using System;
using System.Drawing;

namespace VeltaVo.Core
{
    public class ArabicTextRenderer
    {
        public static Bitmap RenderArabicText(string text, int width, int fontSize = 12)
        {
            // Blank input becomes a single space, so measuring still yields one line's height.
            if (string.IsNullOrWhiteSpace(text)) text = " ";
            
            // Safety truncation for very long jobs (approx 5000 chars)
            if (text.Length > 5000)
            {
                // The result is 5000 characters plus the suffix.
                text = text.Substring(0, 5000) + "... [Truncated]";
            }
            
            int height = 100;
            try
            {
                using (Bitmap tempBmp = new Bitmap(1, 1))
                using (Graphics g = Graphics.FromImage(tempBmp))
                using (Font font = new Font("Arial", fontSize, FontStyle.Bold))
                {
                    // Force wrap for any long word/line
                    if (!text.Contains(" ") && text.Length > 500)
                    {
                        // Only one space is inserted, and only when the text has none, giving the
                        // wrapper a single break point at 500 characters.
                        text = text.Insert(500, " ");
                    }

                    SizeF size = g.MeasureString(text, font, width);
                    height = (int)Math.Max(1, Math.Ceiling(size.Height));
                    // Text taller than 5000 pixels is clipped when drawn into the capped bitmap.
                    if (height > 5000) height = 5000; // Hard cap to stay in thermal range
                }

                Bitmap bmp = new Bitmap(width, height);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    using (Font font = new Font("Arial", fontSize, FontStyle.Bold))
                    using (StringFormat format = new StringFormat())
                    {
                        format.Alignment = StringAlignment.Far;
                        format.FormatFlags = StringFormatFlags.DirectionRightToLeft;
                        g.DrawString(text, font, Brushes.Black, new RectangleF(0, 0, width, height), format);
                    }
                }
                return bmp;
            }
            catch (Exception ex)
            {
                LogManager.LogError("RenderArabicText", ex);
                // A blank one-row bitmap lets callers keep printing, and the error is only logged.
                return new Bitmap(width, 1); // Fallback empty
            }
        }
    }
}
