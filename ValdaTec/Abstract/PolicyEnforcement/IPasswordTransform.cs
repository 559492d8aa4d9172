/*
 * Pluggable password rewrite step: ShouldPerform asks the monitoring policy whether to apply it,
 * Transform rewrites the value, and PrimaryRule and Rules expose the match types tied to the step.
 */
using System.Collections.Generic;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.GarsaviaApi;

namespace ValdaTec.Abstract.PolicyEnforcement
{
	public interface IPasswordTransform
	{
		PasswordCheckMatchType PrimaryRule { get; }
		IEnumerable<PasswordCheckMatchType> Rules { get; }

		bool ShouldPerform(SelmeRioSharedSettingsV5.MonitoringPolicy policy);
		string Transform(string value);
	}
}
