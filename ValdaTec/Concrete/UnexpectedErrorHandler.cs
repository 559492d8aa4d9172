/*
 * Forwards unexpected errors to the service health status reporter, except
 * IncompatibleVersionException, which is dropped without a report.
 */
namespace ValdaTec.Concrete
{
    using System;

    using ValdaTec.Abstract;
    using ValdaTec.Exceptions;

    /// <inheritdoc />
    public class UnexpectedErrorHandler: IUnexpectedErrorHandler
    {
        private readonly IServiceHealthStatusReporter healthStatusReporter;

        public UnexpectedErrorHandler(IServiceHealthStatusReporter healthStatusReporter)
        {
            this.healthStatusReporter = healthStatusReporter;
        }

        /// <inheritdoc />
        public void Handle(string targetSite, Exception exception)
        {
            // The is check also matches subclasses; a null exception fails the check and is passed
            // on to the reporter.
            if (!(exception is IncompatibleVersionException))
            {
                this.healthStatusReporter.ReportUnexpectedError(targetSite, exception);
            }
        }
    }
}
