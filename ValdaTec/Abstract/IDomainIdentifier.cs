namespace ValdaTec.Abstract
{
    /// <summary>
    /// Identifies the AD domain this machine is a member of.
    /// </summary>
    public interface IDomainIdentifier
    {
        /// <summary>
        /// DNS name of the member domain, e.g. "domain.net".
        /// </summary>
        string DomainName { get; }
    }
}
