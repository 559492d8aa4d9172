/*
 * Carries a progress snapshot of a remote operation: the host list, the responses completed so far
 * and the current request.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ValdaTec.Models.DCComms;

namespace ValdaTec.Models.Events
{
  public class RemoteOperationProgressEventArgs<TRequest, TResponse> : EventArgs
    where TRequest : class
    where TResponse : class
  {
    public RemoteOperationProgressEventArgs(IEnumerable<string> hosts, IEnumerable<RemoteDcCommandResponse<TResponse>> completed, RemoteDcCommandRequest<TRequest> current)
    {
      // ToArray copies both sequences, so later changes to the caller's collections do not alter
      // this event.
      Hosts = hosts.ToArray();
      Completed = completed.ToArray();
      Current = current;
    }

    public IReadOnlyList<string> Hosts { get; }
    public IReadOnlyList<RemoteDcCommandResponse<TResponse>> Completed { get; }
    public RemoteDcCommandRequest<TRequest> Current { get; }
  }
}
