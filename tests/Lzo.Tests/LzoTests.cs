/*
 * Tests the FTCompressor and XCeedCompressor wrappers through AbstractCompressor: a round trip
 * must return the input, a truncated stream must fail with a DriverException tagged with its
 * module, an unlicensed XCeed instance must refuse both directions with code 1001, and empty or
 * null input must fail with an exception that is not a DriverException.
 */
using System;
using System.Linq;
using System.Text;
using RENBEMEX.Components.Common;
using RENBEMEX.Utilities.Compression;
using Xunit;

namespace Lzo.Tests
{
    public class FTCompressorTests
    {
        [Fact]
        public void RoundTrips()
        {
            AbstractCompressor compressor = new FTCompressor();
            // Byte i is character i % 7 of "ORDER " plus i / 7, giving a repetitive, compressible
            // pattern: i 0..6 yields "ORDER 0", and for i / 7 from 10 to 19 the seven characters
            // taken are "ORDER 1".
            byte[] data = Enumerable.Range(0, 10000).Select(i => (byte)("ORDER " + (i / 7))[i % 7]).ToArray();
            byte[] compressed = compressor.Compress(data);
            Assert.Equal(data, compressor.DeCompress(compressed));
        }

        [Fact]
        public void CorruptInputGivesLzoCode()
        {
            byte[] compressed = new FTCompressor().Compress(Encoding.ASCII.GetBytes(new string('A', 10000)));
            // Half of a valid stream must give a negative error code other than -8, and the module
            // name must identify the DeCompress call.
            DriverException error = Assert.Throws<DriverException>(() => new FTCompressor().DeCompress(compressed.Take(compressed.Length / 2).ToArray()));
            Assert.True(error.ErrorCode < 0 && error.ErrorCode != -8);
            Assert.Equal("FTCompressor:DeCompress", error.ModuleName);
        }
    }

    public class XCeedCompressorTests
    {
        [Fact]
        public void UnlicensedCompressorRefusesWork()
        {
            // Both the keyless constructor and one given an arbitrary key must fail the same way,
            // even with an encryption password set.
            foreach (XCeedCompressor compressor in new[] { new XCeedCompressor(), new XCeedCompressor("ANY-KEY") })
            {
                compressor.EncryptionPassword = "secret";
                DriverException compress = Assert.Throws<DriverException>(() => compressor.Compress(new byte[] { 1, 2, 3 }));
                Assert.Equal(1001, compress.ErrorCode);
                // LogField built from the exception must embed the Xceed error code in its message
                // text.
                Assert.Contains(" Xceed ErrorCode = 1001 | ", new LogField(compress, FileType.EXCEPTION, 0).MessageString);
                Assert.Equal(1001, Assert.Throws<DriverException>(() => compressor.DeCompress(new byte[] { 1, 2, 3 })).ErrorCode);
                compressor.Dispose();
            }
        }

        [Fact]
        public void EmptyInputIsRefusedBeforeTheNativeCall()
        {
            var compressor = new XCeedCompressor();
            Exception empty = Assert.Throws<Exception>(() => compressor.Compress(new byte[0]));
            Assert.Equal("Compress() : Length of data received is 0", empty.Message);
            // Null input for DeCompress must fail with an exception that is not a DriverException.
            Assert.IsNotType<DriverException>(Assert.ThrowsAny<Exception>(() => compressor.DeCompress(null)));
        }
    }
}
