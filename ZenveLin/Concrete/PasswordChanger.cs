/*
 * Passes a password change straight to the NetApi32 NetUserChangePassword call and returns its
 * status code unchanged.
 */
using ZenveLin.Abstract;
using ZenveLin.PInvoke;

namespace ZenveLin.Concrete {
    public class PasswordChanger : IPasswordChanger {
        public uint ChangePassword(string domain, string username, string oldPassword, string newPassword) {
            return NetApi32Externals.NetUserChangePassword(domain, username, oldPassword, newPassword);
        }
    }
}
