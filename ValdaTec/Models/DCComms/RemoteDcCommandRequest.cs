using System;

namespace ValdaTec.Models.DCComms
{
  /// <summary>
  /// T is the payload type. The receiver deserializes with T as object, so the payload stays
  /// untyped until a handler interprets it. The receiver treats a null Expiration as never
  /// expiring. At or after Expiration it runs no handler and releases both this request's container
  /// and the one named by ResponseContainer, which it converts to a distinguished name through
  /// AdContainerId.
  /// </summary>
  public class RemoteDcCommandRequest<T> where T : class
  {
    /// <summary>
    /// Uniquely identifies this command throughout the garsavia infrastrucutre
    /// </summary>
    public string RequestId { get; set; }

    /// <summary>
    /// The host name of the domain controller making the request to other DCs in the network
    /// </summary>
    public string RequestingHost { get; set; }

    /// <summary>
    /// This is an optional property that identifies the garsavia UUID for a domain controller.
    /// If the caller knows the garsavia UUID it is encouraged to supply this so that remote
    /// DCs may discard the request prior to receipt, based on their filtering options.
    /// </summary>
    public string RequestingHostId { get; set; }

    /// <summary>
    /// The host name of the domain controller which should process the request. It will ignore the request otherwise
    /// </summary>
    public string TargetHost { get; set; }

    /// <summary>
    /// This is an optional property that identifies the garsavia UUID for a domain controller.
    /// If this value is supplied then the target host name will be ignored and the receiving 
    /// DC will determine its own garsavia UUID, which it then uses to filter commands to determine
    /// whether or not it should ignore them.
    /// </summary>
    public string TargetHostId { get; set; }

    /// <summary>
    /// Specifies the type of operation to perform
    /// </summary>
    public RemoteDcCommandOperationCode OpCode { get; set; }

    /// <summary>
    /// The timestamp of when this request was sent. Used to help determine whether a command has expired
    /// </summary>
    public DateTime? Timestamp { get; set; }

    /// <summary>
    /// If populated, this gives an expiration datetime beyond which higher latency devices are unlikely to still have the request available and thus their response should be ignored
    /// </summary>
    public DateTime? Expiration { get; set; }

    /// <summary>
    /// A fully-qualified distinguished name to an object in which the response for this request should be written. This must be accessible to the domain controller that originated the request.
    /// </summary>
    public string ResponseContainer { get; set; }

    /// <summary>
    /// This property allows for callers to send data with their request. The type depends largely on which OpCode is specified
    /// If this is null then it is up to the remote DC to make a determination as to what appropriate default state is to use, if any
    /// </summary>
    public T RequestPayload { get; set; }
  }
}
