using ValdaTec.Abstract.EntitySearch.Enumeration;

namespace ObveRio.Abstract
{
    public interface ICpmMonitoredUserEnumerator
    {

    }
}
