/*
 * Wraps an API error message, which ToString prefixes with a label for display.
 */
namespace ValdaTec.Models
{
    public class ServiceHealthStatusCroudstrikeApiDetails
    {
        public string Message { get; set; }
        public override string ToString()
        {
            return $"Error message: {Message}";
        }
    }
}
