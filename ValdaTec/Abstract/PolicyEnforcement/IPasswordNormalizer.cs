/*
 * Produces a normalized form of a password string through a single Normalize call.
 */
namespace ValdaTec.Abstract.PolicyEnforcement
{
	public interface IPasswordNormalizer
	{
		string Normalize(string value);
	}
}
