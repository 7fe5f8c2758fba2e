/*
 * Runs a separate helper process and streams text lines to it over an anonymous pipe: Start
 * launches the process with the pipe's client handle as its only argument, WriteLine writes to the
 * pipe, and Stop closes the pipe and kills the process. Start must run before WriteLine, since the
 * writer exists only after it.
 */
namespace Cyleno.EMS.Common.Logging
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Pipes;

    public sealed class DebugAssistant : IDebugAssistant
    {
        private Process _debugOutputAssistantProcess;
        private AnonymousPipeServerStream _pipeServerStream;
        private StreamWriter _pipeWriter;

        public void Start()
        {
            // Start does nothing while a process is held, so repeated calls keep the running
            // helper.
            if (_debugOutputAssistantProcess == null)
            {
                _debugOutputAssistantProcess = new Process();

                _debugOutputAssistantProcess.StartInfo.FileName = "DebugOutputAssistant.exe";

                // Create the transmission stream for sending the log data to the child process.
                _pipeServerStream = new AnonymousPipeServerStream(PipeDirection.Out,
                    HandleInheritability.Inheritable);

                _pipeServerStream.ReadMode = PipeTransmissionMode.Byte;

                _debugOutputAssistantProcess.StartInfo.Arguments = _pipeServerStream.GetClientHandleAsString();

                _debugOutputAssistantProcess.StartInfo.UseShellExecute = false;
                _debugOutputAssistantProcess.StartInfo.RedirectStandardOutput = false;
                _debugOutputAssistantProcess.StartInfo.RedirectStandardInput = false;
                _debugOutputAssistantProcess.StartInfo.RedirectStandardError = false;
                _debugOutputAssistantProcess.EnableRaisingEvents = false;
                _debugOutputAssistantProcess.Start();
                // The child has inherited the handle by now; releasing the parent's copy leaves
                // the child as the pipe's only reader.
                _pipeServerStream.DisposeLocalCopyOfClientHandle();

                try
                {
                    _pipeWriter = new StreamWriter(_pipeServerStream);
                    // Each line is flushed to the pipe as soon as it is written, without waiting
                    // for the buffer to fill.
                    _pipeWriter.AutoFlush = true;
                }
                catch (IOException e)
                {
                    Console.WriteLine("[SERVER] Error: {0}", e.Message);
                }
            }
        }

        public void Stop()
        {
            if (_debugOutputAssistantProcess != null)
            {
                _pipeServerStream.Dispose();

                var assistantProcess = _debugOutputAssistantProcess;
                _debugOutputAssistantProcess = null;

                // Kill fails when the helper has already exited; such errors are swallowed and the
                // field is already cleared, so a later Start launches a new helper.
                try
                {
                    assistantProcess.Kill();
                    assistantProcess.Close();
                }
                catch
                {
                    // Ignored.
                }
            }
        }

        public void WriteLine(string text)
        {
            _pipeWriter.WriteLine(text);
        }
    }
}
