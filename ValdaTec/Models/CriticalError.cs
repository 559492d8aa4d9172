/*
 * Describes a critical error with a problem code, a message and whether it can be resolved.
 */
using Newtonsoft.Json;

namespace ValdaTec.Models
{
    public class CriticalError
    {
        /// <summary>
        /// Parameterless constructor for Json.NET deserialization; the other constructor leaves
        /// ErrorId unset.
        /// </summary>
        [JsonConstructor]
        public CriticalError()
        {
        }
        
        public CriticalError(bool resolvable, string problemCode, string message)
        {
            Resolvable = resolvable;
            ProblemCode = problemCode;
            Message = message;
        }

        public bool Resolvable { get; set; }
        public string ErrorId { get; set; }
        public string ProblemCode { get; set; }
        public string Message { get; set; }
    }
}
