using System;
using System.Collections.Generic;
using System.Linq;

namespace ValdaTec.Models.DCComms
{
  /// <summary>
  /// Built by exactly one of the two constructors. When TransportError is set, ResultItems is null,
  /// so check TransportError first.
  /// </summary>
  public class BroadcastActionResult<T>
    where T : class
  {
    public BroadcastActionResult(TimeSpan duration, IEnumerable<RemoteDcCommandResponse<T>> resultItems)
    {
      Duration = duration;
      // ToArray snapshots the sequence, so later changes to the source do not show here. A null
      // sequence throws.
      ResultItems = resultItems.ToArray();
    }

    public BroadcastActionResult(TimeSpan duration, Exception transportError)
    {
      Duration = duration;
      TransportError = transportError;
    }

    /// <summary>
    /// The amount of time spent broadcasting and collecting results from remote DCs
    /// </summary>
    public TimeSpan Duration { get; }

    /// <summary>
    /// If populated, then the transport itself was not able to complete without an error. 
    /// This might be the result of a networking operation for example where no replies were received even though multiple requests did arrive
    /// In such a case the editing attempt should be abandoned or retried as the replication state is unknown
    /// </summary>
    public Exception TransportError { get; }

    /// <summary>
    /// If <see cref="TransportError"/> is NULL
    /// Contains all response messages returned from remote DCs, whether they had an error or not
    /// </summary>
    public IReadOnlyList<RemoteDcCommandResponse<T>> ResultItems { get; }
  }
}
