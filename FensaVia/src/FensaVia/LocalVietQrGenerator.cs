/*
 * Builds a VietQR payment string in EMVCo tag-length-value form and renders it locally as a
 * black-and-white WPF bitmap with QRCoder. CreateBitmapSource calls BuildPayload, which resolves
 * the bank code, nests the account fields inside tag 38, adds amount, country and transfer
 * content, then appends a CRC computed by Crc16CcittFalse over everything before it. When the bank
 * code is not recognised, the null payload comes back out as a null bitmap.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;

namespace FensaVia
{
    /// <summary>
    /// Tạo QR VietQR (chuẩn EMVCo của NAPAS) ngay trên máy, không cần tải ảnh.
    /// </summary>
    internal static class LocalVietQrGenerator
    {
        /// <summary>
        /// Fixed values nested inside tag 38 as its sub-fields 00 and 02.
        /// </summary>
        private const string NapasGuid = "A000000727";
        private const string TransferService = "QRIBFTTA";
        private const int PixelsPerModule = 8;

        public static BitmapSource CreateBitmapSource(string bankCode, string accountNumber, string accountName, int amount, string content)
        {
            string payload = BuildPayload(bankCode, accountNumber, amount, content);
            // A null payload means the bank code was not recognised, so callers get null instead
            // of an image and must check for it.
            if (payload == null) return null;

            using (QRCodeGenerator generator = new QRCodeGenerator())
            using (QRCodeData data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M))
            {
                // Side length in modules; the image is modules × 8 pixels square, e.g. 29 modules
                // give 232 × 232 pixels and a 53,824-byte buffer.
                int modules = data.ModuleMatrix.Count;
                int size = modules * PixelsPerModule;
                byte[] pixels = new byte[size * size];
                for (int y = 0; y < size; y++)
                {
                    // Integer division maps each pixel back to its module, so every module becomes
                    // an 8×8 block; a dark module writes 0 (black) and a light one 255 (white).
                    for (int x = 0; x < size; x++)
                        pixels[y * size + x] = data.ModuleMatrix[y / PixelsPerModule][x / PixelsPerModule] ? (byte)0 : (byte)255;
                }

                // Gray8 uses one byte per pixel, so the stride equals the width in pixels.
                BitmapSource bitmap = BitmapSource.Create(size, size, 96, 96, PixelFormats.Gray8, null, pixels, size);
                // Freezing makes the bitmap read-only, so WPF can use it on threads other than the
                // one that created it.
                bitmap.Freeze();
                return bitmap;
            }
        }

        /// <summary>
        /// Chuỗi VietQR; null khi không nhận ra ngân hàng.
        /// </summary>
        internal static string BuildPayload(string bankCode, string accountNumber, int amount, string content)
        {
            string bankBin = ResolveBankBin(bankCode);
            if (bankBin == null) return null;

            // Sub-field 00 carries the six-digit bank code and 01 the trimmed account number; a
            // null account number or content becomes an empty string so Field never gets null.
            string beneficiary = Field("00", bankBin) + Field("01", (accountNumber ?? string.Empty).Trim());
            string merchantAccount = Field("00", NapasGuid) + Field("01", beneficiary) + Field("02", TransferService);
            // Fields are joined in ascending tag order; the amount is written with invariant
            // digits and no separators, so 150000 stays "150000".
            string payload = Field("00", "01")
                + Field("01", "12")
                + Field("38", merchantAccount)
                + Field("53", "704")
                + Field("54", amount.ToString(CultureInfo.InvariantCulture))
                + Field("58", "VN")
                + Field("62", Field("08", (content ?? string.Empty).Trim()))
                + "6304";
            // The trailing "6304" is the ID and length of the checksum field itself, so the CRC
            // covers it too; the result is padded to exactly four upper-case hex digits, e.g.
            // 0x0A3F becomes "0A3F".
            return payload + Crc16CcittFalse(payload).ToString("X4", CultureInfo.InvariantCulture);
        }

        internal static ushort Crc16CcittFalse(string text)
        {
            // CRC-16/CCITT-FALSE: start at 0xFFFF, polynomial 0x1021, most significant bit first,
            // no final XOR; for the standard check string "123456789" it returns 0x29B1.
            ushort crc = 0xFFFF;
            foreach (byte b in Encoding.UTF8.GetBytes(text ?? string.Empty))
            {
                // Each UTF-8 byte is folded into the high byte. Eight shifts then divide by the
                // polynomial, XORing 0x1021 whenever the top bit falls out.
                crc ^= (ushort)(b << 8);
                for (int i = 0; i < 8; i++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }

        private static string ResolveBankBin(string bankCode)
        {
            string code = (bankCode ?? string.Empty).Trim();
            // A six-digit code is returned as the bank identifier unchanged. One alphabetic code,
            // matched case-insensitively after trimming, maps to a fixed value, and anything else
            // gives null.
            if (Regex.IsMatch(code, "^[0-9]{6}$")) return code;
            if (string.Equals(code, "ACB", StringComparison.OrdinalIgnoreCase)) return "970416";
            return null;
        }

        private static string Field(string id, string value)
        {
            // Tag-length-value encoding with the length written as at least two decimal digits,
            // e.g. Field("58", "VN") gives "5802VN".
            return id + value.Length.ToString("00", CultureInfo.InvariantCulture) + value;
        }
    }
}
