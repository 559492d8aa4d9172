/*
 * Declares string conversions from a SID to a user name or fqun, and from an fqun to a user name.
 * It also declares splitting an fqun into a string array and a local-user test on an fqun.
 */
namespace ValdaTec.Abstract
{
    public interface IPrincipalIdentifier
    {
        string GetUserNameFromSid(string sid);
        string GetFqunFromSid(string sid);
        string GetUserNameFromFqun(string fqun);
        string[] SplitFqun(string fqun);
        bool IsLocalUser(string fqun);
    }
}
