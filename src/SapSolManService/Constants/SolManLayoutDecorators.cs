/*
 * ABAP-XML templates in asx:abap envelopes for data contexts and layout decorators. Each one is
 * completed by filling its numbered placeholders with a composite-format call.
 */
namespace SolManConnector.SapSolManService.Constants
{
    /// <summary>
    ///     Provides all layout decorator types based on the SolMan types.
    /// </summary>
    public static class SolManLayoutDecorators
    {
        #region Public Fields

        /// <summary>
        /// {0} fills REFERENCE_ID and {1} fills ARTIFACT_UID, while DIAGRAM_UID stays empty. That
        /// empty element is the only difference from DATAWITHDIAGRAM, where {2} fills it.
        /// </summary>
        public const string DATA = "<?xml version='1.0'encoding='utf-16'?><asx:abap xmlns:asx='http://www.sap.com/abapxml' version='1.0'><asx:values><CONTEXT><REFERENCE_ID>{0}</REFERENCE_ID><ARTIFACT_UID>{1}</ARTIFACT_UID><DIAGRAM_UID/><IS_DEFAULT/></CONTEXT></asx:values></asx:abap>";
        public const string DATAWITHDIAGRAM = "<?xml version='1.0'encoding='utf-16'?><asx:abap xmlns:asx='http://www.sap.com/abapxml' version='1.0'><asx:values><CONTEXT><REFERENCE_ID>{0}</REFERENCE_ID><ARTIFACT_UID>{1}</ARTIFACT_UID><DIAGRAM_UID>{2}</DIAGRAM_UID><IS_DEFAULT/></CONTEXT></asx:values></asx:abap>";
        /// <summary>
        /// Unlike the two data templates, this value starts with U+FEFF, a byte order mark
        /// character, and {0} fills DECORATOR1. LAYOUTDECORATOREMPTY is the same payload with
        /// DECORATOR1 empty and no placeholder.
        /// </summary>
        public const string LAYOUTDECORATOR = "\uFEFF<?xml version='1.0'encoding='utf-16'?><asx:abap xmlns:asx='http://www.sap.com/abapxml' version='1.0'><asx:values><CONTEXT><DECORATOR><DECORATOR1>{0}</DECORATOR1><DECORATOR2/><DECORATOR3/></DECORATOR><IS_ADHOC/><IS_COLLAPSED/><IS_NON_INTERRUPTING/><IS_COMPLEX/></CONTEXT></asx:values></asx:abap>";
        public const string LAYOUTDECORATOREMPTY = "\uFEFF<?xml version='1.0'encoding='utf-16'?><asx:abap xmlns:asx='http://www.sap.com/abapxml' version='1.0'><asx:values><CONTEXT><DECORATOR><DECORATOR1/><DECORATOR2/><DECORATOR3/></DECORATOR><IS_ADHOC/><IS_COLLAPSED/><IS_NON_INTERRUPTING/><IS_COMPLEX/></CONTEXT></asx:values></asx:abap>";

        #endregion Public Fields
    }
}
