// Stand-in for the platform SDK (Symbio.Service.Core): only the members src/ calls.
namespace Symbio.Service.Core
{
    /// <summary>
    /// Names of the platform's relations between elements.
    /// </summary>
    public enum RelationsTypes
    {
        author,
        owner
    }
}
