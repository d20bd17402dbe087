namespace SolManConnector.SapSolManService.Constants
{
    using System.Collections.Generic;

    /// <summary>
    /// Static class declaring SolMan diagram layout concept type constants.
    /// </summary>
    public static class SolManDiagramLayoutConcept
    {
        /// <summary>
        /// Represents Boundary event as layout concept.
        /// </summary>
        public const string BOUNDARYEVENT = "BoundaryEvent";

        /// <summary>
        /// Represents Data object as layout concept.
        /// </summary>
        public const string DATAOBJECT = "DataObject";

        /// <summary>
        /// Represents Data store as layout concept.
        /// </summary>
        public const string DATASTORE = "DataStore";

        /// <summary>
        /// Represents End event as layout concept.
        /// </summary>
        public const string ENDEVENT = "EndEvent";

        /// <summary>
        /// Represents free components as layout concept.
        /// </summary>
        public const string FREECOMPONENT = "FreeComponent";

        /// <summary>
        /// Represents free task as layout concept.
        /// </summary>
        public const string FREETASK = "FreeTask";

        /// <summary>
        /// Represents Gateway as layout concept.
        /// </summary>
        public const string GATEWAY = "Gateway";

        /// <summary>
        /// Represents Intermediate event as layout concept.
        /// </summary>
        public const string INTERMEDIATE_EVENT = "IntermediateEvent";

        /// <summary>
        /// Represents Lane as layout concept.
        /// </summary>
        public const string LANE = "Lane";

        /// <summary>
        /// Represents Pool as layout concept.
        /// </summary>
        public const string POOL = "Pool";

        /// <summary>
        /// Represents Process as layout concept.
        /// </summary>
        public const string PROCESS = "Process";

        /// <summary>
        /// Represents Reference as layout concept.
        /// </summary>
        public const string REFERENCE = "Reference";

        /// <summary>
        /// Represents Sequence flow as layout concept.
        /// </summary>
        public const string SEQUENCEFLOW = "SequenceFlow";

        /// <summary>
        /// Represents Start event as layout concept.
        /// </summary>
        public const string STARTEVENT = "StartEvent";

        /// <summary>
        /// Represents system as layout concept.
        /// </summary>
        public const string SYSTEM = "System";

        /// <summary>
        /// Represents Task as layout concept.
        /// </summary>
        public const string TASK = "Task";

        /// <summary>
        /// Represents Text annotation as layout concept.
        /// </summary>
        public const string TEXTANNOTATION = "TextAnnotation";

        /// <summary>
        /// Represents Transaction as layout concept.
        /// </summary>
        public const string TRANSACTION = "Transaction";

        /// <summary>
        /// Returns a list containing all available layout concepts.
        /// </summary>
        /// <returns>List of available diagram elements type.</returns>
        public static IEnumerable<string> GetAvailableDiagramElements()
        {
            // Only flow-node concepts are listed here; pools, lanes, sequence flows, data objects,
            // annotations and the other layout concepts declared above are never yielded. The
            // order runs events first, then task kinds, then gateway, and callers iterating the
            // sequence see that order.
            yield return STARTEVENT;
            yield return ENDEVENT;
            yield return INTERMEDIATE_EVENT;
            yield return TASK;
            // Free task and transaction are listed as separate diagram element types next to task,
            // so a check against this sequence treats each of the three as its own accepted kind
            // rather than folding them into task.
            yield return FREETASK;
            yield return TRANSACTION;
            yield return GATEWAY;
        }
    }
}
