namespace ValdaTec.Models.GarsaviaApi
{
	/// <summary>
	/// Represents the ability of mail server settings to successfully connect.
	/// </summary>
	public class GarsaviaApiAlertEmailSmtpServerDataValidationResult
	{
		/// <summary>
		/// Gets or sets whether the validation operation is validation.
		/// </summary>
		public bool? IsValid { get; set; }

		/// <summary>
		/// Gets or sets the reason for the invalid settings.
		/// </summary>
		public string Reason { get; set; }
	}
}
