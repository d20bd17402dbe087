/*
 * Declares the per-kind library export operations that an ISolManExportFacade selects by type
 * argument. They cover getting or creating elements, relating them, versioning and releasing them,
 * choosing stereotypes to insert, and syncing all library elements of a JsonStructure.
 */
using Serilog;
using SolManConnector.SapSolManService.Constants;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using SolManConnector.SapSolManService.SapSolManServiceWrapper;
using System.Collections.Generic;
using System.Linq;

namespace SolManConnector.SapSolManBL.ExportBL.LibraryExportBL
{
    public interface ISolManExportBl
    {
        /// <summary>
        /// Returns the related elements handled for the base element, given the SolMan id, the
        /// candidate list and the relation type.
        /// </summary>
        IEnumerable<Symbio.Service.Core.Data.Element> AddRelated(Symbio.Service.Core.Data.Element baseElement, string solManElementId, List<Symbio.Service.Core.Data.Element> relatedElements, ExternalSystemDataSolMan systemData, string relatedType, JsonStructure jsonStructure);

        Symbio.Service.Core.Data.Element CreateNewVersion(string versionId, ExternalSystemDataSolMan systemData);

        bool CreateNewVersionAndUpdateElement(Symbio.Service.Core.Data.Element element, string facetName, ExternalSystemDataSolMan systemData);

        /// <summary>
        /// The element for the id, with existed true when it was already in the repository and
        /// false when it was created now or could not be had (element null).
        /// </summary>
        (Symbio.Service.Core.Data.Element element, bool existed) GetOrCreate(string elementId, ExternalSystemDataSolMan systemData, JsonStructure jsonStructure);

        /// <summary>
        /// Returns the ids linked to one structure node for the given type, read from the
        /// JsonStructure.
        /// </summary>
        List<string> GetRelatedIdsFromSolmanStructure(string baseStructureNodeId, JsonStructure jsonStructure, string type);

        /// <summary>
        /// The existing stereotypes come as a lookup keyed by string, so one key may hold several
        /// models.
        /// </summary>
        IEnumerable<Symbio.Service.Core.Data.StereotypeModel> GetStereotypesForInsertion(ExternalSystemDataSolMan systemData, ILookup<string, Symbio.Service.Core.Data.StereotypeModel> symbioStereotypes);

        bool ReleaseElement(Symbio.Service.Core.Data.Element element, ExternalSystemDataSolMan systemData);

        bool SyncLibraryElements(JsonStructure jsonStructure, ExternalSystemDataSolMan systemData);

        void UpdateElementIDsAndSetReadOnly(Symbio.Service.Core.Data.Element element, ExternalSystemDataSolMan systemData, string facetName);
    }
}
