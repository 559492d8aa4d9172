/*
 * An immutable record of one configuration validation problem, pairing a kind with a message.
 */
namespace ValdaTec.Models.DataStorage.Settings
{
	public class ConfigurationValidationError
	{
		public ConfigurationValidationError(ConfigurationValidationErrorKind kind, string message)
		{
			Kind = kind;
			Message = message;
		}



		public ConfigurationValidationErrorKind Kind { get; }
		public string Message { get; }



		/// <summary>
		/// Yields the kind name, a dash and the message in double quotes; a null message gives
		/// empty quotes.
		/// </summary>
		public override string ToString() => $"{Kind} - \"{Message}\"";
	}
}
