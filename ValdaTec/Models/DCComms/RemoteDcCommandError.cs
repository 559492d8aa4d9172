namespace ValdaTec.Models.DCComms
{
  /// <summary>
  /// Corresponds to the ErrorPayload property of a <see cref="RemoteDcCommandResponse{T}"/> object
  /// </summary>
  public class RemoteDcCommandError
  {
    /// <summary>
    /// The remote failure is kept as plain strings so that it serializes with the response rather
    /// than as an Exception object.
    /// </summary>
    public RemoteDcCommandError(string errorType, string errorMessage, string callStack)
    {
      ErrorType = errorType;
      ErrorMessage = errorMessage;
      CallStack = callStack;
    }

    public string ErrorType { get; }
    public string ErrorMessage { get; }
    public string CallStack { get; }
  }
}
