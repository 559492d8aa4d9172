/*
 * Runs an executable with no window and with stdout and stderr redirected, forwarding each line
 * through the OnOutputData and OnErrorData events. It polls for exit or cancellation while the
 * process runs. Optional stdin is written by a caller callback after reading has begun. It returns
 * the exit code, or int.MinValue when noWait is set or no process was started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ValdaTec.Abstract;

namespace ValdaTec.Concrete
{
    public class ExternalProcessRunner : IExternalProcessRunner
    {
        public event EventHandler<DataReceivedEventArgs> OnErrorData;
        public event EventHandler<DataReceivedEventArgs> OnOutputData;

        /// <summary>
        /// With noWait true, the process is started and its Process object is disposed at once
        /// without waiting; the child keeps running, and int.MinValue is returned.
        /// </summary>
        public int Execute(string target, string arguments,CancellationToken cancelToken,System.Action<StreamWriter>stdInCallback=null,bool noWait=false)
        {
            var psi = new ProcessStartInfo();
            psi.UseShellExecute = false;
            psi.FileName = target;
            psi.Arguments = arguments;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            if (stdInCallback != null)
                psi.RedirectStandardInput = true;

            using (var proc = Process.Start(psi))
            {
                if (!noWait)
                {
                    if (proc != null)
                    {
                        proc.OutputDataReceived += Process_OutputDataReceived;
                        proc.BeginOutputReadLine();

                        proc.ErrorDataReceived += Process_ErrorDataReceived;
                        proc.BeginErrorReadLine();

                        // Input is written only after asynchronous reading has started, so a child
                        // that fills its output pipes while reading input does not stall the
                        // writer.
                        if (stdInCallback != null)
                        {
                            stdInCallback(proc.StandardInput);
                        }

                        try
                        {
                            bool done = false;
                            while (!done)
                            {
                                // Polls every 250 ms, so cancellation is noticed within about that
                                // interval; a killed process counts as finished.
                                done = proc.WaitForExit(250);

                                if (!done && cancelToken.IsCancellationRequested)
                                {
                                    proc.Kill();
                                    done = true;
                                }
                            }

                            // The parameterless wait blocks until the process has ended and the
                            // redirected streams are drained. This ensures the last output lines
                            // are raised before the handlers are detached and before ExitCode is
                            // read; after Kill, it also waits for termination to complete.
                            proc.WaitForExit();
                        }
                        finally
                        {
                            // Runs even if Kill or a wait throws, so the handlers are always
                            // detached from the process.
                            proc.CancelOutputRead();
                            proc.CancelErrorRead();

                            proc.OutputDataReceived -= Process_OutputDataReceived;
                            proc.ErrorDataReceived -= Process_ErrorDataReceived;
                        }

                        return proc.ExitCode;
                    }
                }
            }

            // Sentinel value for noWait and for a null result from Process.Start.
            return int.MinValue;
        }

        private void Process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            OnErrorData?.Invoke(sender, e);
        }

        private void Process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            OnOutputData?.Invoke(sender, e);
        }
    }
}
