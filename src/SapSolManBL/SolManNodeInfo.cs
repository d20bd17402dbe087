namespace SolManConnector.SapSolManBL
{
    /// <summary>
    /// Information about SolMan element.
    /// </summary>
    public class SolManNodeInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SolManNodeInfo"/> class.
        /// </summary>
        public SolManNodeInfo()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SolManNodeInfo"/> class.
        /// </summary>
        public SolManNodeInfo(string solmanNodeId, string solmanNodeObjectType)
        {
            // The id and object type are stored exactly as given, with no check for null or empty
            // values, so callers must supply both when they rely on them.
            SolmanNodeId = solmanNodeId;
            SolmanNodeObjectType = solmanNodeObjectType;
        }

        /// <summary>
        /// Gets or sets the SolMan id for node.
        /// </summary>
        /// <value>
        /// The solman node id.
        /// </value>
        public string SolmanNodeId { get; set; }

        /// <summary>
        /// Gets or sets the SolMan type for node.
        /// </summary>
        /// <value>
        /// The solman node object type.
        /// </value>
        public string SolmanNodeObjectType { get; set; }
    }
}
