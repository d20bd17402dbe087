namespace SolManConnector.SapSolManBL.ImportBL
{
    /// <summary>
    /// Implements a data transfer object for dummies.
    /// </summary>
    /// <seealso cref="System.Object" />
    public class DummySolManIds
    {
        /// <summary>
        /// Gets or sets the non sap solman id.
        /// </summary>
        /// <value>
        /// The non sap solman id.
        /// </value>
        public string DummyNonSAPSolmanId { get; set; }

        /// <summary>
        /// Gets or sets the sap solman id.
        /// </summary>
        /// <value>
        /// The sap solman id.
        /// </value>
        public string DummySAPSolmanId { get; set; }
    }
}
