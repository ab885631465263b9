/*
 * Checks the SSH wire encoding of fixed-size integers, booleans, length-prefixed strings, mpints,
 * payloads and key and signature blobs. Writers put bytes on a stream and report their length;
 * readers take them back and add to a running byte count. The expected byte arrays show each
 * layout. TrickleStream forces readers to assemble values from one-byte reads. TextPayload and
 * EmptyPayload are minimal payloads, IDs 200 and 201, that the connection tests also send.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Xceed.SSH.Core;
using Xceed.SSH.Protocols;
using Xunit;

namespace SSH.Tests
{
    /// <summary>
    /// Hands over at most one byte per read, as a network stream may.
    /// </summary>
    class TrickleStream : MemoryStream
    {
        public TrickleStream(byte[] data) : base(data) { }
        /// <summary>
        /// A reader that treats one Read as complete would see a partial value here.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) { return base.Read(buffer, offset, Math.Min(count, 1)); }
    }

    public class ScalarTests
    {
        [Fact]
        public void IntegersAreBigEndian()
        {
            byte[] buffer = new byte[8];
            // 258 is 0x0102, written most significant byte first.
            SSHUInt64.Write(258, buffer, 0);
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 1, 2 }, buffer);
            // Eight 0xFF bytes read back as -1, so the reader returns a signed value.
            Assert.Equal(-1, SSHUInt64.Read(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }, 0));
            var stream = new MemoryStream();
            int count = 0;
            // The counted write adds 8; only the counted bool read adds more, 1, giving 9.
            SSHUInt64.Write(long.MinValue, stream, ref count);
            SSHBool.Write(true, stream);
            stream.Position = 0;
            Assert.Equal(long.MinValue, SSHInt64.Read(stream));
            Assert.True(SSHBool.Read(stream, ref count));
            Assert.Equal(9, count);
            // The stream is at its end; seven bytes are also short of a 64-bit value.
            Assert.Throws<EndOfStreamException>(() => SSHByte.Read(stream));
            Assert.Throws<EndOfStreamException>(() => SSHUInt64.Read(new MemoryStream(new byte[7])));
        }

        [Fact]
        public void StringIsLengthThenBytesAndIsGatheredFromPieces()
        {
            var stream = new MemoryStream();
            // Four-byte big-endian length 5, then the five ASCII bytes: 9 in all.
            Assert.Equal(9, SSHString.Write("hello", Encoding.ASCII, stream));
            Assert.Equal(new byte[] { 0, 0, 0, 5, 104, 101, 108, 108, 111 }, stream.ToArray());
            int count = 0;
            Assert.Equal("hello", SSHString.Read(new TrickleStream(stream.ToArray()), Encoding.ASCII, ref count));
            Assert.Equal(9, count);
            // A declared length of 9 with only one byte behind it ends in EndOfStreamException.
            Assert.Throws<EndOfStreamException>(() => SSHString.Read(new MemoryStream(new byte[] { 0, 0, 0, 9, 1 }), Encoding.ASCII, ref count));
        }

        [Fact]
        public void MPIntKeepsUnsignedMagnitudesPositive()
        {
            var stream = new MemoryStream();
            // Expected bytes: {0,0x80,1} as given with length 3; 0x7F with length 1; 0xFF under
            // true, length 1, nothing added; zero as length 0 with no bytes.
            SSHMPInt.Write(new byte[] { 0, 0x80, 1 }, stream, false);
            SSHMPInt.Write(new byte[] { 0x7F }, stream);
            SSHMPInt.Write(new byte[] { 0xFF }, stream, true);
            SSHMPInt.Write(new byte[] { 0 }, stream);
            Assert.Equal(new byte[] { 0, 0, 0, 3, 0, 0x80, 1, 0, 0, 0, 1, 0x7F, 0, 0, 0, 1, 0xFF, 0, 0, 0, 0 }, stream.ToArray());
            // Length 4, one leading zero for the set high bit, then two bytes: 7.
            Assert.Equal(7, SSHMPInt.GetSize(new byte[] { 0x80, 1 }));

            stream.Position = 0;
            int count = 0;
            byte[] value;
            // The first value comes back without its leading zero; the two reads consume 7 + 5 =
            // 12 bytes.
            SSHMPInt.Read(stream, out value, false, ref count);
            Assert.Equal(new byte[] { 0x80, 1 }, value);
            SSHMPInt.Read(stream, out value, true, ref count);
            Assert.Equal(new byte[] { 0x7F }, value);
            Assert.Equal(12, count);
        }
    }

    /// <summary>
    /// Body is one UTF-8 SSH string; size and write use the same encoding, so the reported size
    /// matches the bytes.
    /// </summary>
    public class TextPayload : SSHPacketPayload
    {
        public const byte PayloadID = 200;
        public string Text = "";
        public override byte ID { get { return PayloadID; } }
        protected override int DoGetCurrentSize() { return SSHString.GetSize(Text, Encoding.UTF8); }
        protected override void DoRead(Stream stream, ref int count) { Text = SSHString.Read(stream, Encoding.UTF8, ref count); }
        protected override int DoWrite(Stream stream) { return SSHString.Write(Text, Encoding.UTF8, stream); }
    }

    public class EmptyPayload : SSHPacketPayload
    {
        public override byte ID { get { return 201; } }
        protected override int DoGetCurrentSize() { return 0; }
        protected override void DoRead(Stream stream, ref int count) { }
        protected override int DoWrite(Stream stream) { return 0; }
    }

    public class PayloadTests
    {
        [Fact]
        public void PayloadIsIdThenBodyAndChecksTheId()
        {
            var stream = new MemoryStream();
            int count = 0;
            new TextPayload { Text = "hi" }.Write(stream, ref count);
            // ID byte 200, length 2, then "hi": 1 + 4 + 2 = 7 bytes.
            Assert.Equal(new byte[] { 200, 0, 0, 0, 2, 104, 105 }, stream.ToArray());
            Assert.Equal(7, new TextPayload { Text = "hi" }.GetCurrentSize());

            stream.Position = 0;
            var read = new TextPayload();
            Assert.Equal(7, read.Read(stream));
            Assert.Equal("hi", read.Text);
            // A first byte of 5 is not TextPayload's ID, so Read refuses it.
            Assert.Throws<InvalidPacketIDException>(() => new TextPayload().Read(new MemoryStream(new byte[] { 5, 0, 0, 0, 0 })));
        }

        /// <summary>
        /// Checks the reported size against the bytes written, reads into a fresh instance and
        /// asserts every byte was consumed.
        /// </summary>
        static T RoundTrip<T>(SSHPayload payload, T read) where T : SSHPayload
        {
            var stream = new MemoryStream();
            int written = payload.WriteBody(stream);
            Assert.Equal(written, payload.GetCurrentSize());
            stream.Position = 0;
            int count = 0;
            read.ReadBody(stream, ref count);
            Assert.Equal(stream.Length, stream.Position);
            return read;
        }

        [Fact]
        public void RsaPublicKeyBlobIsRfc4253AndImportsBack()
        {
            using (var rsa = new RSACryptoServiceProvider(1024))
            {
                RSAParameters key = rsa.ExportParameters(false);
                var payload = new SshRsaPublicKeyPayload { E = key.Exponent, N = key.Modulus };
                var blob = new MemoryStream();
                payload.WriteBody(blob);
                byte[] bytes = blob.ToArray();
                // First 23 bytes: "ssh-rsa" with its length (4 + 7), exponent 65537 as mpint (4 +
                // 3), then modulus length 129 and a leading 0. The 128-byte modulus has its top
                // bit set.
                Assert.Equal(new byte[] { 0, 0, 0, 7 }.Concat(Encoding.ASCII.GetBytes("ssh-rsa")).Concat(new byte[] { 0, 0, 0, 3, 1, 0, 1, 0, 0, 0, 129, 0 }), bytes.Take(23));

                SshRsaPublicKeyPayload read = RoundTrip(payload, new SshRsaPublicKeyPayload());
                var imported = new RSACryptoServiceProvider();
                imported.ImportParameters(new RSAParameters { Exponent = read.E, Modulus = read.N });
                Assert.Equal(rsa.ToXmlString(false), imported.ToXmlString(false));
            }
        }

        [Fact]
        public void DssPublicKeyAndRsaPrivateKeyRoundTrip()
        {
            // P begins with 0x90, high bit set; the round trip must return the same two bytes.
            var dss = new SshDssPublicKeyPayload { P = new byte[] { 0x90, 1 }, Q = new byte[] { 3 }, G = new byte[] { 4 }, Y = new byte[] { 0xA0 } };
            SshDssPublicKeyPayload dssRead = RoundTrip(dss, new SshDssPublicKeyPayload());
            Assert.Equal(new byte[] { 0x90, 1 }, dssRead.P);
            Assert.Equal(new byte[] { 0xA0 }, dssRead.Y);

            var privateKey = new SshRsaPrivateKeyPayload { PrivateExponent = new byte[] { 0x81 }, P = new byte[] { 2 }, Q = new byte[] { 3 }, InverseQModP = new byte[] { 4 }, Padding = new byte[] { 1, 2, 3 } };
            SshRsaPrivateKeyPayload privateRead = RoundTrip(privateKey, new SshRsaPrivateKeyPayload());
            Assert.Equal(new byte[] { 0x81 }, privateRead.PrivateExponent);
            Assert.Equal(new byte[] { 1, 2, 3 }, privateRead.Padding);
            // Keeps the arrays before Dispose; afterwards the fields are null and each array is
            // zeroed, here one 0 byte each.
            byte[][] secrets = { privateRead.PrivateExponent, privateRead.P, privateRead.Q, privateRead.InverseQModP };
            privateRead.Dispose();
            Assert.Null(privateRead.PrivateExponent);
            Assert.Null(privateRead.P);
            Assert.All(secrets, secret => Assert.Equal(new byte[] { 0 }, secret));
        }

        [Fact]
        public void SignaturesRoundTripAndRefuseAWrongName()
        {
            var rsa = new SshRsaSignaturePayload();
            rsa.PopulateSignature(new byte[] { 9, 8, 7 });
            Assert.Equal(new byte[] { 9, 8, 7 }, RoundTrip(rsa, new SshRsaSignaturePayload()).Signature);

            var dss = new SshDssSignaturePayload();
            // A DSS signature is 40 bytes, two 20-byte values.
            dss.PopulateSignature(Enumerable.Repeat((byte)5, 40).ToArray());
            Assert.Equal(40, RoundTrip(dss, new SshDssSignaturePayload()).Signature.Length);

            var stream = new MemoryStream();
            dss.WriteBody(stream);
            stream.Position = 0;
            int count = 0;
            // A DSS signature blob read as RSA is rejected with SSHKeyExchangeException.
            Assert.Throws<SSHKeyExchangeException>(() => new SshRsaSignaturePayload().ReadBody(stream, ref count));
        }
    }
}
