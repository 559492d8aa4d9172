/*
 * Holds one health-status error; Details is a plain object, so differently shaped payloads fit
 * there.
 */
using System;
using Newtonsoft.Json;

namespace ValdaTec.Models
{
    public class ServiceHealthStatusDataItemError
    {
        public string Message { get; set; }
        public ExceptionInfo ExceptionInfo { get; set; }
        public DateTime Timestamp { get; set; }
        public object Details { get; set; }
    }
}
