/*
 * Xunit tests that pin down the observable contracts of the compression, framing and queue
 * utilities. CompressionTests run fixed or seeded data through each compressor and check round
 * trips, password checks and the error-message prefixes thrown on bad input. DefragmentorTests
 * build frames with the Fragment methods and feed them back, sometimes split at chosen offsets, to
 * check reassembly, leftover carrying and multipacked bodies. QueueTests check the named-queue
 * registry and the generic queue's empty behaviour.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RENBEMEX.ODINLite.MobileGateway.IMQueue;
using RENBEMEX.Utilities;
using RENBEMEX.Utilities.Compression;
using Xunit;

namespace Utilities.Tests
{
    public class CompressionTests
    {
        /// <summary>
        /// Fifty copies of a 20-byte request line give 1000 highly repetitive bytes, so every
        /// compressor under test must return something shorter.
        /// </summary>
        static readonly byte[] Text = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("OPTIONS / HTTP/1.0\r\n", 50)));

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void CompressorRoundTrips(short type)
        {
            // Both type codes 1 and 2 must shrink the input and restore it exactly.
            var compressor = new Compressor(type);
            byte[] compressed = compressor.Compress(Text);
            Assert.True(compressed.Length < Text.Length);
            Assert.Equal(Text, compressor.UnCompress(compressed));
        }

        [Fact]
        public void PasswordMustMatchToDecompress()
        {
            var writer = new FTCompressor { EncryptionPassword = "secret" };
            var reader = new FTCompressor { EncryptionPassword = "secret" };
            var wrong = new FTCompressor { EncryptionPassword = "other" };
            byte[] compressed = writer.Compress(Text);

            Assert.Equal(Text, reader.DeCompress(compressed));
            // Output made without a password must differ from output made with one.
            Assert.NotEqual(compressed, new FTCompressor().Compress(Text));
            // Decompressing with the wrong password throws a plain Exception whose message starts
            // with code 3.
            Exception error = Assert.Throws<Exception>(() => wrong.DeCompress(compressed));
            Assert.StartsWith("Commpressor Error : ERRORCODE = 3", error.Message);
            // A second Dispose on the same instance must not throw.
            writer.Dispose();
            writer.Dispose();
        }

        [Fact]
        public void OutputPastTheWorkBufferIsACodedError()
        {
            var compressor = new XCeedCompressor();
            var random = new Random(1);
            byte[] noise = new byte[40000];
            random.NextBytes(noise);
            // Seeded random noise cannot be compressed smaller, and compressing it throws a
            // message starting with code 2.
            Assert.StartsWith("Commpressor Error : ERRORCODE = 2", Assert.Throws<Exception>(() => compressor.Compress(noise)).Message);

            // 33000 zero bytes compress without error, yet decompressing that output throws a
            // message carrying native code -5.
            byte[] zeros = compressor.Compress(new byte[33000]);
            Assert.Contains("NATIVE ERROR CODE = -5", Assert.Throws<Exception>(() => compressor.DeCompress(zeros)).Message);
        }

        [Fact]
        public void XceedCompressorRefusesEmptyInput()
        {
            var compressor = new XCeedCompressor();
            // Empty and null input are both rejected with a plain Exception.
            Assert.Throws<Exception>(() => compressor.Compress(new byte[0]));
            Assert.Throws<Exception>(() => compressor.DeCompress(null));
        }
    }

    public class DefragmentorTests
    {
        static byte[] Bytes(string text)
        {
            return Encoding.ASCII.GetBytes(text);
        }

        static string[] Texts(ArrayList messages)
        {
            return messages.Cast<byte[]>().Select(m => Encoding.ASCII.GetString(m)).ToArray();
        }

        [Fact]
        public void ClientFramesAreSplitBackWithLeftoverCarried()
        {
            var defragmentor = new Defragmentor(0, 2);
            byte[] first = defragmentor.FragmentClientMessage(Bytes("hello"));
            byte[] second = defragmentor.FragmentClientMessage(Bytes("world!"));
            // With first argument 0 the frame is a five-digit decimal length header followed by
            // the raw body, so "hello" becomes 00005hello.
            Assert.Equal("00005hello", Encoding.ASCII.GetString(first));

            byte[] stream = first.Concat(second).ToArray();
            byte[] pending = null;
            string error = null;
            // Three bytes are only part of a header, so no message is returned yet.
            Assert.Null(defragmentor.DefragClientMessage(stream.Take(3).ToArray(), ref pending, ref error));
            // Bytes 3 to 16 complete the 10-byte first frame and add the first 7 bytes of the
            // second frame (00006wo), which stay in pending.
            Assert.Equal(new[] { "hello" }, Texts(defragmentor.DefragClientMessage(stream.Skip(3).Take(14).ToArray(), ref pending, ref error)));
            Assert.Equal(7, pending.Length);
            // The remaining 4 bytes finish the second frame using the carried pending bytes, after
            // which pending is reset to null.
            Assert.Equal(new[] { "world!" }, Texts(defragmentor.DefragMessage(stream.Skip(17).ToArray(), ref pending, ref error, false)));
            Assert.Null(pending);
        }

        [Fact]
        public void EachInstanceKeepsItsCompressionAndTheHeaderLimit()
        {
            // Building another instance first checks that a compressed empty body still gets a
            // header equal to the bytes after it.
            new Defragmentor(2, 2);
            byte[] frame = new Defragmentor(1, 2).FragmentClientMessage(new byte[0]);
            Assert.Equal(frame.Length - 5, int.Parse(Encoding.ASCII.GetString(frame, 0, 5)));
            // An uncompressed 100000-byte body cannot fit a five-digit length (at most 99999), so
            // framing throws ArgumentException.
            Assert.Throws<ArgumentException>(() => new Defragmentor(0, 2).FragmentClientMessage(new byte[100000]));
        }

        [Fact]
        public void CompressedFramesRoundTrip()
        {
            var defragmentor = new Defragmentor(1, 1);
            byte[] frame = defragmentor.FragmentClientMessage(Bytes("compressed body"));
            // The header counts the compressed body, not the original 15 bytes.
            Assert.Equal(frame.Length - 5, int.Parse(Encoding.ASCII.GetString(frame, 0, 5)));
            byte[] pending = null;
            string error = null;
            // Passing true makes DefragMessage decompress the body back to the original text.
            Assert.Equal(new[] { "compressed body" }, Texts(defragmentor.DefragMessage(frame, ref pending, ref error, true)));
        }

        [Fact]
        public void ServerMultipackCarriesSeveralMessagesInOneBody()
        {
            var defragmentor = new Defragmentor(1, 2);
            byte[] single = defragmentor.FragmentServerMessage(Bytes("one"));
            byte[] packed = defragmentor.FragmentClientMessage(Bytes("00003abc00002de"));
            byte[] pending = null;
            string error = null;

            // The packed body is itself two inner frames (00003abc and 00002de), so one outer
            // frame yields abc and de after the single server message.
            Assert.Equal(new[] { "one", "abc", "de" }, Texts(defragmentor.DefragMessage(single.Concat(packed).ToArray(), ref pending, ref error, true)));
            Assert.Equal(new[] { "one" }, Texts(defragmentor.DefragMessage(single, ref pending, ref error)));
            byte[] plain = defragmentor.FragmentClientMessage(Bytes("xyz"));
            // Without the final argument the packed frame still splits into abc and de, followed
            // by the plain frame.
            Assert.Equal(new[] { "abc", "de", "xyz" }, Texts(defragmentor.DefragMessage(packed.Concat(plain).ToArray(), ref pending, ref error)));
        }

        [Fact]
        public void MalformedLengthIsReported()
        {
            var defragmentor = new Defragmentor(1, 2);
            byte[] pending = null;
            string error = null;
            // A non-numeric header yields null and an error text reporting length 0.
            Assert.Null(defragmentor.DefragServerMessage(Bytes("x0005hello"), ref pending, ref error));
            Assert.Equal("DefragMessage->Invalid Message Length = 0", error);
        }

        [Fact]
        public void MsmqFramingRoundTrips()
        {
            var defragmentor = new Defragmentor(1, 2);
            byte[] packed = defragmentor.FragmentMSMQMessage(new List<byte[]> { Bytes("first"), Bytes("second") });
            var messages = new List<byte[]>();
            // An empty string signals success, and the list receives the messages in their
            // original order.
            Assert.Equal("", defragmentor.DefragMSMQMessage(packed, ref messages));
            Assert.Equal(new[] { "first", "second" }, messages.Select(m => Encoding.ASCII.GetString(m)));
        }
    }

    public class QueueTests
    {
        [Fact]
        public void QueueKeepsOrderRaisesEventsAndOutlivesRemoval()
        {
            // Creating a queue under an existing name returns the same instance.
            FTIMQueue queue = FTIMQueue.CreateQueue("tests-queue", true);
            Assert.Same(queue, FTIMQueue.CreateQueue("tests-queue", true));
            int raised = 0;
            queue.enqueueEvent += () => raised++;
            queue.Enqueue("a");
            queue.Enqueue("b");

            Assert.Equal(2, raised);
            Assert.Equal("a", queue.Peek());
            Assert.Equal("a", queue.Dequeue());
            FTIMQueue.RemoveQueue("tests-queue");
            // Removing an already removed name must not throw.
            FTIMQueue.RemoveQueue("tests-queue");
            // A removed queue stays usable through existing references and keeps its remaining
            // item.
            Assert.Equal(1, queue.Count);
            queue.Clear();
            // Dequeue on an empty queue returns null instead of throwing.
            Assert.Null(queue.Dequeue());
            // After removal the name maps to a new instance.
            Assert.NotSame(queue, FTIMQueue.CreateQueue("tests-queue", true));

            var typed = new SynchronizedFTIMQueue<int>();
            typed.Enqueue(5);
            Assert.Equal(5, typed.Dequeue());
            // The generic queue returns default(int), 0, when empty.
            Assert.Equal(0, typed.Dequeue());
        }
    }
}
