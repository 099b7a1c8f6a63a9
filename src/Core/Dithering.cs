/*
 * Converts a copy of a bitmap to pure black and white by Floyd–Steinberg error diffusion, leaving
 * the source untouched.
 */
using System;
using System.Drawing;

namespace VeltaVo.Core
{
    public class Dithering
    {
        public static Bitmap ApplyFloydSteinberg(Bitmap source)
        {
            Bitmap output = new Bitmap(source);
            int width = output.Width;
            int height = output.Height;

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    Color pixel = output.GetPixel(x, y);
                    int gray = (int)(pixel.R * 0.3 + pixel.G * 0.59 + pixel.B * 0.11);
                    int newPixel = gray < 128 ? 0 : 255;
                    // Each pixel is thresholded at 128, and its error goes 7/16 right, 3/16
                    // down-left, 5/16 down and 1/16 down-right. For example, gray 100 becomes 0
                    // and adds 44 (43.75 rounded) to the right neighbour. Every pixel is
                    // thresholded when the scan reaches it, so the output holds only 0 and 255.
                    int error = gray - newPixel;

                    output.SetPixel(x, y, Color.FromArgb(newPixel, newPixel, newPixel));

                    // Distribute error
                    if (x + 1 < width) DistributeError(output, x + 1, y, error, 7.0 / 16.0);
                    if (x - 1 >= 0 && y + 1 < height) DistributeError(output, x - 1, y + 1, error, 3.0 / 16.0);
                    if (y + 1 < height) DistributeError(output, x, y + 1, error, 5.0 / 16.0);
                    if (x + 1 < width && y + 1 < height) DistributeError(output, x + 1, y + 1, error, 1.0 / 16.0);
                }
            }

            return output;
        }

        /// <summary>
        /// Writes the neighbour back as a gray value clamped to 0–255, so the added error is
        /// carried until the scan thresholds that pixel.
        /// </summary>
        private static void DistributeError(Bitmap bmp, int x, int y, int error, double factor)
        {
            Color c = bmp.GetPixel(x, y);
            int gray = (int)(c.R * 0.3 + c.G * 0.59 + c.B * 0.11);
            int newGray = (int)Math.Round(gray + error * factor);
            newGray = Math.Max(0, Math.Min(255, newGray));
            bmp.SetPixel(x, y, Color.FromArgb(newGray, newGray, newGray));
        }
    }
}
