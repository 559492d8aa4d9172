/*
 * Converts time zone identifiers between IANA and Windows forms with the TimeZoneConverter
 * library. Both methods catch every failure, log a warning and return null, so callers must check
 * for null rather than catch exceptions.
 */
using System;
using ValdaTec.Abstract;
using ValdaTec.Models;
using TimeZoneConverter;

namespace ValdaTec.Concrete
{
    public class TimezoneIdConverter : ITimezoneIdConverter
    {
        private readonly ILoggerService logger;

        public TimezoneIdConverter(ILoggerService logger)
        {
            this.logger = logger;
        }
        
        public string GetWindowsId(string ianaName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(ianaName))
                {
                    // Thrown inside the try, so a blank argument is caught below and also ends as
                    // null with a warning.
                    throw new ArgumentException("Argument is required.", nameof(ianaName));
                }
                
                // An IANA name with no Windows mapping makes TZConvert throw, and that failure is
                // handled the same way.
                return TZConvert.IanaToWindows(ianaName);
            }
            catch (Exception ex)
            {
                logger.Warn(LogEventCategory.General, LogEventFunctionalArea.General,
                    "Failed to get Windows timezone ID for IANA timezone name: " + ex.Message);
                return null;
            }
        }

        public string GetIanaName(string windowsId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(windowsId))
                {
                    throw new ArgumentException("Argument is required.", nameof(windowsId));
                }
                
                return TZConvert.WindowsToIana(windowsId);
            }
            catch (Exception ex)
            {
                logger.Warn(LogEventCategory.General, LogEventFunctionalArea.General,
                    "Failed to get IANA timezone name for Windows timezone ID: " + ex.Message);
                return null;
            }
        }
    }
}
