/*
 * Declares starting an external program with arguments and returning an int, with events for data
 * received on its error and output streams.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ValdaTec.Abstract
{
    public interface IExternalProcessRunner
    {
        event EventHandler<DataReceivedEventArgs> OnErrorData;
        event EventHandler<DataReceivedEventArgs> OnOutputData;

        /// <summary>
        /// stdInCallback defaults to null and receives a StreamWriter for the process input. noWait
        /// defaults to false, and the CancellationToken is required.
        /// </summary>
        int Execute(string target, 
                    string arguments, 
                    CancellationToken cancelToken,
                    Action<StreamWriter> stdInCallback = null,
                    bool noWait = false);

    }
}
