namespace ValdaTec.Abstract.DCComms.RequestSenders
{
    /// <summary>
    /// Sends the InvalidateCache remote operation to other domain controllers.
    /// </summary>
    public interface IDomainControllerInvalidateCacheRequestSender : IDomainControllerRemoteRequestSenderBase<object, object>
    {
    }
}
