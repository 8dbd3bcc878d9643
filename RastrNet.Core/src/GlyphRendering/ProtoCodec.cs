/*
 * Decodes protobuf bytes by hand into Document objects. DecodeDocuments reads each top-level
 * field-3 message. ReadDocument collects a name, an extent, batches and shared key and value
 * tables, and ReadBatch reads each batch's id, tag indices, type and packed geometry. Once a
 * document is fully read, each batch's tag pairs are resolved against the tables into Properties,
 * and DecodeSpans turns the geometry commands into point lists in Parts. Unknown fields are
 * skipped by wire type, and all readers advance one shared MemoryStream position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using App;

namespace GlyphRendering
{
    /// <summary>Разбор protobuf-данных: документы, их пакеты, атрибуты и геометрия.</summary>
    public static class ProtoCodec
    {
        /// <summary>
        /// An empty array gives an empty list. A truncated varint throws EndOfStreamException, and
        /// a length past the end of the buffer throws InvalidDataException. Each document is
        /// decoded from its own copied chunk.
        /// </summary>
        public static List<Document> DecodeDocuments(byte[] data)
        {
            var documents = new List<Document>();
            using (var stream = new MemoryStream(data))
            {
                while (stream.Position < stream.Length)
                {
                    int tag = ReadVarint(stream);
                    // The field number sits above the 3 low bits of wire type. For example, tag 26
                    // is field 3 with wire type 2.
                    int field = tag >> 3;
                    int wireType = tag & 7;
                    if (field == 3 && wireType == 2)
                    {
                        int length = ReadLength(stream);
                        byte[] chunk = new byte[length];
                        stream.Read(chunk, 0, length);
                        documents.Add(ReadDocument(chunk));
                    }
                    else
                    {
                        SkipField(stream, wireType);
                    }
                }
                return documents;
            }
        }

        /// <summary>
        /// Keys and values are stored in order of appearance because batch tags refer to them by
        /// position. Tags are resolved only after the whole message is read, so field order does
        /// not matter.
        /// </summary>
        private static Document ReadDocument(byte[] data)
        {
            var document = new Document();
            var keys = new List<string>();
            var values = new List<object>();
            var batches = new List<RequestBatch>();
            using (var stream = new MemoryStream(data))
            {
                while (stream.Position < stream.Length)
                {
                    int tag = ReadVarint(stream);
                    int field = tag >> 3;
                    int wireType = tag & 7;
                    switch (field)
                    {
                        case 1:
                            document.Name = ReadString(stream);
                            break;
                        case 2:
                            {
                                int length = ReadLength(stream);
                                byte[] chunk = new byte[length];
                                stream.Read(chunk, 0, length);
                                batches.Add(ReadBatch(chunk));
                                break;
                            }
                        case 3:
                            keys.Add(ReadString(stream));
                            break;
                        case 4:
                            {
                                int length = ReadLength(stream);
                                byte[] chunk = new byte[length];
                                stream.Read(chunk, 0, length);
                                values.Add(ReadValue(chunk));
                                break;
                            }
                        case 5:
                            // Extent keeps its default of 4096 when field 5 is absent.
                            document.Extent = ReadVarint(stream);
                            break;
                        default:
                            SkipField(stream, wireType);
                            break;
                    }
                }

                foreach (var batch in batches)
                {
                    // Tags alternate key index and value index. For example, [0,2,1,0] sets
                    // Properties[keys[0]] = values[2] and Properties[keys[1]] = values[0]. A
                    // trailing odd index or an out-of-range index is ignored, and a repeated key
                    // keeps the last value.
                    for (int i = 0; i + 1 < batch.Tags.Count; i += 2)
                    {
                        int keyIndex = batch.Tags[i];
                        int valueIndex = batch.Tags[i + 1];
                        if (keyIndex >= 0 && valueIndex >= 0 && keyIndex < keys.Count && valueIndex < values.Count)
                            batch.Properties[keys[keyIndex]] = values[valueIndex];
                    }
                    DecodeSpans(batch);
                }
                document.Features = batches;
                return document;
            }
        }

        private static RequestBatch ReadBatch(byte[] data)
        {
            var batch = new RequestBatch();
            using (var stream = new MemoryStream(data))
            {
                while (stream.Position < stream.Length)
                {
                    int tag = ReadVarint(stream);
                    int field = tag >> 3;
                    int wireType = tag & 7;
                    switch (field)
                    {
                        case 1:
                            batch.Id = ReadVarint64(stream);
                            break;
                        case 2:
                            batch.Tags = ReadPacked(stream);
                            break;
                        case 3:
                            batch.GeometryType = (ZoomLevel)ReadVarint(stream);
                            break;
                        case 4:
                            batch.Geometry = ReadPacked(stream);
                            break;
                        default:
                            SkipField(stream, wireType);
                            break;
                    }
                }
                return batch;
            }
        }

        /// <summary>
        /// Returns the first recognised field boxed as a string, float, double, int, ulong,
        /// zigzag-decoded int or bool. Unknown fields are skipped, and a message without a
        /// recognised field gives null.
        /// </summary>
        private static object ReadValue(byte[] data)
        {
            using (var stream = new MemoryStream(data))
            {
                while (stream.Position < stream.Length)
                {
                    int tag = ReadVarint(stream);
                    int field = tag >> 3;
                    int wireType = tag & 7;
                    switch (field)
                    {
                        case 1: return ReadString(stream);
                        case 2: return ReadFloat(stream);
                        case 3: return ReadDouble(stream);
                        case 4: return ReadVarint(stream);
                        case 5: return ReadVarint64(stream);
                        case 6: return ZigZag(ReadVarint(stream));
                        case 7: return ReadVarint(stream) != 0;
                    }
                    SkipField(stream, wireType);
                }
                return null;
            }
        }

        /// <summary>Команды геометрии: 1 — начало участка, 2 — продолжение, 7 — замыкание.</summary>
        private static void DecodeSpans(RequestBatch batch)
        {
            if (batch.Geometry == null) return;
            // The cursor x,y carries over across commands and parts, so each coordinate is a delta
            // from the previous point.
            int x = 0;
            int y = 0;
            int pos = 0;
            while (pos < batch.Geometry.Count)
            {
                // The low 3 bits hold the operation and the bits above hold a repeat count. For
                // example, 9 is op 1 with count 1, 18 is op 2 with count 2, and 15 is op 7 with
                // count 1.
                int command = batch.Geometry[pos++];
                int op = command & 7;
                int count = command >> 3;
                if (op == 1)
                {
                    // Each move starts a new part. For example, [9,50,34,18,0,2,2,0] moves to
                    // (25,17) and then adds (25,18) and (26,18), which gives one part of three
                    // points.
                    for (int i = 0; i < count; i++)
                    {
                        // A pair cut short ends this command's loop instead of reading past the
                        // list.
                        if (pos + 1 >= batch.Geometry.Count) break;
                        x += ZigZag(batch.Geometry[pos++]);
                        y += ZigZag(batch.Geometry[pos++]);
                        batch.Parts.Add(new List<(int, int)> { (x, y) });
                    }
                }
                else if (op == 2)
                {
                    for (int i = 0; i < count; i++)
                    {
                        if (pos + 1 >= batch.Geometry.Count) break;
                        x += ZigZag(batch.Geometry[pos++]);
                        y += ZigZag(batch.Geometry[pos++]);
                        // Line points that come before any move still shift the cursor but are not
                        // stored.
                        if (batch.Parts.Count > 0)
                            batch.Parts[batch.Parts.Count - 1].Add((x, y));
                    }
                }
                else if (op == 7 && batch.Parts.Count > 0 && batch.Parts[batch.Parts.Count - 1].Count > 0)
                {
                    var last = batch.Parts[batch.Parts.Count - 1];
                    last.Add(last[0]);
                }
            }
        }

        /// <summary>
        /// Converts the zigzag form back to a signed value: 0→0, 1→-1, 2→1, 3→-2. For example, 3
        /// gives (3&gt;&gt;1) ^ -1 = -2.
        /// </summary>
        private static int ZigZag(int value)
        {
            return (value >> 1) ^ -(value & 1);
        }

        /// <summary>
        /// Reads varints until the position reaches the end of the length-prefixed span; a zero
        /// length gives an empty list.
        /// </summary>
        private static List<int> ReadPacked(MemoryStream stream)
        {
            int length = ReadLength(stream);
            long end = stream.Position + length;
            var result = new List<int>();
            while (stream.Position < end)
                result.Add(ReadVarint(stream));
            return result;
        }

        /// <summary>
        /// Each byte contributes its low 7 bits, lowest group first, and a set high bit means
        /// another byte follows. For example, 0xAC 0x02 gives 44 + 2·128 = 300.
        /// </summary>
        private static int ReadVarint(MemoryStream stream)
        {
            int result = 0;
            int shift = 0;
            while (true)
            {
                int b = stream.ReadByte();
                if (b < 0) throw new EndOfStreamException();
                result |= (b & 127) << shift;
                if ((b & 128) == 0) break;
                shift += 7;
            }
            return result;
        }

        /// <summary>The same base-128 reading into 64 bits, for uint64 fields.</summary>
        private static ulong ReadVarint64(MemoryStream stream)
        {
            ulong result = 0;
            int shift = 0;
            while (true)
            {
                int b = stream.ReadByte();
                if (b < 0) throw new EndOfStreamException();
                result |= (ulong)(b & 127) << shift;
                if ((b & 128) == 0) break;
                shift += 7;
            }
            return result;
        }

        /// <summary>
        /// Rejects a negative length and any length longer than the bytes remaining, so callers can
        /// size buffers from the result.
        /// </summary>
        private static int ReadLength(MemoryStream stream)
        {
            int length = ReadVarint(stream);
            if (length < 0 || length > stream.Length - stream.Position)
                throw new InvalidDataException();
            return length;
        }

        private static string ReadString(MemoryStream stream)
        {
            int length = ReadLength(stream);
            byte[] buffer = new byte[length];
            stream.Read(buffer, 0, length);
            return Encoding.UTF8.GetString(buffer);
        }

        private static float ReadFloat(MemoryStream stream)
        {
            byte[] buffer = new byte[4];
            stream.Read(buffer, 0, 4);
            return BitConverter.ToSingle(buffer, 0);
        }

        private static double ReadDouble(MemoryStream stream)
        {
            byte[] buffer = new byte[8];
            stream.Read(buffer, 0, 8);
            return BitConverter.ToDouble(buffer, 0);
        }

        /// <summary>
        /// Skips a varint, 8 fixed bytes, 4 fixed bytes, or a checked length and its bytes,
        /// depending on the wire type. Wire types 3, 4 and any other value move nothing.
        /// </summary>
        private static void SkipField(MemoryStream stream, int wireType)
        {
            switch (wireType)
            {
                case 0:
                    ReadVarint(stream);
                    break;
                case 1:
                    stream.Seek(8L, SeekOrigin.Current);
                    break;
                case 2:
                    int length = ReadLength(stream);
                    stream.Seek(length, SeekOrigin.Current);
                    break;
                case 5:
                    stream.Seek(4L, SeekOrigin.Current);
                    break;
            }
        }
    }
}
