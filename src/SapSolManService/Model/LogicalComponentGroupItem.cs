/*
 * Data shapes for a JSON reply whose object under "d" holds a "results" array of logical component
 * groups, each carrying a group id, a group title and a solution id.
 */
using Newtonsoft.Json;

namespace SolManConnector.SapSolManService.Model
{
    public class LogicalComponentGroupItem
    {
        public string LogicalComponentGroupId { get; set; }
        public string LogicalComponentGroupTitle { get; set; }
        public string SolutionId { get; set; }
    }

    public class LogicalComponentGroupRoot
    {
        [JsonProperty("results")]
        public LogicalComponentGroupItem[] items { get; set; }
    }

    public class LogicalComponentGroupSetRoot
    {
        [JsonProperty("d")]
        public LogicalComponentGroupRoot root { get; set; }
    }
}
