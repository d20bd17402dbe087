using SolManConnector.SapSolManService.HelperServices;
using Symbio.Service.Core.Data;

namespace SolManConnector.SapSolManService.Utility
{
    public static class ElementExtensions
    {
        /// <summary>
        /// Removes every attribute except name and state1, as CommonSymbioUtility does.
        /// </summary>
        public static bool RemoveUnnecessaryAttributes(this Element element) => CommonSymbioUtility.RemoveUnnecessaryAttributes(element);
    }
}
