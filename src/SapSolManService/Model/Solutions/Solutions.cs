using Newtonsoft.Json;
using System.Collections.Generic;

namespace SolManConnector.SapSolManService.Model.Solutions
{
    /// <summary>
    /// The solutions of the SolMan system in the "d" and then "results" envelope.
    /// </summary>
    public class Solutions
    {
        [JsonProperty("d")]
        public SolutionsResult Root { get; set; }
    }

    public class SolutionsResult
    {
        [JsonProperty("results")]
        public List<Solution> Results { get; set; }
    }

    public class Solution
    {
        public string SolutionId { get; set; }
        public string SolutionName { get; set; }
    }
}
