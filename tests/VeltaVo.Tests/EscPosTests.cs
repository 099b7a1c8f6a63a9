/*
 * Checks the byte-level imaging helpers against hand-worked examples: raster bytes turned back
 * into a bitmap, the GS v 0 image command built from a bitmap, the QR store command for long data,
 * and Floyd–Steinberg dithering. Each test calls one static method on in-memory input and then
 * inspects sizes, bytes or pixels, using Printed.IndexOf to find a command header inside the
 * output.
 */
using System;
using System.Drawing;
using System.Linq;
using VeltaVo.Core;
using Xunit;

namespace VeltaVo.Tests
{
    public class EscPosTests
    {
        [Fact]
        public void ConvertRasterToBitmap_SizesTheImageFromTheData()
        {
            // Width 10 uses 2 bytes a row; 10 bytes hold 5 rows, though the bits would make 8.
            using (var bmp = PrinterManager.ConvertRasterToBitmap(Enumerable.Repeat((byte)0xFF, 10).ToArray(), 10, 0))
                Assert.Equal(new Size(10, 5), bmp.Size);
            // A declared height beyond the rows held is clamped; a partial last row counts.
            using (var bmp = PrinterManager.ConvertRasterToBitmap(new byte[] { 0x80, 0, 0, 0, 0x40 }, 10, 9))
            {
                // Five bytes at two bytes a row make 2.5 rows, which round up to 3; that is below
                // the declared 9, so 3 wins.
                Assert.Equal(new Size(10, 3), bmp.Size);
                // 0x80 is the top bit of byte 0, so bit 7 maps to x = 0 and a set bit comes out
                // black.
                Assert.Equal(Color.Black.ToArgb(), bmp.GetPixel(0, 0).ToArgb());
                Assert.Equal(Color.White.ToArgb(), bmp.GetPixel(1, 0).ToArgb());
                // Byte 4 starts row 2 (4 / 2 bytes a row), and 0x40 is the second bit from the
                // top, so the dot is at x = 1.
                Assert.Equal(Color.Black.ToArgb(), bmp.GetPixel(1, 2).ToArgb());
            }
            // One byte cannot fill even one two-byte row at width 10, and the call throws.
            Assert.Throws<ArgumentException>(() => PrinterManager.ConvertRasterToBitmap(new byte[] { 1 }, 10, 1));
        }

        [Fact]
        public void GetImagePrintCommands_WritesSizesLowByteFirstAndPadsRows()
        {
            // 10 dots wide gives 2 bytes a row; 300 rows gives a height of 300 = 44 + 1 × 256.
            using (var bmp = new Bitmap(10, 300))
            {
                using (var g = Graphics.FromImage(bmp)) g.Clear(Color.Black);
                byte[] cmd = EscPosImagePrinter.GetImagePrintCommands(bmp);
                int header = Printed.IndexOf(cmd, 0x1D, 0x76, 0x30, 0x00);
                // Width in bytes, then height, each written as low byte then high byte.
                Assert.Equal(new byte[] { 2, 0, 44, 1 }, cmd.Skip(header + 4).Take(4));
                // Ten black dots fill 0xFF and the top two bits of the next byte (0xC0); the six
                // pad bits stay clear.
                Assert.Equal(new byte[] { 0xFF, 0xC0 }, cmd.Skip(header + 8).Take(2));
                // The header, 8 command bytes, 600 raster bytes and exactly two bytes after them.
                Assert.Equal(header + 8 + 2 * 300 + 2, cmd.Length);
            }
        }

        [Fact]
        public void GenerateQRCodeCommand_CountsLongDataInTwoLengthBytes()
        {
            // 300 characters plus 3 give a stored length of 303 = 47 + 1 × 256, so both length
            // bytes are needed.
            byte[] cmd = EscPosQRCodePrinter.GenerateQRCodeCommand(new string('A', 300), 4);
            // The five bytes before cn fn m (0x31 0x50 0x30) are GS ( k pL pH.
            int store = Printed.IndexOf(cmd, 0x31, 0x50, 0x30) - 5;
            Assert.Equal(new byte[] { 0x1D, 0x28, 0x6B, 47, 1 }, cmd.Skip(store).Take(5));
        }

        [Fact]
        public void FloydSteinberg_LeavesOnlyBlackAndWhite()
        {
            using (var gradient = new Bitmap(64, 8))
            {
                for (int x = 0; x < 64; x++)
                    for (int y = 0; y < 8; y++) gradient.SetPixel(x, y, Color.FromArgb(x * 4, x * 4, x * 4));
                using (var dithered = Dithering.ApplyFloydSteinberg(gradient))
                {
                    var values = (from x in Enumerable.Range(0, 64) from y in Enumerable.Range(0, 8) select dithered.GetPixel(x, y).R).Distinct().OrderBy(v => v);
                    Assert.Equal(new byte[] { 0, 255 }, values);
                    // The source bitmap still holds gray 100 at x = 25 (25 × 4), so dithering
                    // works on a copy and leaves its input unchanged.
                    Assert.Equal(Color.FromArgb(100, 100, 100), gradient.GetPixel(25, 0));
                }
            }
            // White behind rendered text stays white: rounding, not truncation, carries the error.
            using (var text = ArabicTextRenderer.RenderArabicText("Shop Name\nTotal  7.25\nThank you", 512))
            using (var dithered = Dithering.ApplyFloydSteinberg(text))
            {
                // The rightmost column that holds any non-white pixel of the rendered text.
                int right = (from x in Enumerable.Range(0, 512) from y in Enumerable.Range(0, text.Height)
                             where text.GetPixel(x, y).ToArgb() != Color.White.ToArgb() select x).Max();
                Assert.Empty(from x in Enumerable.Range(right + 1, 511 - right) from y in Enumerable.Range(0, text.Height)
                             where dithered.GetPixel(x, y).R == 0 select x);
            }
        }
    }
}
