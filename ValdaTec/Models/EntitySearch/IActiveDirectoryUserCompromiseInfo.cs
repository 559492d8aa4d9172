using ValdaTec.Models.DataStorage.ActiveDirectory;

namespace ValdaTec.Models.EntitySearch
{
    /// <summary>
    /// A domain user tracked as compromised: who it is and the compromise record kept for it.
    /// </summary>
    public interface IActiveDirectoryUserCompromiseInfo
    {
        string NativeGuid { get; }
        string Username { get; }
        string EffectivePolicyId { get; }
        CompromiseTrackingItem CompromiseData { get; }
    }
}
