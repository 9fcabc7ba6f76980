/*
 * Checks LocalVietQrGenerator's payload byte for byte against a hand-built field string, and
 * checks its CRC routine against a known check value.
 */
using Xunit;

namespace FensaVia.Tests
{
    public class VietQrPayloadTests
    {
        [Fact]
        public void PayloadHoldsTheNapasFieldsInOrderWithItsCrc()
        {
            string payload = LocalVietQrGenerator.BuildPayload("ACB", "123456789", 50000, "FV123ABC");

            // Each field is a two-digit ID, a two-digit length and a value. For example,
            // "0109123456789" is ID 01 with a 9-character account, and "0006970416" shows the BIN
            // that ACB maps to.
            string body = "000201" + "010212"
                + "3853" + "0010A000000727" + "0123" + "0006970416" + "0109123456789" + "0208QRIBFTTA"
                + "5303704" + "540550000" + "5802VN" + "6212" + "0808FV123ABC" + "6304";
            Assert.Equal(body + LocalVietQrGenerator.Crc16CcittFalse(body).ToString("X4"), payload);
            // 0x29B1 is the standard CRC-16/CCITT-FALSE check value for "123456789".
            Assert.Equal(0x29B1, LocalVietQrGenerator.Crc16CcittFalse("123456789"));
        }

        [Fact]
        public void BankCodeIsAcbOrASixDigitBin()
        {
            Assert.Contains("0006970436", LocalVietQrGenerator.BuildPayload("970436", "1", 1000, "X"));
            // A letter code other than ACB yields null.
            Assert.Null(LocalVietQrGenerator.BuildPayload("VCB", "1", 1000, "X"));
        }
    }
}
