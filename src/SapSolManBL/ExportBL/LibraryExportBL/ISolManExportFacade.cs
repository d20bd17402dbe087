/*
 * Declares a facade over the library exporters. The GetOrCreate methods are fixed per element
 * kind, while the generic methods take the exporter as a type argument constrained to
 * ISolManExportBl, so one call shape serves each kind.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Serilog;
using SolManConnector.SapSolManService.Constants;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using SolManConnector.SapSolManService.SapSolManServiceWrapper;
using Element = Symbio.Service.Core.Data.Element;
using StereotypeModel = Symbio.Service.Core.Data.StereotypeModel;

namespace SolManConnector.SapSolManBL.ExportBL.LibraryExportBL
{
    public interface ISolManExportFacade
    {
        /// <summary>
        /// Each GetOrCreate method takes a SolMan element id with its system data and structure and
        /// returns a Symbio Element.
        /// </summary>
        Element GetOrCreateDocument(string elementId, ExternalSystemDataSolMan systemData, JsonStructure jsonStructure);

        Element GetOrCreateExecutable(string elementId, ExternalSystemDataSolMan systemData, JsonStructure jsonStructure);

        Element GetOrCreateLogicalComponentGroup(string elementId, ExternalSystemDataSolMan systemData, JsonStructure jsonStructure);

        Element GetOrCreateProcessStepOriginal(string elementId, ExternalSystemDataSolMan systemData, JsonStructure jsonStructure);

        Element GetOrCreateRole(string elementId, ExternalSystemDataSolMan systemData, JsonStructure jsonStructure);

        /// <summary>
        /// The type argument chooses which ISolManExportBl decides the stereotypes to insert.
        /// </summary>
        IEnumerable<StereotypeModel> GetStereotypesForInsertion<T>(ExternalSystemDataSolMan systemData, ILookup<string, StereotypeModel> symbioStereotypes) where T : ISolManExportBl;

        /// <summary>
        /// Handles the related documents of a base element under a relation key and returns the
        /// elements involved.
        /// </summary>
        IEnumerable<Element> ManageRelatedDocuments<T>(string elementId, Element baseSymbioElement, string relatedKey, JsonStructure jsonStructure, ExternalSystemDataSolMan systemData) where T : ISolManExportBl;

        IEnumerable<Element> ManageRelatedExecutables<T>(string elementId, Element baseSymbioElement, string relatedKey, JsonStructure jsonStructure, ExternalSystemDataSolMan systemData) where T : ISolManExportBl;

        /// <summary>
        /// Syncs the library elements of the kind that the type argument's exporter handles.
        /// </summary>
        bool SyncLibraryElements<T>(JsonStructure jsonStructure, ExternalSystemDataSolMan systemData) where T : ISolManExportBl;
    }
}
