namespace SolManConnector.SapSolManService.Constants
{
    /// <summary>
    ///     Contains all known SolMan executable types names. These types names are used to determine which SYMBIO SAP
    ///     best practice task type should be used to display the related SolMan executable.
    /// </summary>
    public static class SolManExecutableTypeNames
    {
        /// <summary>
        /// These are SolMan display names and are used to choose the best practice task type. They
        /// must match SolMan text exactly.
        /// </summary>
        public const string BSPAPPLICATION = "BSP Application";
        public const string CRMPEOPLECENTRICUI = "CRM People-Centric UI";
        public const string CRMWEBCLIENTAPPLICATION = "CRM WebClient Application";
        public const string CUSTOMURL = "Custom URL";
        /// <summary>
        /// This value is the same as SFAPPLICATION, so both constants match the same executable
        /// type.
        /// </summary>
        public const string EXECSFLOGCOMP = "Success Factors Application";
        public const string FIORIAPPLICATION = "Fiori Application";
        public const string JAVAWEBDYNPRO = "Java Web Dynpro";
        public const string JOBDOCUMENTATION = "Job Documentation";
        public const string PROGRAM = "Program";
        public const string SFAPPLICATION = "Success Factors Application";
        public const string TRANSACTION = "Transaction";
        public const string URL = "URL";
        public const string WEBDYNPROAPP = "Web Dynpro ABAP Application";
        public const string WEBDYNPROCONFIG = "Web Dynpro ABAP Appl. Config";
    }
}
