/*
 * Shape attribute names in an "application/x-attribute" form, one for a shape gid and one for a
 * shape id.
 */
namespace SolManConnector.SapSolManService.Constants
{
    public static class GlobalTaskShapeApplicationAttributes
    {
        public const string APPLICATION_ATTRIBUTE_SHAPE_SOLMAN_SHAPE_GID = "application/x-attribute.solman-solmanShapeGid";
        public const string APPLICATION_ATTRIBUTE_SHAPE_SOLMAN_SHAPE_ID = "application/x-attribute.solman-solmanShapeId";
    }
}
