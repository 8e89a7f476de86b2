// BER pieces of the LDAPv3 messages that a simple bind needs; shared by the LDAP client stand-in
// (stubs/DirectoryServices.Protocols) and the directory stand-in (stubs/LdapDirectory).
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace System.DirectoryServices.Protocols
{
    internal static class Ber
    {
        public const byte Sequence = 0x30;
        public const byte Integer = 0x02;
        public const byte Enumerated = 0x0A;
        public const byte OctetString = 0x04;
        public const byte BindRequest = 0x60;
        public const byte BindResponse = 0x61;
        public const byte SimpleAuthentication = 0x80;

        /// <summary>One element: its tag, its length and its content (the children written one after another).</summary>
        public static byte[] Element(byte tag, params byte[][] children)
        {
            MemoryStream content = new MemoryStream();
            foreach (byte[] child in children)
            {
                content.Write(child, 0, child.Length);
            }
            MemoryStream element = new MemoryStream();
            element.WriteByte(tag);
            int length = (int)content.Length;
            if (length < 0x80)
            {
                element.WriteByte((byte)length);
            }
            else
            {
                List<byte> bytes = new List<byte>();
                for (int rest = length; rest > 0; rest >>= 8)
                {
                    bytes.Insert(0, (byte)rest);
                }
                element.WriteByte((byte)(0x80 | bytes.Count));
                element.Write(bytes.ToArray(), 0, bytes.Count);
            }
            content.WriteTo(element);
            return element.ToArray();
        }

        /// <summary>A non-negative INTEGER or ENUMERATED.</summary>
        public static byte[] Number(byte tag, int value)
        {
            List<byte> bytes = new List<byte>();
            do
            {
                bytes.Insert(0, (byte)value);
                value >>= 8;
            }
            while (value > 0 || bytes[0] >= 0x80);
            return Element(tag, bytes.ToArray());
        }

        public static byte[] Text(byte tag, string value)
        {
            return Element(tag, Encoding.UTF8.GetBytes(value ?? string.Empty));
        }

        /// <summary>Reads one element from the stream; false when the stream ends before it.</summary>
        public static bool Read(Stream stream, out byte tag, out byte[] content)
        {
            tag = 0;
            content = null;
            int first = stream.ReadByte();
            int length = stream.ReadByte();
            if (first < 0 || length < 0)
            {
                return false;
            }
            tag = (byte)first;
            if (length >= 0x80)
            {
                int count = length & 0x7F;
                length = 0;
                for (int i = 0; i < count; i++)
                {
                    int b = stream.ReadByte();
                    if (b < 0 || length > 0xFFFFFF)
                    {
                        return false;
                    }
                    length = (length << 8) | b;
                }
            }
            content = new byte[length];
            for (int read = 0; read < length;)
            {
                int n = stream.Read(content, read, length - read);
                if (n <= 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        /// <summary>The elements one after another inside a content, as (tag, content) pairs.</summary>
        public static List<KeyValuePair<byte, byte[]>> Children(byte[] content)
        {
            List<KeyValuePair<byte, byte[]>> children = new List<KeyValuePair<byte, byte[]>>();
            MemoryStream stream = new MemoryStream(content);
            byte tag;
            byte[] child;
            while (Read(stream, out tag, out child))
            {
                children.Add(new KeyValuePair<byte, byte[]>(tag, child));
            }
            return children;
        }

        public static int ToNumber(byte[] content)
        {
            int value = 0;
            foreach (byte b in content)
            {
                value = (value << 8) | b;
            }
            return value;
        }
    }
}
