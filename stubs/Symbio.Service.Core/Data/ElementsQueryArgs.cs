// Stand-in for the platform SDK (Symbio.Service.Core): only the members src/ calls.
using Refit;

namespace Symbio.Service.Core.Data
{
    /// <summary>
    /// The query of an element read or transition. Each setter answers the same object, so calls
    /// chain; its properties become the query string (unset ones are left out).
    /// </summary>
    public class ElementsQueryArgs
    {
        /// <summary>
        /// A filter such as "name -eq 'value'".
        /// </summary>
        [AliasAs("filter")]
        public string FilterText { get; set; }

        /// <summary>
        /// Attribute names to answer, comma separated.
        /// </summary>
        [AliasAs("select")]
        public string SelectedAttributes { get; set; }

        [AliasAs("page")]
        public int? PageNumber { get; set; }

        [AliasAs("pageSize")]
        public int? PageSize { get; set; }

        [AliasAs("includeRootPath")]
        public bool? WithRootPath { get; set; }

        [AliasAs("includeAttributes")]
        public bool? WithAttributes { get; set; }

        [AliasAs("ignoreWarnings")]
        public bool? IgnoreWarnings { get; set; }

        public static ElementsQueryArgs Create()
        {
            return new ElementsQueryArgs();
        }

        public ElementsQueryArgs SetFilter(string filter)
        {
            FilterText = filter;
            return this;
        }

        public ElementsQueryArgs Select(string[] attributes)
        {
            SelectedAttributes = string.Join(",", attributes);
            return this;
        }

        /// <summary>
        /// Pages count from 1.
        /// </summary>
        public ElementsQueryArgs Page(int page, int pageSize)
        {
            PageNumber = page;
            PageSize = pageSize;
            return this;
        }

        public ElementsQueryArgs IncludeRootPath()
        {
            WithRootPath = true;
            return this;
        }

        public ElementsQueryArgs IncludeAttributes()
        {
            WithAttributes = true;
            return this;
        }

        public ElementsQueryArgs SetIgnoreWarnings()
        {
            IgnoreWarnings = true;
            return this;
        }
    }
}
