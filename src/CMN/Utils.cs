/*
 * Serialises values, lists of values and Records to bytes and back, and wraps GZip and AES
 * helpers. A list is an Int32 count followed by that many tagged values, and a Record is packed as
 * such a list and rebuilt pair by pair. Write and Read agree only through their shared tag
 * numbers. The record readers turn any malformed input into a false return instead of an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace CMN
{
    public static class Utils
    {
        // the binary form of typed values: a type byte, then the value
        private static void Write(BinaryWriter writer, object value)
        {
            // Tags 0 to 17 here must match the cases in Read; a new type needs the same tag in
            // both.
            switch (value)
            {
                case null: writer.Write((byte)0); break;
                case bool v: writer.Write((byte)1); writer.Write(v); break;
                case byte v: writer.Write((byte)2); writer.Write(v); break;
                case sbyte v: writer.Write((byte)3); writer.Write(v); break;
                case short v: writer.Write((byte)4); writer.Write(v); break;
                case ushort v: writer.Write((byte)5); writer.Write(v); break;
                case int v: writer.Write((byte)6); writer.Write(v); break;
                case uint v: writer.Write((byte)7); writer.Write(v); break;
                case long v: writer.Write((byte)8); writer.Write(v); break;
                case ulong v: writer.Write((byte)9); writer.Write(v); break;
                case float v: writer.Write((byte)10); writer.Write(v); break;
                case double v: writer.Write((byte)11); writer.Write(v); break;
                case decimal v: writer.Write((byte)12); writer.Write(v); break;
                case string v: writer.Write((byte)13); writer.Write(v); break;
                // ToBinary keeps the DateTimeKind with the ticks, and FromBinary in Read restores
                // it.
                case DateTime v: writer.Write((byte)14); writer.Write(v.ToBinary()); break;
                case DTime v: writer.Write((byte)15); writer.Write(v.Value.ToBinary()); break;
                case TimeSpan v: writer.Write((byte)16); writer.Write(v.Ticks); break;
                // The length prefix tells Read how many bytes belong to the array.
                case byte[] v: writer.Write((byte)17); writer.Write(v.Length); writer.Write(v); break;
                // Any other type, such as a char or a boxed enum, throws.
                default: throw new ArgumentException("Cannot pack a value of type " + value.GetType());
            }
        }

        private static object Read(BinaryReader reader)
        {
            byte type = reader.ReadByte();
            switch (type)
            {
                case 0: return null;
                case 1: return reader.ReadBoolean();
                case 2: return reader.ReadByte();
                case 3: return reader.ReadSByte();
                case 4: return reader.ReadInt16();
                case 5: return reader.ReadUInt16();
                case 6: return reader.ReadInt32();
                case 7: return reader.ReadUInt32();
                case 8: return reader.ReadInt64();
                case 9: return reader.ReadUInt64();
                case 10: return reader.ReadSingle();
                case 11: return reader.ReadDouble();
                case 12: return reader.ReadDecimal();
                case 13: return reader.ReadString();
                case 14: return DateTime.FromBinary(reader.ReadInt64());
                case 15: return new DTime(DateTime.FromBinary(reader.ReadInt64()));
                case 16: return new TimeSpan(reader.ReadInt64());
                case 17:
                    int length = reader.ReadInt32();
                    byte[] bytes = reader.ReadBytes(length);
                    // ReadBytes returns fewer bytes at the end of the stream instead of throwing,
                    // so a short array means truncated data.
                    if (bytes.Length != length) throw new EndOfStreamException();
                    return bytes;
                default: throw new InvalidDataException("Unknown packed type " + type);
            }
        }

        public static byte[] PackTypedObject(object value)
        {
            MemoryStream data = new MemoryStream();
            // Disposing the writer flushes it; ToArray still works on the closed MemoryStream.
            using (BinaryWriter writer = new BinaryWriter(data))
                Write(writer, value);
            return data.ToArray();
        }

        public static object UnpackTypeObject(byte[] data)
        {
            // Null or empty input reads as null, the same result as a packed null value.
            if (data == null || data.Length == 0) return null;
            using (BinaryReader reader = new BinaryReader(new MemoryStream(data)))
                return Read(reader);
        }

        public static byte[] PackTypeObjectList(object[] values)
        {
            MemoryStream data = new MemoryStream();
            using (BinaryWriter writer = new BinaryWriter(data))
            {
                // A null array throws here; an empty one packs to just the four-byte count.
                writer.Write(values.Length);
                foreach (object value in values)
                    Write(writer, value);
            }
            return data.ToArray();
        }

        public static object[] UnpackTypeObjectList(byte[] data)
        {
            if (data == null || data.Length == 0) return null;
            using (BinaryReader reader = new BinaryReader(new MemoryStream(data)))
            {
                int count = reader.ReadInt32();
                // Each packed value takes at least one byte, so a count above the data length,
                // e.g. 1000 for 20 bytes, is rejected before allocating.
                if (count < 0 || count > data.Length) throw new InvalidDataException("Not a packed list");
                object[] values = new object[count];
                for (int i = 0; i < count; i++)
                    values[i] = Read(reader);
                return values;
            }
        }

        // name, value, name, value...
        public static byte[] PackRecord(Record record)
        {
            List<object> values = new List<object>();
            foreach (KeyValuePair<string, object> pair in record)
            {
                values.Add(pair.Key);
                values.Add(pair.Value);
            }
            return PackTypeObjectList(values.ToArray());
        }

        public static bool UnpackRecord(Record into, byte[] data)
        {
            try
            {
                object[] values = UnpackTypeObjectList(data);
                // An odd count cannot be name and value pairs; null covers empty input.
                if (values == null || values.Length % 2 != 0) return false;
                for (int i = 0; i < values.Length; i += 2)
                    into[(string)values[i]] = values[i + 1];
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool UnpackRecord<T>(out T record, byte[] data) where T : Record, new()
        {
            // record is a fresh T even when false is returned, possibly holding only part of the
            // data.
            record = new T();
            return UnpackRecord(record, data);
        }

        public static byte[] GZipCompress(byte[] data)
        {
            MemoryStream output = new MemoryStream();
            // The GZip stream must be disposed before ToArray so its last block and trailer reach
            // output.
            using (GZipStream zip = new GZipStream(output, CompressionMode.Compress))
                zip.Write(data, 0, data.Length);
            return output.ToArray();
        }

        public static byte[] GZipDecompress(byte[] data)
        {
            MemoryStream output = new MemoryStream();
            using (GZipStream zip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
                zip.CopyTo(output);
            return output.ToArray();
        }

        public static byte[] Encrypt(byte[] data, byte[] key16, byte[] key32)
        {
            return global::Utils.Pack.Encrypt(data, key16, key32, PaddingMode.PKCS7);
        }

        public static byte[] Decrypt(byte[] data, byte[] key16, byte[] key32)
        {
            // Key and IV roles match Encrypt, and the default Aes padding is PKCS7, the same as
            // Encrypt passes.
            using (Aes aes = Aes.Create())
            using (ICryptoTransform decryptor = aes.CreateDecryptor(key32, key16))
                return decryptor.TransformFinalBlock(data, 0, data.Length);
        }
    }
}
