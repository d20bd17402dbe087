/*
 * Two default names for SYMBIO documents: a category key and a label.
 */
namespace SolManConnector.SapSolManService.Constants
{
    public static class SymbioDocumentDefaultNames
    {
        public const string DOCCATEGORY = "documentCategory";
        public const string SAPDOCUMENTS = "SAP Documents";
    }
}
