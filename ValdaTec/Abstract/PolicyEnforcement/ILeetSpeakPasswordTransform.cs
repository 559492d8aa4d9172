/*
 * Maps a password string to another string through a single Transform call.
 */
namespace ValdaTec.Abstract.PolicyEnforcement
{
	public interface ILeetSpeakPasswordTransform
	{
		string Transform(string value);
	}
}
