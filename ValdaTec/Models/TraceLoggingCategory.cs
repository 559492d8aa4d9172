using System;

namespace ValdaTec.Models
{
    /// <summary>
    /// Each value is a distinct bit, so categories combine with OR: 0x1 | 0x4 = 0x5. None is 0.
    /// </summary>
    [Flags]
    public enum TraceLoggingCategory
    {
        None = 0x00,
        AdAccessTracing = 0x1,
        WebRequestTracing = 0x2,
        AdObjectEnumeration = 0x4,

        /// <summary>
        ///     Used for E2E testing of the configuration. This is primarily used for the interaction between a separate app
        ///     that tests live functionality against the
        ///     service enroll. Affects the E2E request handler.
        ///     Do not enable this unless you're doing an E2E test!
        /// </summary>
        E2ETestTracing = 0x8
    }
}
