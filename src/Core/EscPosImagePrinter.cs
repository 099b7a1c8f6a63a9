/*
 * Encodes a bitmap as a single ESC/POS GS v 0 raster command. Before it come a printer reset, a
 * zero left margin and zero line spacing, and after it the default line spacing is restored.
 * Pixels are thresholded, not dithered, so callers that want gray tones run Dithering first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace VeltaVo.Core
{
    public class EscPosImagePrinter
    {
        public static byte[] GetImagePrintCommands(Bitmap bitmap)
        {
            List<byte> commands = new List<byte>();
            
            int width = bitmap.Width;
            int height = bitmap.Height;

            // 1. Initialize Hardware COMPLETELY (Robust for Clones)
            commands.AddRange(new byte[] { 27, 64 }); // Re-Init (Reset settings)
            commands.AddRange(new byte[] { 0x1D, 0x4C, 0x00, 0x00 }); // Left margin to 0
            commands.AddRange(new byte[] { 27, 51, 0 }); // Line spacing zero (Remove vertical gaps)

            // 2. GS v 0 command - normal scale
            int widthBytes = (width + 7) / 8;
            // The header is m = 0 (normal scale), then the width in bytes and the height in dots,
            // each low byte first. A 576 by 300 image gives 72, 0, 44, 1.
            commands.AddRange(new byte[] { 0x1D, 0x76, 0x30, 0 });
            commands.Add((byte)(widthBytes % 256));
            commands.Add((byte)(widthBytes / 256));
            commands.Add((byte)(height % 256));
            commands.Add((byte)(height / 256));

            // 3. Convert Bitmap pixels (Using LockBits + Threshold)
            System.Drawing.Rectangle rect = new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height);
            // Requesting Format32bppArgb makes GDI+ supply every pixel as four bytes in blue,
            // green, red, alpha order, whatever the source format.
            BitmapData data = bitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                int stride = data.Stride;
                int bytes = Math.Abs(stride) * bitmap.Height;
                byte[] rgbValues = new byte[bytes];
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0, rgbValues, 0, bytes);

                for (int y = 0; y < height; y++)
                {
                    for (int xByte = 0; xByte < widthBytes; xByte++)
                    {
                        byte b = 0;
                        // Bits past the image width stay 0 and print white, so a 570-pixel row
                        // still fills 72 bytes.
                        for (int bit = 0; bit < 8; bit++)
                        {
                            int x = xByte * 8 + bit;
                            if (x < width)
                            {
                                int arrayPos = (y * stride) + (x * 4); // 4 bytes per pixel (BGRA)
                                byte blue = rgbValues[arrayPos];
                                byte green = rgbValues[arrayPos + 1];
                                byte red = rgbValues[arrayPos + 2];

                                // Grayscale conversion
                                int gray = (red + green + blue) / 3;

                                // THRESHOLD = 128 (Standard)
                                if (gray < 128) 
                                {
                                    // A plain average of the three channels below 128 sets the bit
                                    // for black. Alpha is not read.
                                    b |= (byte)(1 << (7 - bit));
                                }
                            }
                        }
                        commands.Add(b);
                    }
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }

            // 4. Restore default line spacing
            commands.AddRange(new byte[] { 27, 50 }); // Reset to default spacing (30) to ensure paper moves

            return commands.ToArray();
        }
    }
}
