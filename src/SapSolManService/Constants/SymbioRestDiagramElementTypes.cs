namespace SolManConnector.SapSolManService.Constants
{
    /// <summary>
    ///     Contains all known diagram element types that are part of the object/proxy structure for customer processes.
    /// </summary>
    public static class SymbioRestDiagramElementTypes
    {
        /// <summary>
        /// Diagram element type names used by the REST layer. These are camelCase, unlike the OTX
        /// and STX codes.
        /// </summary>
        public const string CONDITION = "condition";
        public const string ENDEVENT = "evEnd";
        public const string EVENTINTERMEDIATE = "evIntermediate";
        public const string GATEWAYRULEAND = "ruleAnd";
        public const string GATEWAYRULEOR = "ruleOr";
        public const string GATEWAYRULEXOR = "ruleXor";
        public const string GLOBALTASK = "globalTask";
        /// <summary>
        /// The interface element is stored as a process interface placeholder.
        /// </summary>
        public const string INTERFACE = "processInterfacePlaceholder";
        public const string SCENARIO = "scenario";
        public const string STARTEVENT = "evStart";
        public const string SUBPROCESS = "subProcess";
        public const string TASK = "task";
    }
}
