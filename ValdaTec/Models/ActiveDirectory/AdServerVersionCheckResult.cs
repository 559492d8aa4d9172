using System.Collections.Generic;

namespace ValdaTec.Models.ActiveDirectory
{
    /// <summary>
    /// Product versions reported by the domain controllers of the domain.
    /// </summary>
    public class AdServerVersionCheckResult
    {
        public AdServerVersionCheckResult(IReadOnlyList<AdServerVersionCheckResultItem> items)
        {
            Items = items ?? new List<AdServerVersionCheckResultItem>();
        }

        public IReadOnlyList<AdServerVersionCheckResultItem> Items { get; }
    }
}
