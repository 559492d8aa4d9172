namespace ValdaTec.Models.GarsaviaApi
{
    /// <summary>
    /// Status of the product (API) key as reported by the account-status endpoint of the API.
    /// </summary>
    public enum ApiKeyStatus
    {
        Unknown = 0,
        Ok = 1,
        Valid = Ok,
        InvalidKey = 2,
        KeyInactive = 3,
        AccountInactive = 4
    }
}
