/*
 * Answers an end-to-end version request with the version the extractor reports for the assembly
 * containing this class, returned as text in the response Data.
 */
using System.Reflection;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.E2E;
using ValdaTec.Models.E2E;

namespace ValdaTec.Concrete.E2E.RequestProcessors
{
    public class E2ERequestProcessorGetVersion : IE2ERequestProcessor
    {
        private readonly IAssemblyFileVersionExtractor versionExtractor;

        public E2ERequestProcessorGetVersion(IAssemblyFileVersionExtractor versionExtractor)
        {
            this.versionExtractor = versionExtractor;
        }

        public E2EResponse ProcessRequest(IManualResetEvent cancelEvent, E2ERequest request)
        {
            // Only Data is set, and the version is read from the assembly on each request rather
            // than stored.
            return new E2EResponse
            {
                Data = versionExtractor.ExtractVersion(Assembly.GetExecutingAssembly()).ToString()
            };
        }
    }
}
