using System;
using Newtonsoft.Json;

namespace ValdaTec.Models.DCComms
{
  /// <summary>
  /// Contains useful metadata about a remote operation and the remote device's response. 
  /// Have its own unique type so that it can be serialized/deserialized along with an arbitrary payload via the same mechanism
  /// </summary>
  /// <typeparam name="T"></typeparam>
  public class RemoteDcCommandResponse<T> where T : class
  {
    /// <summary>
    /// This came back from the corresponding request
    /// </summary>
    public string RequestId { get; set; }

    /// <summary>
    /// This came back from the corresponding request
    /// </summary>
    public string RequestHost { get; set; }

    /// <summary>
    /// This came back from the corresponding request
    /// </summary>
    public string RequestHostId { get; set; }

    /// <summary>
    /// PLEASE NOTE: This is populated client-side based on folder metadata and thus does not really need to be serialized 
    /// (it takes up several bytes in the written folder attribute)
    /// </summary>
    public string ResponseHost { get; set; }

    /// <summary>
    /// This is populated client-side based on folder metadata and thus does not really need to be serialized 
    /// (it takes up several bytes in the written folder attribute)
    /// </summary>
    public string ResponseHostId { get; set; }

    /// <summary>
    /// The timestamp of when this response object was sent. Used to help determine measure latency
    /// </summary>
    public DateTime? Timestamp { get; set; }

    /// <summary>
    /// This came back from the corresponding request
    /// </summary>
    public RemoteDcCommandOperationCode OpCode { get; set; }

    /// <summary>
    /// This property is for callers to potentially send back data in the response message. 
    /// </summary>
    public T ResponsePayload { get; set; }

    /// <summary>
    /// If this is populated then the remote DC encountered a problem while trying to execute the command
    /// The ResponsePayload property will be blank in this event
    /// </summary>
    public RemoteDcCommandError ErrorPayload { get; set; }

    /// <summary>
    /// This property is primarilly used for perfomance monitoring purposes and should not be serialized as it is filled in by the client, not the remote DC
    /// </summary>
    [JsonIgnore]
    public TimeSpan Duration { get; set; }

    /// <summary>
    /// This property is primarilly used for perfomance monitoring purposes and should not be serialized as it is filled in by the client, not the remote DC
    /// </summary>
    [JsonIgnore]
    public Exception TransportError { get; set; }
  }
}
