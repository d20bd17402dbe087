// Stand-in for the platform SDK (Symbio.Service.Core): only the members src/ calls.
using System;
using System.Collections.Generic;

namespace Symbio.Service.Core.Data
{
    /// <summary>
    /// A stereotype of an element type, known to the connector by its ExternalId.
    /// </summary>
    public class StereotypeModel
    {
        public Guid? Id { get; set; }

        /// <summary>
        /// The element type the stereotype belongs to.
        /// </summary>
        public string Type { get; set; }

        public string ExternalId { get; set; }

        /// <summary>
        /// Names by LCID.
        /// </summary>
        public Dictionary<int, string> Names { get; set; } = new Dictionary<int, string>();

        public bool IsNotSelectable { get; set; }

        public bool? SetReadOnly { get; set; }
    }

    /// <summary>
    /// A list of models as the platform answers it.
    /// </summary>
    public class ModelCollection<T>
    {
        public List<T> Values { get; set; } = new List<T>();
    }

    /// <summary>
    /// A state transition that an element can take.
    /// </summary>
    public class TransitionModel
    {
        public string TransitionId { get; set; }

        public string TargetState { get; set; }
    }

    /// <summary>
    /// The platform's information: the cultures every element needs a name in, and the culture of
    /// data without a language of its own.
    /// </summary>
    public class InfoModel
    {
        public List<int> MandatoryCultures { get; set; } = new List<int>();

        public int DefaultDataCulture { get; set; }
    }
}
