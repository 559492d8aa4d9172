/*
 * Takes the connection context itself and returns the last inserted id as a long.
 */
namespace ValdaTec.Abstract.DataStorage.Local.Database.Connection
{
    public interface IProviderDataHelper
    {
        long GetLastInsertedId(IDbConnectionContext context);
    }
}
