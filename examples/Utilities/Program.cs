/*
 * Shows the Utilities Compressor and Defragmentor. A repetitive ASCII text goes through Compress
 * and UnCompress for types 1 and 2, and its sizes are printed. Two messages are then framed with
 * FragmentClientMessage, joined into one stream and fed back in two chunks. The chunks split six
 * bytes before the end, so the second frame is incomplete after the first chunk. The pending array
 * carries the leftover bytes from the first DefragClientMessage call into the second.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text;
using RENBEMEX.Utilities;

namespace Examples
{
    static class Program
    {
        static void Main()
        {
            byte[] text = Encoding.ASCII.GetBytes("ORDER BUY 100 AT 25.50; ORDER BUY 100 AT 25.50; ORDER BUY 100 AT 25.50");
            foreach (short type in new short[] { 1, 2 })
            {
                var compressor = new Compressor(type);
                byte[] compressed = compressor.Compress(text);
                string back = Encoding.ASCII.GetString(compressor.UnCompress(compressed));
                Console.WriteLine("Compressor type " + type + ": " + text.Length + " bytes -> " + compressed.Length + " bytes -> \"" + back + "\"");
            }

            var defragmentor = new Defragmentor(1, 2);
            byte[] stream = defragmentor.FragmentClientMessage(Encoding.ASCII.GetBytes("first message"))
                .Concat(defragmentor.FragmentClientMessage(Encoding.ASCII.GetBytes("second message"))).ToArray();
            // The first five bytes of a frame are ASCII text holding its length field.
            Console.WriteLine("Two frames, " + stream.Length + " bytes; the first frame's length field: " + Encoding.ASCII.GetString(stream, 0, 5));

            byte[] pending = null;
            string error = null;
            int cut = stream.Length - 6;
            Show("chunk 1 (" + cut + " bytes)", defragmentor.DefragClientMessage(stream.Take(cut).ToArray(), ref pending, ref error), pending);
            Show("chunk 2 (6 bytes)", defragmentor.DefragClientMessage(stream.Skip(cut).ToArray(), ref pending, ref error), pending);
        }

        static void Show(string step, ArrayList messages, byte[] pending)
        {
            // Either messages or pending can be null after a call, and a null is shown as zero.
            Console.WriteLine(step + ": " + (messages == null ? 0 : messages.Count) + " message(s), " + (pending == null ? 0 : pending.Length) + " byte(s) left over");
            if (messages != null)
                foreach (byte[] message in messages)
                    Console.WriteLine("  \"" + Encoding.ASCII.GetString(message) + "\"");
        }
    }
}
