/*
 * Frames an object for a byte stream and reads it back. write builds the header and the
 * BinaryFormatter payload in memory and sends them with one Write. read takes the 12-byte header,
 * then exactly the announced number of payload bytes, and deserializes them. NamedPipe.Receive
 * calls read.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace ixtaNex.Ipc
{
    /// <summary>
    /// One message on a pipe: a type, a flags word and a serializable payload. On the wire it is
    /// the type, the flags and the payload length (Int32 each) followed by the payload as
    /// BinaryFormatter writes it.
    /// </summary>
    public class IpcPacket
    {
        private const int HEADER_SIZE = 12;

        private readonly int _type;
        private readonly int _flags;
        private readonly object _payload;

        public IpcPacket(int type, int flags, object payload)
        {
            _type = type;
            _flags = flags;
            _payload = payload;
        }

        public object getPayload()
        {
            return _payload;
        }

        public static IpcPacket receive(IpcPipe pipe)
        {
            return pipe.Receive();
        }

        internal void write(Stream stream)
        {
            using (MemoryStream frame = new MemoryStream())
            {
                BinaryWriter writer = new BinaryWriter(frame);
                writer.Write(_type);
                writer.Write(_flags);
                // Placeholder for the payload length, overwritten once the payload size is known.
                writer.Write(0);
                new BinaryFormatter().Serialize(frame, _payload);
                // Back-patches the length at offset 8. For example, a 200-byte payload gives
                // frame.Length 212 and a length field of 200.
                frame.Position = 8;
                writer.Write((int)frame.Length - HEADER_SIZE);
                // GetBuffer can be larger than the data, so only frame.Length bytes are written.
                stream.Write(frame.GetBuffer(), 0, (int)frame.Length);
                stream.Flush();
            }
        }

        internal static IpcPacket read(Stream stream)
        {
            byte[] header = readFully(stream, HEADER_SIZE);
            // The header fields are read at offsets 0, 4 and 8, in the order write put them.
            int length = BitConverter.ToInt32(header, 8);
            using (MemoryStream body = new MemoryStream(readFully(stream, length)))
            {
                return new IpcPacket(BitConverter.ToInt32(header, 0), BitConverter.ToInt32(header, 4),
                    new BinaryFormatter().Deserialize(body));
            }
        }

        private static byte[] readFully(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            // Read can return fewer bytes than asked, so this loops. A return of 0 means the other
            // end closed, and the exception reports how many bytes had arrived.
            for (int read = 0; read < count; )
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    throw new EndOfStreamException("Pipe closed after " + read + " of " + count + " bytes");
                read += n;
            }
            return buffer;
        }
    }
}
