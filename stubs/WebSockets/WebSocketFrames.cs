// Stand-in for the third-party WebSocket library WebSockets.Common, which no package registry
// serves: only the members that SocketServer.cs calls. It reads one client frame (RFC 6455) and
// writes one final, unmasked text frame.
using System;
using System.IO;
using System.Text;

namespace WebSockets.Common
{
    public class WebSocketFrame
    {
        public byte[] DecodedPayload { get; private set; }

        public WebSocketFrame(byte[] decodedPayload)
        {
            DecodedPayload = decodedPayload;
        }
    }

    public class WebSocketFrameReader
    {
        public WebSocketFrame Read(Stream stream)
        {
            byte[] header = ReadExactly(stream, 2);
            bool masked = (header[1] & 0x80) != 0;
            long length = header[1] & 0x7F;
            if (length == 126)
            {
                length = ToNumber(ReadExactly(stream, 2));
            }
            else if (length == 127)
            {
                length = ToNumber(ReadExactly(stream, 8));
            }
            byte[] mask = masked ? ReadExactly(stream, 4) : null;
            byte[] payload = ReadExactly(stream, (int)length);
            if (masked)
            {
                for (int i = 0; i < payload.Length; i++)
                {
                    payload[i] ^= mask[i % 4];
                }
            }
            return new WebSocketFrame(payload);
        }

        private static long ToNumber(byte[] bigEndian)
        {
            long number = 0;
            foreach (byte b in bigEndian)
            {
                number = (number << 8) | b;
            }
            return number;
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    throw new EndOfStreamException();
                }
                read += n;
            }
            return buffer;
        }
    }

    public class WebSocketFrameWriter
    {
        private readonly Stream stream;

        // The server only writes unmasked frames (isClient = false).
        public WebSocketFrameWriter(Stream stream, bool isClient)
        {
            // The isClient argument is dropped, so this stub never masks, whereas the library's
            // writer masks the frames it writes when isClient is true.
            this.stream = stream;
        }

        public void WriteText(string text)
        {
            byte[] payload = Encoding.UTF8.GetBytes(text);
            MemoryStream frame = new MemoryStream();
            frame.WriteByte(0x81); // FIN + text
            if (payload.Length < 126)
            {
                frame.WriteByte((byte)payload.Length);
            }
            else if (payload.Length <= ushort.MaxValue)
            {
                frame.WriteByte(126);
                frame.WriteByte((byte)(payload.Length >> 8));
                frame.WriteByte((byte)payload.Length);
            }
            else
            {
                frame.WriteByte(127);
                for (int shift = 56; shift >= 0; shift -= 8)
                {
                    frame.WriteByte((byte)((long)payload.Length >> shift));
                }
            }
            frame.Write(payload, 0, payload.Length);
            byte[] bytes = frame.ToArray();
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
