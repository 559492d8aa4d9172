namespace ValdaTec.Abstract.DCComms.RequestSenders
{
    /// <summary>
    /// Sends the Ping remote operation to other domain controllers.
    /// </summary>
    public interface IDomainControllerPingRequestSender : IDomainControllerRemoteRequestSenderBase<object, object>
    {
    }
}
