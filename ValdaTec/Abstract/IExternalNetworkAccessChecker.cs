/*
 * Declares running network checks against all or chosen ApiUrl values, each returning an
 * ExternalNetworkConnectionStatus, and a Clear call that takes the same params array.
 */
using ValdaTec.Models;

namespace ValdaTec.Abstract
{
    public interface IExternalNetworkAccessChecker
    {
        ExternalNetworkConnectionStatus Check();
        ExternalNetworkConnectionStatus Check(params ApiUrl[] apiUrls);
        void Clear(params ApiUrl[] apiUrls);
    }
}
