using Newtonsoft.Json;
using System.Collections.Generic;

namespace SolManConnector.SapSolManService.Model.Branches
{
    /// <summary>
    /// The branches of a solution in the "d" and then "results" envelope.
    /// </summary>
    public class Branches
    {
        [JsonProperty("d")]
        public BranchesResult Root { get; set; }
    }

    public class BranchesResult
    {
        [JsonProperty("results")]
        public List<Branch> Results { get; set; }
    }

    public class Branch
    {
        public string BranchId { get; set; }
        public string BranchName { get; set; }
        public string SolutionId { get; set; }
    }
}
