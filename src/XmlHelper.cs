/*
 * Static helpers that read the text of a named child element from an XmlNode and parse it with
 * en-US number formatting. They fall back to a fixed default when the element is absent, has no
 * child node, or fails to parse. Only the string reader lets exceptions reach the caller.
 * BuildNoteString writes a single element in the form these readers accept, with booleans as 1 or
 * 0, and UnescapeXML reverses the five standard entity escapes.
 */
using System;
using System.Xml;
using System.Text;
using System.Globalization;

namespace IxtaNex
{
    public class XmlHelper
    {
        /// <summary>
        /// Returns an empty string when the element is missing or has no child nodes, since the
        /// XmlNodeList indexer yields null past the end. If the first child is an element rather
        /// than text, its Value is null and null is returned. Exceptions are rethrown, so a null
        /// node raises one here, unlike the numeric readers.
        /// </summary>
        public static string GetXmlStringValue(XmlNode node, string tagName)
        {
            string sVal = "";

            try
            {

                if (node[tagName] != null)
                {
                    if (node[tagName].ChildNodes[0] != null)
                        sVal = node[tagName].ChildNodes[0].Value;
                }
            }
            catch
            {
                throw;
            }

            return (sVal);
        }

        /// <summary>
        /// Returns 0 when the element is missing, empty, non-numeric or out of Int32 range; for
        /// example, "3000000000" overflows and yields 0. A null node also returns 0, because the
        /// exception is caught.
        /// </summary>
        public static int GetXmlIntValue(XmlNode node, string tagName)
        {
            int iVal = 0;

            try
            {


                if (node[tagName] != null)
                {
                    if (node[tagName].ChildNodes[0] != null)
                        iVal = Int32.Parse(node[tagName].ChildNodes[0].Value, new CultureInfo("en-us"));

                }
            }
            catch (Exception)
            {
            }

            return (iVal);
        }

        /// <summary>
        /// A negative value such as "-1" cannot be parsed as unsigned and yields 0.
        /// </summary>
        public static uint GetXmlUIntValue(XmlNode node, string tagName)
        {
            uint uVal = 0;
            try
            {
                if (node[tagName] != null)
                {
                    if (node[tagName].ChildNodes[0] != null)
                        uVal = UInt32.Parse(node[tagName].ChildNodes[0].Value, new CultureInfo("en-us"));
                }
            }
            catch (Exception)
            {
            }

            return (uVal);
        }

        /// <summary>
        /// Differs from GetXmlIntValue only in its default of -1 and an explicit null check on
        /// node, so a parsed -1 and a missing value look the same.
        /// </summary>
        public static Int32 GetXmlInt32Value(XmlNode node, string tagName)
        {
            Int32 iVal = -1;

            try
            {


                if (node != null)
                {
                    if (node[tagName] != null)
                    {
                        if (node[tagName].ChildNodes[0] != null)
                            iVal = Int32.Parse(node[tagName].ChildNodes[0].Value, new CultureInfo("en-us"));
                    }

                }
            }
            catch (Exception)
            {
            }

            return (iVal);

        }

        public static UInt32 GetXmlUInt32Value(XmlNode node, string tagName)
        {
            UInt32 uiVal = 0;

            try
            {
                if (node[tagName] != null)
                {
                    if (node[tagName].ChildNodes[0] != null)
                        uiVal = UInt32.Parse(node[tagName].ChildNodes[0].Value, new CultureInfo("en-us"));
                }

            }
            catch (Exception)
            {
            }

            return (uiVal);
        }

        /// <summary>
        /// Returns 0 for a missing, negative or non-numeric value.
        /// </summary>
        public static UInt64 GetXmlUInt64Value(XmlNode node, string tagName)
        {
            UInt64 luVal = 0;

            try
            {


                if (node[tagName] != null)
                {
                    if (node[tagName].ChildNodes[0] != null)
                        luVal = UInt64.Parse(node[tagName].ChildNodes[0].Value, new CultureInfo("en-us"));
                }

            }
            catch (Exception)
            {
            }

            return (luVal);
        }

