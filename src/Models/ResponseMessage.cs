/*
 * View models for the connector's pages. ResponseMessage carries a single text shown by the
 * Response view and reused as the sub-process page model. ScopeSelection carries the scope
 * dropdown options, the three last-sync strings and the scope chosen in a posted form.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using System.Collections.Generic;

namespace SolManConnector.Models
{
    public class ResponseMessage
    {
        public string Message { get; set; }

    }

    public class  ScopeSelection
    {
        public ScopeSelection() 
        { 
        }

        /// <summary>
        /// Each dictionary entry becomes one option: the key is the submitted value and the value
        /// is the visible text. A null dictionary makes foreach throw.
        /// </summary>
        public ScopeSelection(Dictionary<string, string> scopes)
        {
            foreach(var scope in scopes)
            {
                ScopeList.Add(new SelectListItem()
                {
                    Text = scope.Value,
                    Value = scope.Key,
                });
            }            
        }

        /// <summary>
        /// Created inline, so the parameterless constructor used by model binding and the library
        /// page leaves an empty list.
        /// </summary>
        public List<SelectListItem> ScopeList { get; } = new List<SelectListItem>();
        
        public string LastSuccessSync { get; set; }
        public string LastSync { get; set; }
        public string LastSyncInfo { get; set; }
        public string SelectedScope { get; set; }
    }
}
