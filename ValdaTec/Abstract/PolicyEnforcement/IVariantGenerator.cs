using System.Collections.Generic;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;

namespace ValdaTec.Abstract.PolicyEnforcement
{
	/// <summary>
	/// Per the note below, callers can rely on no duplicate variants and need not filter repeats
	/// again.
	/// </summary>
	public interface IVariantGenerator
	{
		/// <remarks> NOTE: Each variant value should appear at most 1x </remarks>
		IEnumerable<PasswordVariant> GenerateVariants(string value, SelmeRioSharedSettingsV5.MonitoringPolicy policy);
	}
}
