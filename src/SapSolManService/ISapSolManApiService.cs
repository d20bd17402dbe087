/*
 * Declares how to get an ISapSolManApi client for an external system, with or without a CSRF token
 * and cookies.
 */
using SolManConnector.SapSolManBL;
using Symbio.Service.Core.ConfigStore;

namespace SolManConnector.SapSolManService
{
    public interface ISapSolmanApiService
    {
        ISapSolManApi GetSapSolManApi(ExternalSystemDataSolMan externalSystem, IConfigStore configStore);

        ISapSolManApi GetSapSolManApi(ExternalSystemDataSolMan externalSystem, string csrfToken, string cookies, IConfigStore configStore);
    }
}
