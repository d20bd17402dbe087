using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace SolManConnector.Utility
{
    public static class XmlHelperService
    {

        /// <summary>
        /// Removes xml content attributes
        /// </summary>
        /// <param name="xmlString">XML content string</param>
        /// <returns></returns>
        public static string RemoveXmlAttributesAndComments(this string xmlString)
        {
            // Null, empty and whitespace-only input all yield an empty string.
            if (string.IsNullOrWhiteSpace(xmlString))
                return string.Empty;

            // Plain text without markup is returned unchanged.
            if (!xmlString.Contains("<"))
                return xmlString;

            //No need to waste resources for removing xml content attributes if string is not valid xml
            if (!IsValidXml(xmlString, out var cleanedXml)) return xmlString;

            foreach (var xElement in cleanedXml.Descendants()) xElement.RemoveAttributes();
            cleanedXml.DescendantNodes().OfType<XComment>().Remove();


            // Only the root element is kept, so any XML declaration is dropped.
            var content = cleanedXml.Root.ToString();
            content = content.Replace("<i>", "");
            content = content.Replace("</i>", "");
            content = content.Replace("<b>", "");
            content = content.Replace("</b>", "");
            content = content.Replace("<u>", "");
            content = content.Replace("</u>", "");
            // Superscript text is kept in parentheses, e.g. "x<sup>2</sup>" becomes "x(2)".
            content = content.Replace("<sup>", "(");
            content = content.Replace("</sup>", ")");

            //We don't need this step for validation but we want to return valid xml and we should remove incompleted xml tags
            if (!IsValidXml(content, out cleanedXml)) return string.Empty;

            return content;
        }

        private static bool IsValidXml(this string xml, out XDocument parsedXml)
        {
            parsedXml = null;
            try
            {
                parsedXml = XDocument.Parse(xml);
                return true;
            }
            catch (XmlException xmlException)
            {
                return false;
            }
            catch (Exception e)
            {
                return false;
            }
        }
    }
}
