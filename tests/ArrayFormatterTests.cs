/*
 * Checks how ArrayFormatter renders arguments passed through String.Format.
 */
using System;
using Xunit;

namespace MFC400_Sensor_Parameters_Restorer.Tests
{
    public class ArrayFormatterTests
    {
        [Fact]
        public void FormatsAByteArrayAsSpacedHex()
        {
            string text = String.Format(new ArrayFormatter(), "{0:X2}", new byte[] { 0x0A, 0xFF, 0x00 });

            // Each byte is formatted with X2 and followed by a space, the last one included.
            Assert.Equal("0A FF 00 ", text);
        }

        [Fact]
        public void OtherArgumentsGetDefaultFormattingAndAnEmptyArrayNoText()
        {
            string text = String.Format(new ArrayFormatter(), "{0:X2}|{1}|{2:X2}", 255, "text", new byte[0]);

            // An empty array adds no text.
            Assert.Equal("FF|text|", text);
        }
    }
}
