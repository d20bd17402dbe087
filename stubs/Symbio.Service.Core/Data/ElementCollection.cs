// Stand-in for the platform SDK (Symbio.Service.Core): only the members src/ calls.
using System.Collections.Generic;

namespace Symbio.Service.Core.Data
{
    /// <summary>
    /// The element list that the platform's element routes take and answer.
    /// </summary>
    public class ElementCollection
    {
        public ElementCollection()
        {
        }

        public ElementCollection(List<Element> elements)
        {
            Elements = elements;
        }

        public List<Element> Elements { get; set; } = new List<Element>();

        /// <summary>
        /// Always the number of Elements; a value set here is not kept.
        /// </summary>
        public int Count
        {
            get => Elements?.Count ?? 0;
            set { }
        }
    }

    public class ElementCollection<T>
    {
        public List<T> Elements { get; set; } = new List<T>();
    }
}
