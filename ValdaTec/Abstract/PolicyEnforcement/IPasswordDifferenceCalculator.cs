/*
 * Computes an integer difference score between two password strings.
 */
namespace ValdaTec.Abstract.PolicyEnforcement
{
	public interface IPasswordDifferenceCalculator
	{
		int Calculate(string p1, string p2);
	}
}
