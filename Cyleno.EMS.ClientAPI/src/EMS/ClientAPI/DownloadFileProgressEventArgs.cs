/*
 * Tracks download progress. Each chunk read through IProgressInspector adds to the byte count,
 * recomputes the whole percent, traces it and calls the callback given at construction. That
 * callback may set Cancel to stop the transfer.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace Cyleno.EMS.ClientAPI
{
	public sealed class DownloadFileProgressEventArgs : EventArgs, IProgressInspector
	{
		private bool m_canceled;

		private int m_completePrs;

		private long m_fileSizeInBytes;

		private long m_bytesTransferred;

		private Action<DownloadFileProgressEventArgs> ReportProgress;

		public DownloadFileProgressEventArgs(long fileSizeInBytes, Action<DownloadFileProgressEventArgs> reportProgress)
		{
			if (fileSizeInBytes <= 0L)
			{
				ThrowHelper.ThrowArgumentMustBeGreaterThanZero(fileSizeInBytes, "fileSizeInBytes");
			}
			if (reportProgress == null)
			{
				throw new ArgumentNullException("reportProgress");
			}
			this.m_fileSizeInBytes = fileSizeInBytes;
			this.ReportProgress = reportProgress;
		}

		public long BytesTransferred => this.m_bytesTransferred;

		public bool Cancel
		{
			get
			{
				return this.m_canceled;
			}
			set
			{
				this.m_canceled = value;
			}
		}

		public int CompletePercent
		{
			get
			{
				return this.m_completePrs;
			}
			internal set
			{
				this.m_completePrs = value;
			}
		}

		bool IProgressInspector.ReadNextChank(int chankSize)
		{
			this.m_bytesTransferred += chankSize;
			// Multiplying before dividing keeps integer precision: 250 of 1000 bytes gives
			// 250*100/1000 = 25. The size was checked above zero, so this never divides by zero.
			this.CompletePercent = (int)(this.m_bytesTransferred * 100 / this.m_fileSizeInBytes);
			Trace.WriteLine(string.Concat((object)this.CompletePercent, (object)"%"), typeof(DownloadFileProgressEventArgs).FullName);
			this.ReportProgress(this);
			// Returning false tells the reader to stop after this chunk.
			return !this.Cancel;
		}
	}
}
