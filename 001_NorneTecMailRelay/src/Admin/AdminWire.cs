using System;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace NorneTec.MailRelay.Admin
{
    /// <summary>
    /// Admin pipe framing: a 4-byte little-endian length, then a UTF-8 JSON body
    /// (DataContractJsonSerializer; dictionaries as plain JSON objects).
    /// </summary>
    public static class AdminWire
    {
        /// <summary>The largest body accepted; the length is read before the caller is authorised.</summary>
        public const int MaxLength = 64 * 1024 * 1024;

        internal static readonly DataContractJsonSerializerSettings Settings = new DataContractJsonSerializerSettings
        {
            UseSimpleDictionaryFormat = true
        };

        public static int ReadLength(Stream s)
        {
            var prefix = new byte[4];
            s.ReadExactly(prefix, 0, 4);
            int len = BinaryPrimitives.ReadInt32LittleEndian(prefix);
            if (len < 1 || len > MaxLength) throw new InvalidDataException("Invalid admin message length: " + len + ".");
            return len;
        }

        public static T ReadBody<T>(Stream s, int length)
        {
            var body = new byte[length];
            s.ReadExactly(body, 0, length);
            using (var ms = new MemoryStream(body))
                return (T)new DataContractJsonSerializer(typeof(T), Settings).ReadObject(ms);
        }

        public static T Read<T>(Stream s) => ReadBody<T>(s, ReadLength(s));

        public static void Write<T>(Stream s, T value)
        {
            byte[] body = Serialize(value);
            var frame = new byte[4 + body.Length];
            BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
            Buffer.BlockCopy(body, 0, frame, 4, body.Length);
            // One write, so a message-mode pipe carries the frame as a single message.
            s.Write(frame, 0, frame.Length);
            s.Flush();
        }

        public static byte[] Serialize<T>(T value)
        {
            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T), Settings).WriteObject(ms, value);
                return ms.ToArray();
            }
        }
    }

    public static class AdminData
    {
        /// <summary>Reads a JSON payload of AdminResponse.Data; null or blank gives default(T).</summary>
        public static T Parse<T>(string data)
        {
            if (string.IsNullOrWhiteSpace(data)) return default(T);
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(data)))
                return (T)new DataContractJsonSerializer(typeof(T), AdminWire.Settings).ReadObject(ms);
        }
    }
}
