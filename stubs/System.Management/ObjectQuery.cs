// Replaces the .NET Framework's System.Management (WMI client) on Linux, where Mono does not implement WMI queries:
// only the members ValdaTec's WmiQueryProvider uses.
namespace System.Management
{
    /// <summary>
    /// A WQL query (SELECT properties FROM class [WHERE conditions]).
    /// </summary>
    internal class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        public string QueryString { get; }
    }
}