        public static Int64 GetXmlInt64Value(XmlNode node, string tagName)
        {
            Int64 liVal = 0;

            try
            {


                if (node[tagName] != null)
                {
                    if (node[tagName].ChildNodes[0] != null)
                        liVal = Int64.Parse(node[tagName].ChildNodes[0].Value, new CultureInfo("en-us"));
                }

            }
            catch (Exception)
            {
            }

            return (liVal);
        }

        /// <summary>
        /// Parsed with en-US rules, so the decimal separator is a dot: "2.5" gives 2.5 regardless
        /// of the machine's culture.
        /// </summary>
        public static float GetXmlFloatValue(XmlNode node, string tagName)
        {
            float flVal = 0;

            try
            {


                if (node[tagName] != null)
                {
                    if (node[tagName].ChildNodes[0] != null)
                        flVal = float.Parse(node[tagName].ChildNodes[0].Value, new CultureInfo("en-us"));

                }
            }
            catch (Exception)
            {
            }

            return flVal;
        }

        public static Double GetXmlDoubleValue(XmlNode node, string tagName)
        {
            Double dblVal = 0;

            try
            {


                if (node[tagName] != null)
                {
                    if (node[tagName].ChildNodes[0] != null)
                        dblVal = Double.Parse(node[tagName].ChildNodes[0].Value, new CultureInfo("en-us"));

                }
            }
            catch (Exception)
            {
            }

            return dblVal;
        }

        /// <summary>
        /// Parses an integer and returns true only when it is above zero. Text such as "true" fails
        /// to parse and, like "0" or "-1", gives false.
        /// </summary>
        public static Boolean GetXmlBoolValue(XmlNode node, string tagName)
        {
            Boolean bReturn = false;
            int iTempVal = 0;
            try
            {


                if (node[tagName] != null)
                {
                    if (node[tagName].ChildNodes[0] != null)
                    {
                        iTempVal = int.Parse(node[tagName].ChildNodes[0].Value, new CultureInfo("en-us"));

                        if (iTempVal > 0)
                            bReturn = true;
                    }

                }

            }
            catch (Exception)
            {
            }

            return bReturn;
        }

        /// <summary>
        /// Defaults to -1 instead of 0 when the element is missing or unparsable.
        /// </summary>
        public static long GetXmlLongValue(XmlNode node, string tagName)
        {
            long val = -1;

            try
            {
                if (node[tagName] != null)
                {
                    if (node[tagName].ChildNodes[0] != null)
                        val = long.Parse(node[tagName].ChildNodes[0].Value, new CultureInfo("en-us"));
                }
            }
            catch (Exception)
            {
            }

            return (val);
        }

        /// <summary>
        /// Booleans are written as 1 or 0, which GetXmlBoolValue reads back. Other values use
        /// ToString, with &amp;, &lt;, &gt;, quotes and apostrophes escaped, so ("Name", "a&amp;b")
        /// gives &lt;Name&gt;a&amp;amp;b&lt;/Name&gt;. The element name is not escaped, and a null
        /// value throws.
        /// </summary>
        public static String BuildNoteString(String nodeName, Object NodeValue)
        {
            StringBuilder noteBuilder = new System.Text.StringBuilder();
            noteBuilder.Append("<");
            noteBuilder.Append(nodeName);
            noteBuilder.Append(">");
            if (NodeValue.GetType() == true.GetType())
            {
                if (NodeValue.ToString() == "True")
                    noteBuilder.Append("1");
                else
                    noteBuilder.Append("0");
            }
            else
                noteBuilder.Append(System.Security.SecurityElement.Escape(NodeValue.ToString()));
            noteBuilder.Append("</");
            noteBuilder.Append(nodeName);
            noteBuilder.Append(">");

            return noteBuilder.ToString();
        }

        //Replacing &amp; etc with their corresponding XML sequences.
        public static string UnescapeXML(string input)
        {
            // Null and empty input come back unchanged. &amp; is replaced last so an escaped
            // entity survives one pass: "&amp;lt;" becomes "&lt;", not "<".
            if (string.IsNullOrEmpty(input)) return input;

            return input.Replace("&lt;", "<")
                        .Replace("&gt;", ">")
                        .Replace("&quot;", "\"")
                        .Replace("&apos;", "'")
                        .Replace("&amp;", "&");
        }
    }
}
