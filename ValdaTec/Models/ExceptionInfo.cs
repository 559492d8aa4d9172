/*
 * Captures an exception's short type name, message and stack trace as plain data that can be
 * serialized.
 */
using System;
using Newtonsoft.Json;

namespace ValdaTec.Models
{
    public class ExceptionInfo
    {
        [JsonConstructor]
        public ExceptionInfo()
        {
        }
        
        /// <summary>
        /// Recurses through the chain of inner exceptions, so an exception that wraps two nested
        /// exceptions yields three linked ExceptionInfo objects.
        /// </summary>
        public ExceptionInfo(Exception ex)
        {
            TypeName = ex.GetType().Name;
            Message = ex.Message;
            StackTrace = ex.StackTrace;
            if (ex.InnerException != null)
            {
                InnerExceptionInfo = new ExceptionInfo(ex.InnerException);
            }
        }

        public string TypeName { get; set; }
        public string Message { get; set; }
        public string StackTrace { get; set; }
        public ExceptionInfo InnerExceptionInfo { get; set; }
    }
}
