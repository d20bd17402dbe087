// Stand-in for the platform SDK (Symbio.Service.Core): only the members src/ calls.
namespace Symbio.Service.Core.Data
{
    /// <summary>
    /// One value of a link attribute ("links", "viewerLinks", "editorLinks").
    /// </summary>
    public class Link
    {
        public string Title { get; set; }

        public string Address { get; set; }

        public string FullAddress { get; set; }
    }
}
