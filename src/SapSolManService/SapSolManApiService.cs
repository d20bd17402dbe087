/*
 * Checks that a SolMan system has a URL, username and password, then returns an ISapSolManApi
 * client for it. If the constructor was given an API instance, that instance is returned after the
 * same checks. Otherwise Refit builds a client on the system's URL, using Newtonsoft JSON,
 * SolManUrlParameterFormatter and a SolManHttpClientHandler that adds authentication and CSRF
 * headers to each request.
 */
using System;
using System.Net.Http;
using Refit;
using SolManConnector.SapSolManBL;
using Symbio.Service.Core.ConfigStore;

namespace SolManConnector.SapSolManService
{
    /// <summary>
    ///     This API service implementation determines API interface to use for a specified SolMan system.
    /// </summary>
    public class SapSolManApiService : ISapSolmanApiService
    {
        /// <summary>
        /// When null, every GetSapSolManApi call builds a new Refit client; when set, it is
        /// returned for every system.
        /// </summary>
        private readonly ISapSolManApi _sapSolManApi;

        public SapSolManApiService(ISapSolManApi sapSolManApi)
        {
            _sapSolManApi = sapSolManApi;
        }

        public SapSolManApiService()
        {
            _sapSolManApi = null;
        }

        public ISapSolManApi GetSapSolManApi(ExternalSystemDataSolMan externalSystem, IConfigStore configStore)
        {
            // Passes no token or cookies; the handler reads both from the config store on each
            // send.
            return GetSapSolManApi(externalSystem, null, null, configStore);
        }

        public ISapSolManApi GetSapSolManApi(ExternalSystemDataSolMan externalSystem, string csrfToken,
            string cookies, IConfigStore configStore)
        {
            if (string.IsNullOrWhiteSpace(externalSystem.SolManApiUrl))
                throw new InvalidOperationException("The api URL was missing.");
            if (string.IsNullOrWhiteSpace(externalSystem.SolManUsername))
                throw new InvalidOperationException("The api username was missing.");
            if (string.IsNullOrWhiteSpace(externalSystem.SolManPassword))
                throw new InvalidOperationException("The api password was missing.");
            Func<HttpMessageHandler> httpMessageHandlerFactory =
                () => new SolManHttpClientHandler(externalSystem, csrfToken, cookies, configStore);
            return _sapSolManApi ?? RestService.For<ISapSolManApi>(externalSystem.SolManApiUrl,
                       new RefitSettings
                       {
                           ContentSerializer = new NewtonsoftJsonContentSerializer(),
                           UrlParameterFormatter = new SolManUrlParameterFormatter(),
                           HttpMessageHandlerFactory = httpMessageHandlerFactory
                       });
        }
    }
}
