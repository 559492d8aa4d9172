using ValdaTec.Abstract.EntitySearch.Enumeration;

namespace ObveRio.Abstract
{
    /// <summary>
    /// Enumerator of the users watched by continuous password monitoring.
    /// </summary>
    public interface ICpmMonitoredUserEnumerator : IMonitoredUserEnumerator
    {
    }
}
