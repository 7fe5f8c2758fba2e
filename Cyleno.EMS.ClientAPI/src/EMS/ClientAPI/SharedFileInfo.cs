/*
 * Shares files by moving them into a base directory and tracking each one as a SharedFile.
 * ShareFile moves the file in and returns a descriptor, and the SharedFile constructor registers
 * itself with the service. OpenRead copies the file to a caller's stream until its read count runs
 * out or twenty minutes pass after creation. StopSharing then deletes the file and drops it from
 * the table.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Cyleno.EMS.ClientAPI
{
	public class FileSharingService
	{
		private string m_baseDirPath;

		/// <summary>
		/// Keys are SharedFile instances. Only GetHashCode is overridden, so a lookup finds the
		/// same instance only, not another object for the same path.
		/// </summary>
		private Dictionary<SharedFile, SharedFile> m_table = new Dictionary<SharedFile, SharedFile>();

		public FileSharingService(string baseDirPath)
		{
			this.m_baseDirPath = baseDirPath;
			if (!Directory.Exists(this.m_baseDirPath))
			{
				Directory.CreateDirectory(this.m_baseDirPath);
			}
		}

		public FileDescriptor ShareFile(string filePath, SharedFileOptions options, bool overrideIfExist)
		{
			string filePath2 = Path.Combine(this.m_baseDirPath, Path.GetFileName(filePath));
			// Without overrideIfExist an existing target stays, and File.Move then throws
			// IOException. With it, every tracked entry for that path is dropped first, iterating
			// a copy of the keys because the table changes inside the loop.
			if (File.Exists(filePath2) && overrideIfExist)
			{
				string fullPath2 = Path.GetFullPath(filePath2);
				foreach (SharedFile tracked in new List<SharedFile>(this.m_table.Keys))
				{
					if (string.Equals(tracked.File.FullName, fullPath2, StringComparison.Ordinal))
					{
						this.m_table.Remove(tracked);
					}
				}
				File.Delete(filePath2);
			}
			File.Move(filePath, filePath2);
			SharedFile sharedFile = new SharedFile(filePath2, options, this);
			return sharedFile.ReadOnceDescriptor();
		}

		internal void SuperviseFile(SharedFile file)
		{
			this.m_table.Add(file, file);
		}

		internal void StopSharing(SharedFile file)
		{
			if (!this.m_table.TryGetValue(file, out var value))
			{
				return;
			}
			// The entry is removed whether or not deleting the file succeeds.
			try
			{
				value.File.Delete();
				this.m_table.Remove(value);
			}
			catch (Exception)
			{
				this.m_table.Remove(value);
			}
		}
	}

	public struct SharedFileOptions
	{
		private int MaxReadPolls;

		private int MaxWritePolls;

		internal int ReadPolls
		{
			get
			{
				return this.MaxReadPolls;
			}
			set
			{
				this.MaxReadPolls = value;
			}
		}

		public bool CanRead => this.MaxReadPolls > 0;

		public bool CanWrite => this.MaxWritePolls > 0;

		public SharedFileOptions(int maxReadPolls)
		{
			this.MaxReadPolls = maxReadPolls;
			this.MaxWritePolls = 0;
		}
	}

	public class SharedFile
	{
		internal readonly FileInfo File;

		private SharedFileOptions m_options;

		private FileSharingService m_sharingService;

		private TimeSpan m_liveTime = TimeSpan.FromMinutes(20.0);

		private DateTime m_creationTime = DateTime.UtcNow;

		private bool m_isFileAvaliable = true;

		private List<FileDescriptor> m_descriptors = new List<FileDescriptor>();

		public long Length
		{
			get
			{
				CheckFileAvaliable();
				return this.File.Length;
			}
		}

		public SharedFile(string fullPath, SharedFileOptions options, FileSharingService sharingService)
		{
			if (string.IsNullOrEmpty(fullPath))
			{
				throw new ArgumentNullException("fullPath");
			}
			this.File = new FileInfo(fullPath);
			this.m_options = options;
			sharingService.SuperviseFile(this);
			this.m_sharingService = sharingService;
		}

		public FileDescriptor ReadOnceDescriptor()
		{
			FileDescriptor fileDescriptor = new FileDescriptor(this);
			this.m_descriptors.Add(fileDescriptor);
			return fileDescriptor;
		}

		public void OpenRead(Stream stream)
		{
			// Positive once the twenty-minute lifetime is past: a file created at T and read at
			// T+21 min gives one minute, so sharing stops and the read fails.
			TimeSpan timeSpan = DateTime.UtcNow - m_creationTime.Add(m_liveTime);
			if (timeSpan > TimeSpan.Zero)
			{
				m_sharingService.StopSharing(this);
				m_isFileAvaliable = false;
				throw new InvalidOperationException(Resources.FSSFileNoLongerAvaliable);
			}
			if (m_options.CanRead)
			{
				if (!stream.CanWrite)
				{
					ThrowHelper.ThrowStreamNotWriteble();
				}
				using (FileStream inStream = File.OpenRead())
				{
					StreamHelper.Forwarding64KBuffer(inStream, stream);
				}
				stream.Flush();
				// m_options is a struct field, so the decrement changes it in place. With two
				// allowed reads, the second read brings the count to zero and removes the file.
				if (--m_options.ReadPolls == 0)
				{
					m_isFileAvaliable = false;
					m_sharingService.StopSharing(this);
				}
				return;
			}
			throw new InvalidOperationException(Resources.FSSPoolWasExpired);
		}

		public string Name
		{
			get
			{
				CheckFileAvaliable();
				return File.Name;
			}
		}

		public string FullPath
		{
			get
			{
				CheckFileAvaliable();
				return File.FullName;
			}
		}

		private void CheckFileAvaliable()
		{
			if (!m_isFileAvaliable)
			{
				throw new InvalidOperationException(Resources.FSSNoFileAvaliable);
			}
		}

		public override int GetHashCode()
		{
			return File.FullName.GetHashCode();
		}

		public override string ToString()
		{
			return File.FullName;
		}
	}
}
