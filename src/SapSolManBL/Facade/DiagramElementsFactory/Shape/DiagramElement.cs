using Serilog;
using SolManConnector.SapSolManService.HelperServices;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using SolManConnector.SapSolManService.Model.SymbioExportStructure.Graphic;
using SolManConnector.SymbioServiceBL;
using Symbio.Service.Core.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolManConnector.SapSolManBL.Facade.DiagramElementsFactory.Shape
{
    /// <summary>
    /// Abstract diagram element.
    /// </summary>
    public abstract class DiagramElement
    {
        /// <summary>
        /// Symbio service reference.
        /// </summary>
        protected readonly ISymbioRestBL _symbioService;

        /// <summary>
        /// Abstract method for creating and adding diagram element to current diagram.
        /// </summary>
        /// <param name="jsonStructure">Json structure for our message.</param>
        /// <param name="diagram">Diagram class object to be populated.</param>
        /// <param name="element">Symbio element which is being exported.</param>
        /// <param name="processElement">Symbio process element.</param>
        /// <param name="systemData">Symbio system data.</param>
        public abstract void CreateAndAddEntityToDiagram(JsonStructure jsonStructure, Diagram diagram, Element<ElementContentProperties> element, Element processElement, ExternalSystemDataSolMan systemData);

        /// <summary>
        /// Constructor of the abstract class.
        /// Rerefence to the symbio service for sending parallel async requests.
        /// </summary>
        /// <param name="symbioService">Symbio processes service.</param>
        public DiagramElement(ISymbioRestBL symbioService)
        {
            _symbioService = symbioService;
        }

        /// <summary>
        /// Adds lane for the given diagram element.
        /// </summary>
        /// <param name="jsonStructure">Json import structure.</param>
        /// <param name="diagram">Diagram structure.</param>
        /// <param name="element">Symbio import element.</param>
        /// <param name="processElement">Symbio process element.</param>
        /// <param name="systemData">The system data.</param>
        /// <returns>Id of current lane.</returns>
        protected string AddLaneForDiagramElement(JsonStructure jsonStructure, Diagram diagram, Element element, Element processElement, ExternalSystemDataSolMan systemData)
        {
            Log.Verbose("AddLaneForDiagramElement: Started adding lane for the diagram.");
            try
            {
                var roles = jsonStructure.Graphic.GraphicNode.Roles;
                // The model id is derived from the process element with length 32, while role ids
                // below use length 22.
                var modelId = IdentityManager.GetSolManIds(Convert.ToString(processElement.Id), "ELEMENT", 32);

                var key = "executiveRole";
                // The executive role wins; the responsible role is read only when no executive
                // role entry exists at all. An executive entry that is present but empty does not
                // fall back, and such elements get the default lane.
                if (!element.Related.TryGetValue(key, out List<Element> executiveRole))
                {
                    key = "responsibleRole";
                    element.Related.TryGetValue(key, out executiveRole);
                }

                var executiveRoleElement = executiveRole?.FirstOrDefault();
                if (executiveRoleElement != null)
                {
                    // Only the first related role is used; any further roles of the same kind are
                    // ignored for the lane.
                    var roleElement = GetRoleFromSymbio(executiveRoleElement.Id.GetValueOrDefault(), systemData);
                    string originalSolmanId = roleElement.GetAttributeValue<string>("id");
                    // A role that already carries an "id" attribute keeps it, so lanes stay stable
                    // across exports; otherwise the id is generated from the role element's id.
                    var roleId = string.IsNullOrEmpty(originalSolmanId) ? IdentityManager.GetSolManIds(Convert.ToString(roleElement.Id), "ROLE", 22) : originalSolmanId;
                    var roleGuidId = IdentityManager.GetSolManIds(Convert.ToString(roleElement.Id), "ROLEGUID", 22);
                    var description = IdentityManager.GetSolManIds(Convert.ToString(roleElement.Id), "NAME", 22);
                    var name = roleElement.GetAttributeValue<string>("name", 1033);

                    diagram.CreateRoleAndLane(roleId, roleGuidId, modelId, name, description, roles);

                    Log.Verbose("AddLaneForDiagramElement: Finished adding lane for the diagram.");
                    return roleId;
                }

                // Without a role, the lane ids are derived from the process element, so every
                // role-less element of the same process shares one "Default" lane.
                var defaultRoleId = IdentityManager.GetSolManIds(Convert.ToString(processElement.Id), "ROLE", 22);
                var defaultRoleGuidId = IdentityManager.GetSolManIds(Convert.ToString(processElement.Id), "ROLEGUID", 22);
                var defaultName = IdentityManager.GetSolManIds(Convert.ToString(processElement.Id), "NAME", 22);

                diagram.CreateRoleAndLane(defaultRoleId, defaultRoleGuidId, modelId, "Default", defaultName, roles);
                Log.Verbose("AddLaneForDiagramElement: Finished adding DEFAULT lane for the diagram.");
                return defaultRoleId;
            }
            catch (Exception ex)
            {
                Log.Verbose($"AddLaneForDiagramElement: Error adding lane for the diagram. {ex.Message}.");
                throw;
            }
        }

        /// <summary>
        /// Get role by role id from Symbio.
        /// </summary>
        /// <param name="roleElementId">Role element id in the current project.</param>
        /// <param name="systemData">The system data.</param>
        /// <returns>Role.</returns>
        protected Element GetRoleFromSymbio(Guid roleElementId, ExternalSystemDataSolMan systemData)
        {
            Log.Verbose($"{nameof(GetRoleFromSymbio)}: Started getting the role '{roleElementId}' from Symbio.");
            try
            {
                var roleId = Convert.ToString(roleElementId);
                var symbioToken = systemData.SymbioToken;
                var symbioApiUrl = systemData.SymbioApiUrl;
                // One synchronous request to Symbio is made per call, so each exported element
                // with a role costs a round trip.
                var result = _symbioService.GetElement(roleId, "Roles", "Detail", symbioApiUrl, symbioToken);
                Log.Verbose($"{nameof(GetRoleFromSymbio)}: Finished getting the role '{roleElementId}' from Symbio.");
                return result;
            }
            catch (Exception ex)
            {
                Log.Error($"{nameof(GetRoleFromSymbio)}: Error getting the role '{roleElementId}' from Symbio. {ex.Message}");
                throw;
            }
        }
    }
}
