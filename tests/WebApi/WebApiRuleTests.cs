using System;
using Autofac;
using CalteRex.Abstract;
using Xunit;

namespace Garsavia.Tests.WebApi
{
    /// <summary>
    /// How the API clients read the web API's answers: a rejection reason not found.
    /// </summary>
    [Collection("Registry")]
    public class WebApiRuleTests : IDisposable
    {
        private readonly WebApiContext context = new WebApiContext();

        public void Dispose() => context.Dispose();

        [Fact]
        public void NoRejectionReasonPostedForTheUserReadsAsNone()
        {
            var reasons = context.Client.Resolve<IGarsaviaClientApiClient>().GetPasswordRejectionReasonForClient(WebApiContext.Domain, "nobody" + Guid.NewGuid().ToString("N"));

            Assert.Empty(reasons);
        }
    }
}
