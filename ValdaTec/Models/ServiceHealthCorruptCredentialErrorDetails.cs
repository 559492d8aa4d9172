/*
 * Lists account names for a corrupt-credential health status, and is empty by default.
 */
namespace ValdaTec.Models
{
    public class ServiceHealthCorruptCredentialErrorDetails
    {
        public string[] Accounts { get; set; } = new string[0];
    }
}
