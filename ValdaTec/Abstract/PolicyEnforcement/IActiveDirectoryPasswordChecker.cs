/*
 * Contract for judging a password operation: one CheckPasswordOperation call takes a context
 * object and returns a CheckPasswordOperationResult.
 */
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Models;
using ValdaTec.Models.GarsaviaApi;
using ValdaTec.Models.PolicyEnforcement;
using Serilog;

namespace ValdaTec.Abstract.PolicyEnforcement
{
	public interface IActiveDirectoryPasswordChecker
	{
		CheckPasswordOperationResult CheckPasswordOperation(CheckPasswordOperationContext context);
	}
}
