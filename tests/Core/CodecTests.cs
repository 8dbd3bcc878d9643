/*
 * Tests decoding of a hand-built protobuf wire stream through ProtoCodec.DecodeDocuments, and a
 * round trip through AesStringCipher with a key shorter than a usual block key. Varint and Field
 * build the bytes the decoder reads, so the test controls every tag and length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App;
using GlyphRendering;
using Xunit;

namespace RastrNet.Tests.Core
{
    public class CodecTests
    {
        static IEnumerable<byte> Varint(ulong v)
        {
            // Seven bits go out per byte, and the high bit marks that more bytes follow. For
            // example, 300 gives 0xAC and then 0x02.
            for (; v >= 128; v >>= 7) yield return (byte)(v | 128);
            yield return (byte)v;
        }

        static IEnumerable<byte> Field(int field, IEnumerable<byte> body)
        {
            var b = body.ToList();
            // Wire type 2 is length-delimited, so the tag is field<<3|2 (field 3 gives 26),
            // followed by the body length and then the body.
            return Varint((ulong)(field << 3 | 2)).Concat(Varint((ulong)b.Count)).Concat(b);
        }

        [Fact]
        public void VectorTile_Uint64IdAndValue_KeepAll64Bits()
        {
            // Field 1 uses wire type 0 and holds 0x10000000005, which needs more than 32 bits. The
            // test fails if the id passes through a 32-bit value.
            var batch = Varint(1 << 3).Concat(Varint(0x10000000005)).Concat(Field(2, new byte[] { 0, 0 }));
            // The key "k" sits in field 3, and field 4 wraps a varint field 5 set to
            // ulong.MaxValue − 1, the largest value a 10-byte varint still has to carry intact.
            var doc = Field(2, batch).Concat(Field(3, new[] { (byte)'k' })).Concat(Field(4, Varint(5 << 3).Concat(Varint(ulong.MaxValue - 1))));
            var page = ProtoCodec.DecodeDocuments(Field(3, doc).ToArray()).Single().Features.Single();
            Assert.Equal(0x10000000005UL, page.Id);
            Assert.Equal(ulong.MaxValue - 1, page.Properties["k"]);
        }

        [Fact]
        public void Cipher_ShortKey_RoundTrips()
        {
            var cipher = new AesStringCipher("short");
            Assert.Equal("текст текст", cipher.Decrypt(cipher.Encrypt("текст текст")));
        }
    }
}
