using System;

namespace SolManConnector.SapSolManBL.Exceptions
{
    /// <summary>
    /// A rule of the sync was broken, e.g. a structure that cannot be synchronized.
    /// </summary>
    public class BusinessLogicException : Exception
    {
        public BusinessLogicException(string message) : base(message)
        {
        }

        public BusinessLogicException(Exception innerException) : base(innerException?.Message, innerException)
        {
        }
    }
}
