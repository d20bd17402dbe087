/*
 * Exports library elements to Symbio by picking, from an injected set of export services, the one
 * whose runtime type matches a requested class. It then gets or creates documents, executables,
 * logical component groups, process step originals and roles. Each GetOrCreate method asks the
 * matching service for the element. Only a newly created element has its related elements linked,
 * its IDs updated with a category string, and is set read-only and released. The ManageRelated
 * methods read related SolMan IDs from the JSON structure, run a GetOrCreate method on each one
 * through a delegate, drop duplicates and pass the rest to the related type's AddRelated. Failures
 * are logged and turned into null, empty results or false instead of being thrown.
 */
using Serilog;
using SolManConnector.SapSolManBL.ExportBL;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using Symbio.Service.Core.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolManConnector.SapSolManBL.ExportBL.LibraryExportBL
{
    public class SolManExportFacade : ISolManExportFacade
    {
        /// <summary>
        /// These services are searched in GetService by exact runtime type name. If two services
        /// share a type, the first one enumerated wins. If none matches, GetService returns null,
        /// and the call made on it throws inside the callers' try blocks.
        /// </summary>
        protected readonly IEnumerable<ISolManExportBl> _solManExportServices;





        #region Constructors
        /// <summary>
        /// The sequence is stored as given and enumerated again by FirstOrDefault on every
        /// GetService call.
        /// </summary>
        public SolManExportFacade(IEnumerable<ISolManExportBl> solManExportServices)
        {
            _solManExportServices = solManExportServices;
        }

        #endregion Constructors

        #region Methods

        public Element GetOrCreateDocument(string elementId, ExternalSystemDataSolMan systemData, JsonStructure jsonStructure)
        {
            Log.Verbose("GetOrCreateDocument: Started getting or creating document element. ID:" + elementId);

            try
            {
                // The same DocumentExport instance does the lookup, the ID update and the release,
                // so all three steps act through one service.
                var documentExportService = GetService<DocumentExport>();
                var result = documentExportService.GetOrCreate(elementId, systemData, jsonStructure);
                var document = result.element;
                var existed = result.existed;
                // An element that already existed is returned as is. Only a newly created one gets
                // its IDs updated, is set read-only and is released here.
                if (document is null || existed)
                    return document;

                // Each element type passes its own string here: "knowledge" for documents, "it"
                // for executables and groups, "bestPracticeTasks" for process step originals and
                // "Roles" for roles.
                documentExportService.UpdateElementIDsAndSetReadOnly(document, systemData, "knowledge");
                documentExportService.ReleaseElement(document, systemData);
                return document;
            }
            catch (Exception)
            {
                // The exception itself is discarded. Returning null makes GetRelatedElements skip
                // this ID rather than abort the whole related list.
                Log.Error("GetOrCreateDocument: Error getting or creating document element." + "ID:" + elementId);
                return null;
            }
        }

        public Element GetOrCreateExecutable(string elementId, ExternalSystemDataSolMan systemData, JsonStructure jsonStructure)
        {
            Log.Verbose("GetOrCreateExecutable: Started getting or creating executable element. ID:" + elementId);
            try
            {
                var executableExportService = GetService<ExecutableExport>();
                var result = executableExportService.GetOrCreate(elementId, systemData, jsonStructure);
                var executable = result.element;
                var existed = result.existed;
                if (executable is null || existed)
                    return executable;

                // Linking the related logical component groups can itself create and release new
                // group elements. This is done before the executable is set read-only and
                // released.
                ManageRelatedLogicalComponents(elementId, executableExportService,executable, "servesApplications", jsonStructure, systemData);
                executableExportService.UpdateElementIDsAndSetReadOnly(executable, systemData, "it");
                executableExportService.ReleaseElement(executable, systemData);
                return executable;
            }
            catch (Exception)
            {
                Log.Error("GetOrCreateExecutable: Error getting or creating executable element. ID:" + elementId);
                return null;
            }
        }

        public Element GetOrCreateLogicalComponentGroup(string elementId, ExternalSystemDataSolMan systemData, JsonStructure jsonStructure)
        {
            Log.Verbose("GetOrCreateLogicalComponentGroup: Started getting or creating logical component.  id:" + elementId);
            try
            {
                var logicalComponentGroupExportService = GetService<LogicalComponentGroupExport>();
                var result = logicalComponentGroupExportService.GetOrCreate(elementId, systemData, jsonStructure);
                var lcg = result.element;
                var existed = result.existed;
                if (lcg is null || existed)
                    return lcg;

                logicalComponentGroupExportService.UpdateElementIDsAndSetReadOnly(lcg, systemData, "it");
                logicalComponentGroupExportService.ReleaseElement(lcg, systemData);
                return lcg;
            }
            catch (Exception ex)
            {
                // Unlike the document and executable paths, this log includes the exception
                // message and the inner exception message, when one exists.
                Log.Error("GetOrCreateLogicalComponentGroup: Error getting or creating logical component group. id:" + elementId + ".Message:" + ex.Message + ". Inner message:" + ex.InnerException?.Message);
                return null;
            }
        }

        public Element GetOrCreateProcessStepOriginal(string elementId, ExternalSystemDataSolMan systemData, JsonStructure jsonStructure)
        {
            Log.Verbose("GetOrCreateProcessStepOriginal: Started getting or creating process step original.  id:" + elementId);
            try
            {
                var processStepOriginalExportService = GetService<ProcessStepOriginalExport>();
                var result = processStepOriginalExportService.GetOrCreate(elementId, systemData, jsonStructure);
                var processStepOriginal = result.element;
                var existed = result.existed;
                if (processStepOriginal is null || existed)
                    return processStepOriginal;

                // All three link steps catch their own exceptions and return an empty sequence. A
                // failure in one still lets the others, the ID update and the release run. The
                // relatedKey strings name the relation on the base element, while the kind of ID
                // read is fixed inside each ManageRelated method.
                ManageRelatedLogicalComponents(elementId, processStepOriginalExportService, processStepOriginal, "systems", jsonStructure, systemData);
                // Each executable created here goes through GetOrCreateExecutable. So a process
                // step original can indirectly create logical component groups two levels down.
                ManageRelatedExecutables<ProcessStepOriginalExport>(elementId, processStepOriginal, "transactions", jsonStructure, systemData);
                ManageRelatedDocuments<ProcessStepOriginalExport>(elementId, processStepOriginal, "nonLocalGuidelines", jsonStructure, systemData);

                processStepOriginalExportService.UpdateElementIDsAndSetReadOnly(processStepOriginal, systemData, "bestPracticeTasks");
                processStepOriginalExportService.ReleaseElement(processStepOriginal, systemData);
                Log.Verbose("GetOrCreateProcessStepOriginal: Finished getting or creating process step original.  id:" + elementId);
                return processStepOriginal;
            }
            catch (Exception)
            {
                Log.Error("GetOrCreateProcessStepOriginal: Error getting or creating process step original. id:" + elementId);
                return null;
            }
        }

        public Element GetOrCreateRole(string elementId, ExternalSystemDataSolMan systemData, JsonStructure jsonStructure)
        {
            Log.Verbose("GetOrCreateRole: Started getting or creating role.  id:" + elementId);
            try
            {
                var roleExportService = GetService<RoleExport>();
                var result = roleExportService.GetOrCreate(elementId, systemData, jsonStructure);
                var role = result.element;
                var existed = result.existed;
                if (role is null || existed)
                    return role;

                roleExportService.UpdateElementIDsAndSetReadOnly(role, systemData, "Roles");
                roleExportService.ReleaseElement(role, systemData);
                return role;
            }
            catch (Exception ex)
            {
                Log.Error("GetOrCreateRole: Error getting or creating role. id:" + elementId + ".Message:" + ex.Message + ". Inner message:" + ex.InnerException?.Message);
                return null;
            }
        }

        /// <summary>
        /// T selects which export service supplies the stereotypes. On any exception an empty list
        /// is returned, so callers can enumerate the result without a null check.
        /// </summary>
        public IEnumerable<StereotypeModel> GetStereotypesForInsertion<T>(ExternalSystemDataSolMan systemData, ILookup<string, StereotypeModel> symbioStereotypes) where T : ISolManExportBl
        {
            try
            {
                var service = GetService<T>();
                return service.GetStereotypesForInsertion(systemData, symbioStereotypes);
            }
            catch (Exception e)
            {
                Log.Error("{methodName}: Error inserting Stereotypes. Error message: {error}.", nameof(GetStereotypesForInsertion), e.Message + (e.InnerException?.Message ?? string.Empty));
                return new List<StereotypeModel>();
            }
        }

        /// <summary>
        /// T is the base element's service, used only to read the related IDs of kind
        /// "knowledgeStructureDocument". The linking itself is done by DocumentExport through
        /// AddRelated.
        /// </summary>
        public IEnumerable<Element> ManageRelatedDocuments<T>(string elementId, Element baseSymbioElement, string relatedKey, JsonStructure jsonStructure, ExternalSystemDataSolMan systemData) where T : ISolManExportBl
        {
            try
            {
                var baseElementService = GetService<T>();
                var relatedSolManIds = baseElementService.GetRelatedIdsFromSolmanStructure(elementId, jsonStructure, "knowledgeStructureDocument");
                // The method group is wrapped in a delegate so that GetRelatedElements can share
                // one loop across documents, executables and groups.
                Func<string, ExternalSystemDataSolMan, JsonStructure, Element> createDocumentDelegate = GetOrCreateDocument;
                var symbioDocuments = GetRelatedElements(relatedSolManIds, createDocumentDelegate, systemData, jsonStructure);
                return AddRelated<DocumentExport>(baseSymbioElement, elementId, symbioDocuments, relatedKey, systemData, jsonStructure);
            }
            catch (Exception)
            {
                Log.Error("ManageRelatedDocuments: Error managing related elements for element with id:" + elementId);
                return Enumerable.Empty<Element>();
            }
        }

        /// <summary>
        /// This follows the same path as ManageRelatedDocuments, but it reads "applicationService"
        /// IDs and creates each one through GetOrCreateExecutable.
        /// </summary>
        public IEnumerable<Element> ManageRelatedExecutables<T>(string elementId, Element baseSymbioElement, string relatedKey, JsonStructure jsonStructure, ExternalSystemDataSolMan systemData) where T : ISolManExportBl
        {
            try
            {
                var baseElementService = GetService<T>();
                var relatedSolManIds = baseElementService.GetRelatedIdsFromSolmanStructure(elementId, jsonStructure, "applicationService");
                Func<string, ExternalSystemDataSolMan, JsonStructure, Element> createExecutableDelegate = GetOrCreateExecutable;
                var symbioExecutables = GetRelatedElements(relatedSolManIds, createExecutableDelegate, systemData, jsonStructure);
                return AddRelated<ExecutableExport>(baseSymbioElement, elementId, symbioExecutables, relatedKey, systemData, jsonStructure);
            }
            catch (Exception)
            {
                Log.Error("ManageRelatedExecutables: Error managing related elements for element with id:" + elementId);
                return Enumerable.Empty<Element>();
            }
        }

        /// <summary>
        /// The base service is passed in as an instance rather than a type parameter. Callers that
        /// already resolved their service reuse it, and the IDs read are always of kind "system".
        /// </summary>
        public IEnumerable<Element> ManageRelatedLogicalComponents(string elementId, ISolManExportBl baseElementService, Element baseSymbioElement, string relatedKey, JsonStructure jsonStructure, ExternalSystemDataSolMan systemData)
        {
            try
            {
                var relatedSolManIds = baseElementService.GetRelatedIdsFromSolmanStructure(elementId, jsonStructure, "system");
                Func<string, ExternalSystemDataSolMan, JsonStructure, Element> createLogicalComponentGroupDelegate = GetOrCreateLogicalComponentGroup;
                var symbioLogicalGroups = GetRelatedElements(relatedSolManIds, createLogicalComponentGroupDelegate, systemData, jsonStructure);
                return AddRelated<LogicalComponentGroupExport>(baseSymbioElement, elementId, symbioLogicalGroups, relatedKey, systemData, jsonStructure);
            }
            catch (Exception)
            {
                Log.Error("ManageRelatedLogicalComponents: Error managing related elements for element with id:" + elementId);
                return Enumerable.Empty<Element>();
            }
        }

        /// <summary>
        /// False can come either from the service itself or from an exception caught here, and the
        /// caller cannot tell which.
        /// </summary>
        public bool SyncLibraryElements<T>(JsonStructure jsonStructure, ExternalSystemDataSolMan systemData) where T : ISolManExportBl
        {
            try
            {
                var service = GetService<T>();
                return service.SyncLibraryElements(jsonStructure, systemData);
            }
            catch (Exception e)
            {
                Log.Error("{methodName}: Error synchronizing library elements. Error message: {error}.", nameof(SyncLibraryElements), e.Message + (e.InnerException?.Message ?? string.Empty));
                return false;
            }
        }

        /// <summary>
        /// T is the related elements' service, not the base element's. There is no try block here,
        /// so any exception reaches the catch in the calling ManageRelated method.
        /// </summary>
        private IEnumerable<Element> AddRelated<T>(Element baseSymbioElement, string solManElementId, List<Element> symbioRelatedElements, string relatedType, ExternalSystemDataSolMan systemData, JsonStructure jsonStructure) where T : ISolManExportBl
        {
            var service = GetService<T>();
            return service.AddRelated(baseSymbioElement, solManElementId, symbioRelatedElements, systemData, relatedType, jsonStructure);
        }

        /// <summary>
        /// A null ID list makes the foreach throw, which the calling ManageRelated method catches.
        /// The order of first appearance is kept.
        /// </summary>
        private List<Element> GetRelatedElements(List<string> relatedSolManIds, Func<string, ExternalSystemDataSolMan, JsonStructure, Element> creationDelegate, ExternalSystemDataSolMan systemData, JsonStructure jsonStructure)
        {
            var relatedSymbioElements = new List<Element>();
            foreach (var item in relatedSolManIds)
            {
                // Each call may create, update and release a new element as a side effect, even if
                // that element is later dropped as a duplicate.
                var symbioElement = creationDelegate(item, systemData, jsonStructure);
                // An element is skipped if either its VersionId or its Id matches one already
                // kept. For example, IDs ["x","y","z"] return E1 (Id 1, VersionId 10), then null,
                // then E2 (Id 2, VersionId 10). y is skipped as null and z is skipped for its
                // repeated VersionId, so the result is [E1].
                if (!(symbioElement is null) &&
                    !relatedSymbioElements.Any(x => x.VersionId.Equals(symbioElement.VersionId)) &&
                    !relatedSymbioElements.Any(x => x.Id.Equals(symbioElement.Id)))
                    relatedSymbioElements.Add(symbioElement);
            }

            return relatedSymbioElements;
        }

        /// <summary>
        /// The match compares full names exactly, so T must be the concrete service class. Passing
        /// an interface or a base class matches no runtime type and returns null.
        /// </summary>
        private ISolManExportBl GetService<T>() where T : ISolManExportBl
        {
            string className = typeof(T).FullName;
            return _solManExportServices.FirstOrDefault(x => x.GetType().FullName.Equals(className));
        }

        #endregion Methods
    }
}
