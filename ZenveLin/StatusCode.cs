using System.Runtime.InteropServices;

namespace ZenveLin
{
    /// <summary>
    /// HRESULT values returned from the credential provider's COM methods.
    /// </summary>
    [ComVisible(false)]
    public static class StatusCode
    {
        public const int S_OK = 0;

        public const int S_FALSE = 1;

        public const int E_NOTIMPL = unchecked((int)0x80004001);

        public const int E_INVALIDARG = unchecked((int)0x80070057);

        public const int E_FAIL = unchecked((int)0x80004005);
    }
}
