namespace SolManConnector.SapSolManService.Constants
{
    /// <summary>
    ///     Provides all json element names of the SolMan json structure.
    /// </summary>
    public static class SolManJsonStructureElement
    {
        #region Public Fields

        /// <summary>
        /// These are JSON property names of the SolMan structure, and they match
        /// SerializationConstants value for value.
        /// </summary>
        public const string ELEMENTNAMES = "ELEMENT-NAMES";
        public const string GRAPHIC = "Graphic";
        public const string NODES = "NODES";
        public const string NODESSTRUCTURE = "NODES-STRUCTURE";

        #endregion Public Fields
    }
}
