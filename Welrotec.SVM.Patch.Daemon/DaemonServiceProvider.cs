/*
 * Wires the daemon's services into the base ServiceProvider. The stop token is registered as an
 * instance, and every other service as a factory that runs on first request and is then cached.
 * The factories read IDaemonConfig through the provider, so its settings decide the logging
 * listener, the HTTP certificate handling and which WSUS API is built. The constructor ends by
 * resolving the logging listener and logging the configuration, so logging is active once
 * construction returns.
 */
using Welrotec.SVM.Patch.Daemon.SPS;
using Microsoft.UpdateServices.Administration;
using System;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading;
using WorkSpaceOne;
using WorkSpaceOnePublisher;

#nullable enable
namespace Welrotec.SVM.Patch.Daemon
{
    class DaemonServiceProvider : ServiceProvider
    {
        public DaemonServiceProvider(CancellationToken cancel)
        {
            // Registered under CancellationToken, so services can obtain the daemon's stop token
            // from the provider.
            Register(cancel);
            Register<IDaemonConfig>(sp => DaemonConfig.Load(sp)); // daemon config may modify how many other things get created
            Register<ISvmApi>(sp => new SvmApi(sp));
            Register<IWsusApi>(GetWsusApi);
            Register<HttpMessageHandler>(GetHttpMessageHandler);
            Register<IFileCache>(sp => new DaemonFileCache(sp));
            Register<IFileSigner>(sp => new ExternalFileSigner(sp));
            Register<IUpdateServer?>(GetUpdateServer);
            Register<SdpCreator>(sp => new SdpCreator(sp));
            Register<FileEventListener>(sp => FileEventListener.Create(sp));
            Register<ConfiguredEventListener>(sp => ConfiguredEventListener.Get(sp));
            Register<IWs1Api>(sp => new Ws1Api(sp));
            Register<IWorkSpaceOnePublisher>(sp => new WorkSpaceOnePublisher.WorkSpaceOnePublisher(sp));
            Register<IWorkSpaceOneJsonBuilder>(sp => new WorkSpaceOneJsonBuilder(sp));

            // initialize logging
            this.GetService<ConfiguredEventListener>();
            this.GetService<IDaemonConfig>().LogConfiguration();
        }

        HttpMessageHandler GetHttpMessageHandler(IServiceProvider services)
        {
            var http = new WebRequestHandler { UseCookies = false };
            var cert = this.GetService<IDaemonConfig>().ServerCertificateFile;
            // If the certificate setting has been specified, add in a callback to use the custom certificate
            // The rest of the certificate validation logic remains unchanged. (i.e. DNS checks, issuer, etc)
            if (!string.IsNullOrWhiteSpace(cert))
            {
                // The certificate file is read once, when the handler is first resolved. Because
                // the provider caches the handler, a later change to the setting does not reach
                // it.
                var callback = new AcceptThisCertificate(new X509Certificate(cert));
                http.ServerCertificateValidationCallback = callback.VerifyServerCertificate;
            }
            return http;
        }

        /// <summary>
        /// Takes precedence over the configured WSUS URI in both GetUpdateServer and GetWsusApi. It
        /// must be set before those services are first resolved, because their results are cached.
        /// </summary>
        public Uri? OverrideWsusUri { get; set; }

        IUpdateServer? GetUpdateServer(IServiceProvider services)
        {
            var wsusUri = OverrideWsusUri ?? services.GetService<IDaemonConfig>().WsusServerUri;
            if (wsusUri is null) return null;

            try
            {
                // When Port is 0, the overload without a port argument is used.
                if (wsusUri.Port != 0)
                {
                    return AdminProxy.GetUpdateServer(wsusUri.Host, wsusUri.Scheme == Uri.UriSchemeHttps, wsusUri.Port);
                }
                else
                {
                    return AdminProxy.GetUpdateServer(wsusUri.Host, wsusUri.Scheme == Uri.UriSchemeHttps);
                }
            }
            catch (System.IO.FileNotFoundException ex)
            {
                // Both failure paths produce a NotSupportedException, which the base provider
                // passes to the caller without wrapping it.
                throw new NotSupportedException("Error connecting to WSUS. Is the WSUS Administration Console installed?", ex);
            }
            catch (Exception ex)
            {
                var user = WindowsIdentity.GetCurrent().Name;
                throw new NotSupportedException($"Error connecting to WSUS. Is {wsusUri} correct? Does {user} have access?", ex);
            }
        }

        private IWsusApi GetWsusApi(IServiceProvider services)
        {
            var wsusUri = OverrideWsusUri ?? services.GetService<IDaemonConfig>().WsusServerUri;
            // An "offline" scheme selects OfflineWsusApi with the URI's host as its argument; any
            // other URI, or none, gives WsusApi.
            if (wsusUri?.Scheme == "offline")
            {
                return new OfflineWsusApi(services, wsusUri.Host, null);
            }
            return new WsusApi(services);
        }
    }
    class AcceptThisCertificate
    {
        private readonly X509Certificate _certificate;
        public AcceptThisCertificate(X509Certificate certificate)
        {
            _certificate = certificate;
        }
        //  Returns Success as long as the sslErrors are cleared or the certificate is an exact match
        //  based on its hash.
        public bool VerifyServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslErrors) => sslErrors == SslPolicyErrors.None || (certificate != null && certificate.GetCertHashString() == _certificate.GetCertHashString());
    }
}
