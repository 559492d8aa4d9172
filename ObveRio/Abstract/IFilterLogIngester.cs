namespace ObveRio.Abstract
{
    public interface IFilterLogIngester
    {
        /// <summary>
        /// Reads the password filter's log; true when it holds a recent error.
        /// </summary>
        bool Ingest();
    }
}
