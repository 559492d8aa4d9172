/*
 * Holds filter driver errors for a health status, and defaults to an empty array.
 */
namespace ValdaTec.Models
{
    public class ServiceHealthFilterDriverErrorDetails
    {
        public GarsaviaFilterDriverError[] Errors { get; set; } = new GarsaviaFilterDriverError[0];
    }
}
