/*
 * Copies one file to another through a chain of asynchronous 32 KB reads and writes on two
 * FileStreams. CopyAsync opens both streams, allocates one shared buffer, starts the first read
 * and returns. Each finished read starts a write of the bytes just read, and each finished write
 * starts the next read, so at most one operation is pending at a time. A zero-byte read ends the
 * chain, and so does any exception from EndRead, EndWrite or BeginWrite; both paths dispose the
 * streams through CopyFileDone.
 */
using System;
using System.IO;

namespace Cyleno.EMS.Core.ClientAPI
{
    internal sealed class AsyncFileCopy
    {
        #region Constants
        private const FileOptions SourceFileOptions = FileOptions.Asynchronous | FileOptions.SequentialScan;
        private const FileOptions DestFileOptions = FileOptions.Asynchronous | FileOptions.SequentialScan;
        private const int FileBufferSize = 32768; // 0x8000, 32Kb
        #endregion
        #region Fields
        string _sourse;
        string _dest;
        #endregion
        #region Ctor
        public AsyncFileCopy(string sourse, string dest)
        {
            _sourse = sourse;
            _dest = dest;
        }
        #endregion
        #region Properties
        FileStream SourseStream { get; set; }
        FileStream DestStream { get; set; }
        byte[] Buffer { get; set; }
        #endregion
        #region Methods
        public void CopyAsync()
        {
            // The source is shared for reading and writing, so other handles to it can stay open.
            // FileMode.Create makes or truncates the destination, and FileShare.None keeps others
            // out of it until the copy disposes it.
            SourseStream = new FileStream(_sourse, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, FileBufferSize, SourceFileOptions);
            DestStream = new FileStream(_dest, FileMode.Create, FileAccess.Write, FileShare.None, FileBufferSize, DestFileOptions);
            // One buffer serves every chunk. This works only because a read never starts before
            // the previous write has ended.
            Buffer = new byte[FileBufferSize];
            BeginCopyChunk();
        }

        private void BeginCopyChunk()
        {
            SourseStream.BeginRead(Buffer, 0, FileBufferSize, new AsyncCallback(SourceFileGotRead), this);
        }

        private void SourceFileGotRead(IAsyncResult ar)
        {
            try
            {
            var state = (AsyncFileCopy)ar.AsyncState;
            var bytesRead = state.SourseStream.EndRead(ar);
            // EndRead returns 0 only at end of file, so the copy finishes here. A short read, such
            // as 100 bytes into the 32768-byte buffer, goes on to write just those 100 bytes.
            if (bytesRead <= 0)
            {
                CopyFileDone();
                return;
            }
            DestStream.BeginWrite(Buffer, 0, bytesRead, new AsyncCallback(DestFileGotWrite), this);
            }
            catch (Exception)
            {
                // The exception is not rethrown, because this runs on a callback thread; the copy
                // stops with both streams closed.
                AbortCopy();
            }
        }

        private void DestFileGotWrite(IAsyncResult ar)
        {
            try
            {
            var state = (AsyncFileCopy)ar.AsyncState;
            state.DestStream.EndWrite(ar);
            BeginCopyChunk();
            }
            catch (Exception)
            {
                AbortCopy();
            }
        }

        private void AbortCopy()
        {
            try
            {
                CopyFileDone();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Both streams are disposed only here, at the end of the file or when a callback fails,
        /// which stops the chain.
        /// </summary>
        private void CopyFileDone()
        {
            Buffer = null;
            var sourse = SourseStream;
            var dest = DestStream;
            SourseStream = null;
            DestStream = null;
            try
            {
                sourse?.Dispose();
            }
            finally
            {
                dest?.Dispose();
            }
        }
        #endregion
    }
}
