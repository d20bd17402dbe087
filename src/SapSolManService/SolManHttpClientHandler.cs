/*
 * Adds Basic authentication, the SAP CSRF token, session cookies and configured extra headers to
 * each SolMan request. Token and cookies are kept in the config store under keys suffixed with the
 * tenant id, so all handlers of a tenant share them. A send with no stored token asks for one with
 * "Fetch", and a successful response to that stores the returned token and cookies. A 401 or 403
 * clears both entries, so the next send fetches again. Server certificates are accepted only when
 * TLS validation reports no errors.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using SolManConnector.SapSolManBL;
using Symbio.Service.Core.ConfigStore;

namespace SolManConnector.SapSolManService
{
    internal class SolManHttpClientHandler : HttpClientHandler
    {
        #region Fields

        private readonly IConfigStore _configStore;
        private readonly ExternalSystemDataSolMan _externalSystem;
        private readonly string _password;
        private readonly string _tenantId;
        private readonly string _username;
        private string _cookies;
        private string _csrfToken;

        #endregion

        #region Constructors and Destructors

        public SolManHttpClientHandler(ExternalSystemDataSolMan externalSystem, string csrfToken,
            string cookies, IConfigStore configStore)
        {
            _username = externalSystem.SolManUsername;
            _password = externalSystem.SolManPassword;
            _csrfToken = csrfToken;
            _cookies = cookies;
            _tenantId = externalSystem.SymbioTenantId;
            _configStore = configStore;
            _externalSystem = externalSystem;
            ServerCertificateCustomValidationCallback = (m, ce, ch, e) => e == SslPolicyErrors.None;
        }

        #endregion

        #region Methods

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            // The store is read on every send so that all handlers of one tenant share one token
            // and one cookie set; each send keeps what it read in locals of its own.
            var csrfToken = await _configStore.GetAsync("X-CSRF-Token_" + _tenantId);
            var cookies = await _configStore.GetAsync("Cookies_" + _tenantId);

            // CancelAfter reads this as milliseconds, so a send is cancelled after 999 seconds;
            // base.SendAsync gets this token, not the caller's.
            const int tokenTimeOut = 999000;
            using (var tokenSource = new CancellationTokenSource())
            {
                tokenSource.CancelAfter(tokenTimeOut);
                var token = tokenSource.Token;
                // Credentials go with every request, e.g. user "u" and password "p" become "Basic
                // dTpw"; ASCII encoding turns non-ASCII characters into "?".
                var byteArray = Encoding.ASCII.GetBytes(_username + ":" + _password);
                request.Headers.Authorization =
                    new AuthenticationHeaderValue("Basic", Convert.ToBase64String(byteArray));
                // An empty store entry means there is no session yet, so the request asks for a
                // token and sends no cookie; otherwise the stored cookies go with the stored
                // token.
                if (string.IsNullOrEmpty(csrfToken))
                {
                    csrfToken = "Fetch";
                }
                else
                {
                    request.Headers.Add("Cookie", cookies);
                }

                request.Headers.Add("X-CSRF-Token", csrfToken);
                request.Headers.Add("Accept", "application/json");
                await AddConfiguredHeadersAsync(request);
                // If a put is done without the CSRF token being present
                if (request.Method == HttpMethod.Put && csrfToken == "Fetch")
                {
                    csrfToken = await _configStore.GetAsync("X-CSRF-Token_" + _tenantId);
                    cookies = await _configStore.GetAsync("Cookies_" + _tenantId);
                }

                var response = await base.SendAsync(request, token).ConfigureAwait(false);

                // Only the first X-CSRF-Token value is kept, and nothing is stored when the tenant
                // id is blank.
                if (response.IsSuccessStatusCode && string.Equals(csrfToken, "Fetch"))
                {
                    var headers = response.Headers;
                    if (headers.TryGetValues("X-CSRF-Token", out var values) &&
                        !string.IsNullOrWhiteSpace(_tenantId))
                        await _configStore.AddOrUpdateAsync(
                            "X-CSRF-Token_" + _tenantId, values.First());
                    if (headers.TryGetValues("Set-Cookie", out values) && !string.IsNullOrWhiteSpace(_tenantId))
                    {
                        // Set-Cookie values are joined with ";", e.g. "a=1; path=/" and "b=2" give
                        // "a=1; path=/;b=2", sent whole as the Cookie header later.
                        var cookieStringBuilder = new StringBuilder();
                        foreach (var cookie in values)
                        {
                            if (cookieStringBuilder.Length > 0) cookieStringBuilder.Append(";");
                            cookieStringBuilder.Append(cookie);
                        }

                        await _configStore.AddOrUpdateAsync("Cookies_" + _tenantId,
                            cookieStringBuilder.ToString());
                    }
                }

                if (response.StatusCode == HttpStatusCode.Unauthorized ||
                    response.StatusCode == HttpStatusCode.Forbidden)
                {
                    await _configStore.AddOrUpdateAsync("X-CSRF-Token_" + _tenantId, null);
                    await _configStore.AddOrUpdateAsync("Cookies_" + _tenantId, null);
                }

                return response;
            }
        }

        private async Task AddConfiguredHeadersAsync(HttpRequestMessage request)
        {
            // The system's own header string wins over the tenant's store entry even when empty,
            // since only null falls back.
            var externalSystemHeaders = _externalSystem.SolManHttpHeaders;
            // If there is a header configured, add them to the request
            var configHeaders =
                externalSystemHeaders ?? await _configStore.GetAsync("solmanHttpHeaders_" + _tenantId);
            if (string.IsNullOrWhiteSpace(configHeaders)) return;
            // Pairs are name=value split on ";", e.g. "a=1;b=2" adds a: 1 and b: 2; segments
            // without "=" are skipped, and "x=1=2" adds only x: 1.
            var headers = configHeaders.Split(';');
            foreach (var header in headers)
                if (header.Contains('='))
                {
                    var splitHeader = header.Split('=');
                    request.Headers.Add(splitHeader[0], splitHeader[1]);
                }
        }

        #endregion
    }
}
