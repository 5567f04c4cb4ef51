/*
 * xUnit tests for XnbDecoder built on hand-made XNB bytes. Xnb assembles the header and content,
 * StringXnb and IntXnb fill in dictionaries with string or uint keys, and Read parses the result
 * with XNA.ReadXNB_TEXT. The tests check parsing of both key types, compressed writing of edited
 * texts, raw content and xcompress round trips, rejection of malformed input, and the 7-bit number
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using XnbDecoder;

namespace XNADecoder.Tests
{
    public class XnaTests
    {
        /// <summary>
        /// Reader type names exactly as they appear in the type reader list, and as readerData keys
        /// are expected to come back.
        /// </summary>
        const string Dictionary = "Microsoft.Xna.Framework.Content.DictionaryReader`2[[System.String],[System.String]]";
        const string Int32 = "Microsoft.Xna.Framework.Content.Int32Reader";
        const string String = "Microsoft.Xna.Framework.Content.StringReader";

        // An uncompressed XNB: header, the type readers, no shared resources, reader index 1, then the entries.
        static byte[] Xnb(string[] readers, Action<BinaryWriter> entries, byte version = 5, byte sharedResources = 0, byte objectReader = 1)
        {
            // Content is built in its own stream first so that its length is known before the
            // header is written.
            MemoryStream content = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(content);
            bw.Write((byte)readers.Length);
            foreach (var reader in readers)
            {
                bw.Write(reader);                       // 7-bit length, then the name
                // A 4-byte integer zero follows each reader name.
                bw.Write(0);
            }
            bw.Write(sharedResources);
            bw.Write(objectReader);
            entries(bw);

            MemoryStream file = new MemoryStream();
            BinaryWriter fw = new BinaryWriter(file);
            fw.Write("XNBw".ToCharArray());
            fw.Write(version);
            fw.Write((byte)0);
            // The size counts the whole file: 4 magic chars, 1 version byte, 1 flags byte and this
            // 4-byte int make 10, so 50 content bytes give 60.
            fw.Write(10 + (int)content.Length);
            fw.Write(content.ToArray());
            return file.ToArray();
        }

        static byte[] StringXnb(params (string Key, string Value)[] texts) => Xnb(new[] { Dictionary, String }, bw =>
        {
            bw.Write(texts.Length);
            foreach (var text in texts)
            {
                // Each string is prefixed with 2, the 1-based position of StringReader in this
                // reader list.
                bw.Write((byte)2); bw.Write(text.Key);
                bw.Write((byte)2); bw.Write(text.Value);
            }
        });

        static byte[] IntXnb(params (uint Key, string Value)[] texts) => Xnb(new[] { Dictionary, Int32, String }, bw =>
        {
            bw.Write(texts.Length);
            foreach (var text in texts)
            {
                // Keys are raw 4-byte uints with no reader prefix, while values are prefixed with
                // 3, StringReader's position in this list; the parsed texts turn such keys into
                // decimal strings like "390".
                bw.Write(text.Key);
                bw.Write((byte)3); bw.Write(text.Value);
            }
        });

        static XNA.ReadXNB_TEXT Read(byte[] xnb) => new XNA.ReadXNB_TEXT(new BinaryReader(new MemoryStream(xnb)));

        static KeyValuePair<string, string> Pair(string key, string value) => new KeyValuePair<string, string>(key, value);

        [Fact]
        public void ReadsStringDictionary()
        {
            var xnb = Read(StringXnb(("Robin", "Hey @, happy birthday!"), ("Abigail", "생일 축하해, @! $h")));

            // isType reports the key type: "string" here, "int" for IntXnb input.
            Assert.Equal("string", xnb.isType);
            Assert.Equal(new[] { Pair("Robin", "Hey @, happy birthday!"), Pair("Abigail", "생일 축하해, @! $h") }, xnb.texts);
            Assert.Equal(new[] { Dictionary, String }, xnb.readerData.Select(r => r.Key));
        }

        [Fact]
        public void ReadsIntDictionary()
        {
            var xnb = Read(IntXnb((0, "Weeds/0/-1/Basic"), (390, "돌/2/-300/Basic")));

            Assert.Equal("int", xnb.isType);
            Assert.Equal(new[] { Pair("0", "Weeds/0/-1/Basic"), Pair("390", "돌/2/-300/Basic") }, xnb.texts);
            Assert.Equal(new[] { Dictionary, Int32, String }, xnb.readerData.Select(r => r.Key));
        }

        [Fact]
        public void WritesEditedTextsCompressed()
        {
            var cases = new[]
            {
                (Original: StringXnb(("Robin", "Hey"), ("Maru", "Hi")), Edited: StringXnb(("Robin", "안녕하세요, @!"), ("Maru", "Hi"))),
                (Original: IntXnb((16, "Horseradish"), (20, "Leek")), Edited: IntXnb((16, "고추냉이"), (20, "Leek"))),
            };
            foreach (var (original, edited) in cases)
            {
                var xnb = Read(original);
                var expected = Read(edited).texts;
                // Only the first entry's value is replaced, keeping its key, so the result should
                // match the edited file's texts.
                xnb.texts[0] = Pair(xnb.texts[0].Key, expected[0].Value);
                MemoryStream written = new MemoryStream();
                XNA.Compress(new BinaryWriter(written), xnb);
                byte[] file = written.ToArray();

                // The flags byte after version 5 must be 0x81 in the written output, whereas Xnb
                // writes 0 there.
                Assert.Equal(new byte[] { (byte)'X', (byte)'N', (byte)'B', (byte)'w', 5, 0x81 }, file.Take(6));
                Assert.Equal(file.Length, BitConverter.ToInt32(file, 6));
                // Compressed output stores an extra int at offset 10: the uncompressed size, i.e.
                // the edited file minus its 10-byte header.
                Assert.Equal(edited.Length - 10, BitConverter.ToInt32(file, 10));
                Assert.Equal(expected, Read(file).texts);
            }
        }

        [Fact]
        public void CompressedRawContentDecompressesToTheSameBytes()
        {
            // Skipping the 10-byte header leaves just the content bytes, which go through the
            // byte-array overload of Compress.
            byte[] content = StringXnb(("Robin", "Hey")).Skip(10).ToArray();
            MemoryStream written = new MemoryStream();
            XNA.Compress(new BinaryWriter(written), content);

            Assert.Equal(content, XNA.Decompress(new BinaryReader(new MemoryStream(written.ToArray()))));
        }

        [Fact]
        public void XcompressRoundTripsSeveralFramesEndingShort()
        {
            // Each byte is (i*7 + i/256) truncated, e.g. i = 300 gives 2100 + 1 = 2101, stored as
            // 53.
            byte[] data = Enumerable.Range(0, 70001).Select(i => (byte)(i * 7 + i / 256)).ToArray();
            byte[] compressed = xcompress.Compress(data);

            Assert.Equal(data, xcompress.Decompress(compressed, data.Length));
            byte[] buffer = new byte[data.Length];
            // The ref overload fills a preallocated buffer instead of returning a new array.
            xcompress.Decompress(compressed, ref buffer);
            Assert.Equal(data, buffer);
        }

        [Fact]
        public void RejectsWhatIsNoTextXnb()
        {
            byte[] notXnb = StringXnb(("Robin", "Hey"));
            notXnb[0] = (byte)'P';
            // A 14-byte header with flags 0x80 whose four 0xFF bytes at offset 10 read as an Int32
            // of -1.
            byte[] negativeSize = { (byte)'X', (byte)'N', (byte)'B', (byte)'w', 5, 0x80, 14, 0, 0, 0, 0xFF, 0xFF, 0xFF, 0xFF };

            Assert.Throws<Exception>(() => Read(notXnb));
            Assert.Throws<Exception>(() => Read(Xnb(new[] { Dictionary, String }, bw => bw.Write(0), version: 4)));
            Assert.Throws<Exception>(() => Read(negativeSize));
            Assert.Throws<Exception>(() => Read(Xnb(new[] { Dictionary, String }, bw => bw.Write(0), sharedResources: 1)));
            // An unknown reader type surfaces as KeyNotFoundException rather than the general
            // Exception.
            Assert.Throws<KeyNotFoundException>(() => Read(Xnb(new[] { "Microsoft.Xna.Framework.Content.ListReader`1[[System.String]]", String }, bw => bw.Write(0))));
            // Reader index 2 names StringReader instead of the dictionary reader, which must be
            // rejected.
            Assert.Throws<Exception>(() => Read(Xnb(new[] { Dictionary, String }, bw => bw.Write(0), objectReader: 2)));
        }

        [Fact]
        public void SevenBitNumbersRoundTripAcrossByteBoundaries()
        {
            // Each tuple pairs a number with its encoded length: seven bits fit in a byte, so 127
            // takes 1, 128 and 16383 take 2, and 16384 takes 3.
            foreach (var (number, bytes) in new[] { (127, 1), (128, 2), (16383, 2), (16384, 3) })
            {
                MemoryStream ms = new MemoryStream();
                XNA.write7BitEncodedNumber(new BinaryWriter(ms), number);
                Assert.Equal(bytes, ms.Length);
                ms.Position = 0;
                Assert.Equal(number, XNA.consume7BitEncodedNumber(new BinaryReader(ms)));
            }
        }
    }
}
