namespace SolManConnector.SapSolManBL
{
    using System.Collections.Generic;
    using Symbio.Service.Core.Data;

    /// <summary>
    /// External system data class.
    /// </summary>
    public class ExternalSystemDataSolMan
    {
        /// <summary>
        /// Gets or sets the default data culture.
        /// </summary>
        /// <value>
        /// The default data culture.
        /// </value>
        public int DefaultDataCulture { get; set; }

        /// <summary>
        /// Gets or sets a collection of mandatory languages.
        /// </summary>
        /// <value>
        /// A collection consisting of mandatory language data.
        /// </value>
        public List<int> MandatoryLanguages { get; set; }

        /// <summary>
        /// Gets or sets the Service URL which is used for creating usernames for the tokens.
        /// </summary>
        /// <value>
        /// A Service URL.
        /// </value>
        public string ServiceUrl { get; set; }

        /// <summary>
        /// Gets or sets the URL for SolMan API.
        /// </summary>
        /// <value>
        /// The URL for SolMan API.
        /// </value>
        public string SolManApiUrl { get; set; }

        /// <summary>
        /// Gets or sets the SolMan branch id.
        /// </summary>
        /// <value>
        /// The SolMan branch id.
        /// </value>
        public string SolManBranchId { get; set; }

        /// <summary>
        /// Gets or sets the SolMan HTTP headers.
        /// </summary>
        /// <value>
        /// The SolMan HTTP headers.
        /// </value>
        public string SolManHttpHeaders { get; set; }

        /// <summary>
        /// Gets or sets the SolMan password.
        /// </summary>
        /// <value>
        /// The SolMan password.
        /// </value>
        public string SolManPassword { get; set; }

        /// <summary>
        /// Gets or sets the SolMan solution id.
        /// </summary>
        /// <value>
        /// The SolMan solution id.
        /// </value>
        public string SolManSolutionId { get; set; }

        /// <summary>
        /// Gets or sets the SolMan username.
        /// </summary>
        /// <value>
        /// The SolMan username.
        /// </value>
        public string SolManUsername { get; set; }

        /// <summary>
        /// Gets or sets the URL for Symbio Rest API.
        /// </summary>
        /// <value>
        /// The URL for Symbio Rest API.
        /// </value>
        public string SymbioApiUrl { get; set; }

        /// <summary>
        /// Gets or sets the Symbio tenant id.
        /// </summary>
        /// <value>
        /// The Symbio tenant id.
        /// </value>
        public string SymbioTenantId { get; set; }

        /// <summary>
        /// Gets or sets the Symbio token.
        /// </summary>
        /// <value>
        /// The Symbio token.
        /// </value>
        public string SymbioToken { get; set; }

        /// <summary>
        /// Gets or sets the token proxy.
        /// </summary>
        /// <value>
        /// The token proxy.
        /// </value>
        public Element TokenProxy { get; set; }
    }
}
