/*
 * Password or credential alert kind; it has no StringEnumConverter, so Newtonsoft writes it as a
 * number.
 */
namespace ValdaTec.Models
{
	public enum CompromiseAlertType
	{
		Password,
		Credential
	}
}
