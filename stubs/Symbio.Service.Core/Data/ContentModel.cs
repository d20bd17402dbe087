// Stand-in for the platform SDK (Symbio.Service.Core): only the members src/ calls.
using System.Collections.Generic;

namespace Symbio.Service.Core.Data
{
    /// <summary>
    /// The content (diagram) of an element as it is written: one model per shape.
    /// </summary>
    public class ContentModelCollection
    {
        public List<ContentModel> ContentModels { get; set; } = new List<ContentModel>();
    }

    /// <summary>
    /// A shape to write: the element it shows and where it stands in the diagram.
    /// </summary>
    public class ContentModel
    {
        public Element Element { get; set; }

        public ContentShapeInfo ContentShapeInfo { get; set; }
    }

    /// <summary>
    /// The index of a shape within one write, and the indexes of the shapes that lead to it.
    /// </summary>
    public class ContentShapeInfo
    {
        public int Index { get; set; }

        public List<int> Predecessors { get; set; }
    }

    /// <summary>
    /// The answer to a content write: the element id that each written shape index got.
    /// </summary>
    public class ResponseContentShapeInfoCollection
    {
        public List<ResponseContentShapeInfo> ResponseContentShapeInfoElements { get; set; } = new List<ResponseContentShapeInfo>();
    }

    public class ResponseContentShapeInfo
    {
        public int Index { get; set; }

        public string Id { get; set; }
    }
}
