/*
 * Caching policy that overrides the base class to set ReadGarsaviaSettingsFromAd to zero.
 */
using ValdaTec.Concrete.DataStorage;
using System;

namespace CalroFen.Concrete
{
    public class ClientUtilityDataCachingPolicy : DataCachingPolicy
    {
        public override TimeSpan ReadGarsaviaSettingsFromAd { get { return TimeSpan.Zero; } }
    }
}
