/*
 * Declares a contract of two methods, each taking a Symbio element, an identifier string and
 * SolMan system data, and returning a bool.
 */
using SolManConnector.SapSolManBL;
using Symbio.Service.Core.Data;

namespace SolManConnector.ZFSpecificLogic {
    public interface IZFSpecificLogic {
        bool AttachRelatedOrganization(Element symbioElement, string symbioOrganizationId, ExternalSystemDataSolMan systemData);

        bool AttachResponsibleRoleToElement(Element symbioElement, string symbioResponsibleRoleId, ExternalSystemDataSolMan systemData);
    }
}
