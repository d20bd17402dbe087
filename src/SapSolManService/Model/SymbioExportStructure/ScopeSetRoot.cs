using Newtonsoft.Json;
using System.Collections.Generic;

namespace SolManConnector.SapSolManService.Model.SymbioExportStructure
{
    /// <summary>
    /// The scopes of a solution in the "d" and then "results" envelope.
    /// </summary>
    public class ScopeSetRoot
    {
        [JsonProperty("d")]
        public Scopes Root { get; set; }
    }

    public class Scopes
    {
        [JsonProperty("results")]
        public List<Scope> Results { get; set; }
    }

    public class Scope
    {
        public string ScopeId { get; set; }
        public string ScopeName { get; set; }
    }
}
