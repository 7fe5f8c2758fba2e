using System;
using System.IO;

namespace Cyleno.EMS.Core.ClientAPI
{
    /// <summary>
    /// Контекст запущеной в данный момент задачи
    /// </summary>
    public sealed class JobEnviroment : IDisposable
    {
        private DirectoryInfo _workingDirectory;
        private IMagucNumber _jobUniqueNumber;
        private bool _disposed;

        /// <summary>
        /// Инициализация контекста задачи
        /// </summary>
        /// <param name="workDir">рабочая папка</param>
        /// <param name="uniqueNumber">уникальный номер</param>
        public JobEnviroment(DirectoryInfo workDir, IMagucNumber uniqueNumber)
        {
            if (workDir == null)
            {
                throw new ArgumentNullException("workDir");
            }
            if (uniqueNumber == null)
            {
                throw new ArgumentNullException("uniqueNumber");
            }
            if (!workDir.Exists)
            {
                workDir.Create();
            }
            _workingDirectory = workDir;
            _jobUniqueNumber = uniqueNumber;
        }

        /// <summary>
        /// Уникальный номер операции (номер операции)
        /// </summary>
        public IMagucNumber JobUniqueNumber
        {
            get
            {
                return _jobUniqueNumber;
            }
        }

        /// <summary>
        /// Полный путь к рабочей директории частной задачи
        /// </summary>
        public string WorkDirFullPath
        {
            get
            {
                // After disposal the field is null and this throws NullReferenceException.
                return _workingDirectory.FullName;
            }
        }

        /// <summary>
        /// Освобождение ресурсов
        /// </summary>
        ~JobEnviroment()
        {
            // Nothing may escape the finalizer thread: a folder still in use stays on disk.
            try
            {
                Dispose(false);
            }
            catch (Exception) { }
        }

        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // The flag is set before releasing anything, so a second Dispose or the finalizer
                // never repeats Free, even if Free threw.
                _disposed = true;
                if (disposing)
                {
                    // The finalizer is suppressed only on explicit Dispose; otherwise the
                    // finalizer thread deletes the folder, and the number is released by its own
                    // finalizer.
                    GC.SuppressFinalize(this);
                }
                else
                {
                    _jobUniqueNumber = null;
                }
                Free();
            }
        }

        /// <summary>
        /// Методом "Free" происходит освобождение используемых ресурсов
        /// </summary>
        public void Dispose()
        {
            // Exceptions from releasing the number or deleting the folder are swallowed, so the
            // folder may stay on disk.
            try
            {
                Dispose(true);
            }
            catch (Exception) { }
        }

        private void Free()
        {
            IMagucNumber magucNumber = _jobUniqueNumber;
            _jobUniqueNumber = null;
            if (magucNumber != null)
            {
                magucNumber.Dispose();
            }

            DirectoryInfo di = _workingDirectory;
            _workingDirectory = null;
            if (di != null)
            {
                // Refresh drops the cached Exists state, since the folder may have been removed
                // since construction.
                di.Refresh();
                if (di.Exists)
                {
                    di.Delete(true);
                }
            }
        }
    }
}
