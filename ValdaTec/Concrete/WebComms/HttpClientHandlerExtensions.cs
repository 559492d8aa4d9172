/*
 * Points an HttpClientHandler at a proxy, taken first from the given settings and otherwise from
 * the machine's Windows Internet Settings policy in the registry. The logger, proxy factory and
 * registry reader are resolved from the container on each call. When neither source names a proxy,
 * the handler is left as it was.
 */
using System.Net;
using System.Net.Http;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.Settings;

namespace ValdaTec.Concrete.WebComms
{
    public static class HttpClientHandlerExtensions
    {
        public static void Proxify(this HttpClientHandler handler, ProxySettings settings)
        {
            var logger = ContainerHolder.Resolve<ILoggerService>();
            var proxyFactory = ContainerHolder.Resolve<IWebProxyFactory>();

            // A null settings object or a blank host skips straight to the registry; host h and
            // port 8080 give the proxy address h:8080.
            if (!string.IsNullOrWhiteSpace(settings?.ServerHost))
            {
                var proxyBase = $"{settings.ServerHost}:{settings.ServerPort}";

                IWebProxy proxy;
                // Credentials are passed only when a username is present; the password is not
                // checked and may be blank.
                if (!string.IsNullOrWhiteSpace(settings.ServerUsername))
                {
                    proxy = proxyFactory.Create(proxyBase, settings.ServerUsername, settings.ServerPassword);
                }
                else
                {
                    proxy = proxyFactory.Create(proxyBase);
                }

                if (!string.IsNullOrWhiteSpace(settings.ServerUsername))
                {
                    logger.Debug(LogEventCategory.General, LogEventFunctionalArea.ExternalComms, $"Http Multipart Form POST using proxy: {settings.ServerHost}:{settings.ServerPort} (with credentials)");
                }
                else
                {
                    logger.Debug(LogEventCategory.General, LogEventFunctionalArea.ExternalComms, $"Http Multipart Form POST using proxy: {settings.ServerHost}:{settings.ServerPort}");
                }

                handler.Proxy = proxy;
                handler.UseProxy = true;
            }
            else
            {
                var registryOperations = ContainerHolder.Resolve<IRegistryOperations>();

                // ProxyEnable defaults to 0 when absent, so a missing value means no policy proxy.
                // Any non-zero value counts as enabled, but a blank ProxyServer still leaves the
                // handler unchanged.
                var enabled = registryOperations.ReadDWordFromHKLM(@"SOFTWARE\Policies\Microsoft\Windows\CurrentVersion\Internet Settings", "ProxyEnable", 0);
                if (enabled != 0)
                {
                    var proxyServerValue = registryOperations.ReadStringFromHKLM(@"SOFTWARE\Policies\Microsoft\Windows\CurrentVersion\Internet Settings", "ProxyServer");
                    if (!string.IsNullOrWhiteSpace(proxyServerValue))
                    {
                        var proxy = proxyFactory.Create(proxyServerValue);
                        logger.Debug(LogEventCategory.General, LogEventFunctionalArea.ExternalComms, $"Http Multipart Form POST using proxy: {proxyServerValue}");

                        handler.Proxy = proxy;
                        handler.UseProxy = true;
                    }
                }
            }
        }
    }
}
