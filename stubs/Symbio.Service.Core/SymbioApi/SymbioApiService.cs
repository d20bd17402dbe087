// Stand-in for the platform SDK (Symbio.Service.Core): only the members src/ calls.
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using Refit;
using Symbio.Service.Core.Serialization;

namespace Symbio.Service.Core.SymbioApi
{
    /// <summary>
    /// Builds clients of the platform's REST API that send the token on every request as
    /// "Authorization: Bearer token".
    /// </summary>
    public static class SymbioApiService
    {
        private static readonly HttpMessageHandler Handler = new SocketsHttpHandler();

        private static readonly RefitSettings Settings = new RefitSettings
        {
            ContentSerializer = new NewtonsoftJsonContentSerializer(SymbioJson.Settings)
        };

        public static ISymbioApi GetSymbioApi(string url, string token)
        {
            return GetSymbioApi<ISymbioApi>(url, token);
        }

        public static T GetSymbioApi<T>(string url, string token)
        {
            var client = new HttpClient(Handler, false) { BaseAddress = new Uri(url) };
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return RestService.For<T>(client, Settings);
        }
    }
}
