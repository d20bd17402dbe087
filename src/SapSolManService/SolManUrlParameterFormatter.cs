/*
 * Turns each Refit URL parameter into a string with Convert.ToString, ignoring its attributes and
 * declared type.
 */
using System;
using System.Reflection;
using Refit;

namespace SolManConnector.SapSolManService
{
    internal class SolManUrlParameterFormatter : IUrlParameterFormatter
    {
        public string Format(object value, ICustomAttributeProvider attributeProvider, Type type)
        {
            return Convert.ToString(value);
        }
    }
}
