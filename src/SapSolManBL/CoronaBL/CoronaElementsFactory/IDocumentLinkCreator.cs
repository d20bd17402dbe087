/*
 * Declares one operation that links a document for a process from a pair of elements, using the
 * config store and the service wrapper passed in, and reports success as a bool.
 */
using Symbio.Service.Core.ConfigStore;
using Symbio.Service.Core.Data;
using System;
using Microsoft.Extensions.Configuration;
using Serilog;
using SolManConnector.SapSolManService.Constants;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using SolManConnector.SapSolManService.SapSolManServiceWrapper;

namespace SolManConnector.SapSolManBL.CoronaBL.CoronaElementsFactory
{
    public interface IDocumentLinkCreator
    {
        bool CreateDocumentLinkForProcess(Element spElement, Element mpElement, JsonStructure jsonStructure, IConfigStore configstore, ExternalSystemDataSolMan systemData, ISapSolManServiceWrapper sapSolManServiceWrapper);
    }
}
