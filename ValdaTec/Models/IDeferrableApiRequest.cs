namespace ValdaTec.Models
{
    /// <summary>
    /// A request payload that can be queued as a deferred API call.
    /// </summary>
    public interface IDeferrableApiRequest
    {
        /// <summary>
        /// Client-side identifier of the request.
        /// </summary>
        string Id { get; }
    }
}
