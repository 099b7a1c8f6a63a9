/*
 * Builds the ESC/POS GS ( k sequence that sets the QR module size, sets the error correction
 * level, stores the data in the printer's symbol buffer and then prints the symbol.
 */
using System.Collections.Generic;
using System.Text;

namespace VeltaVo.Core
{
    public class EscPosQRCodePrinter
    {
        public static byte[] GenerateQRCodeCommand(string data, int moduleSize = 4)
        {
            List<byte> bytes = new List<byte>();
            byte[] dataBytes = Encoding.UTF8.GetBytes(data);
            // The length field counts the data plus the three bytes 0x31 0x50 0x30, written low
            // byte first, so 20 data bytes give 23, 0.
            int length = dataBytes.Length + 3;

            // 1. Module size (GS ( k 3 0 49 67 n)
            bytes.AddRange(new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x43, (byte)moduleSize });

            // 2. Ecc Level (GS ( k 3 0 49 69 49)
            bytes.AddRange(new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x45, 0x31 });

            // 3. Data (GS ( k [pL pH] [pn] 49 80 48 [data])
            bytes.AddRange(new byte[] { 0x1D, 0x28, 0x6B, (byte)(length % 256), (byte)(length / 256), 0x31, 0x50, 0x30 });
            bytes.AddRange(dataBytes);

            // 4. Print (GS ( k 3 0 49 81 48)
            bytes.AddRange(new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x51, 0x30 });

            return bytes.ToArray();
        }
    }
}
