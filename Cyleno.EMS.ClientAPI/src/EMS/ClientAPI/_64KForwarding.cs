/*
 * Copies one stream into another through a buffer: StreamHelper does it in a single static call,
 * while StreamForwarder keeps a source and buffer and copies on each ForvardTo, optionally asking
 * an IProgressInspector after every chunk whether to go on.
 */
using System;
using System.IO;

namespace Cyleno.EMS.ClientAPI
{
    public static class StreamHelper
    {
        /// <summary>
        /// Each read of _64K or _32K allocates a fresh array of 65536 or 32768 bytes, so callers
        /// never share one.
        /// </summary>
        public static byte[] _64K { get { return new byte[65536]; } }
        public static byte[] _32K { get { return new byte[65536 / 2]; } }

        public static void Forwarding(Stream source, Stream dest, byte[] buffer)
        {
            ThrowHelper.CheckStreamReadable(source);
            ThrowHelper.CheckStreamWritable(dest);

            byte[] bufInf = buffer;
            Int32 size;

            // Read returns 0 only at the end of the source, and only the size bytes just read are
            // written; a 100000-byte source with a 65536-byte buffer goes 65536, then 34464, then
            // stops.
            while ((size = source.Read(bufInf, 0, bufInf.Length)) > 0)
            {
                dest.Write(bufInf, 0, size);
            }
        }

        public static void Forwarding64KBuffer(this Stream source, Stream dest)
        {
            Forwarding(source, dest, _64K);
        }
    }

    public sealed class StreamForwarder
    {
        private Byte[] _buffer;
        private Stream _sourceStream;

        public StreamForwarder(Stream source, Byte[] buff)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            ThrowHelper.CheckStreamReadable(source);
            ThrowHelper.CheckArgumenNotEmptyOrNull(buff, "buff");

            _sourceStream = source;
            _buffer = buff;
        }


        public void ForvardTo(Stream destStream)
        {
            if (destStream == null)
            {
                throw new ArgumentNullException("destStream");
            }
            ThrowHelper.CheckStreamWritable(destStream);

            int size = 0;
            while ((size = _sourceStream.Read(_buffer, 0, _buffer.Length) )> 0)
            {
                destStream.Write(_buffer, 0, size);
            }
        }


        public void ForvardTo(Stream destStream, IProgressInspector inspector)
        {
            int size = 0;
            while ((size = _sourceStream.Read(_buffer, 0, _buffer.Length)) > 0)
            {
                destStream.Write(_buffer, 0, size);
                // The chunk is written before the inspector is asked, so a false answer stops only
                // after that chunk is already in destStream.
                if (!inspector.ReadNextChank(size))
                {
                    //mean cancel
                    break;
                }
            }
        }
    }
}
