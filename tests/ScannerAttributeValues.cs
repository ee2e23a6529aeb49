using System.Collections.Generic;

namespace NGCommRSM.Tests
{
    /// <summary>
    /// The caller's attribute values: an attrib_list for one scanner
    /// </summary>
    internal sealed class ScannerAttributeValues : IScannerAttributeValues
    {
        public ScannerAttributeValues(IScanner scanner, string attributes)
        {
            Scanner = scanner;
            // attributes must already be attribute elements, as Attribute builds them; only the
            // enclosing attrib_list is added here.
            AttributeValues = "<attrib_list>" + attributes + "</attrib_list>";
        }

        public string AttributeValues { get; private set; }
        public List<int> ExceptionList { get; } = new List<int>();
        public List<int> ExclusionList { get; } = new List<int>();
        public int GroupDelay { get; set; }
        public int GroupSize { get; set; }
        public IScanner Scanner { get; private set; }

        /// <summary>An attribute element, written as the library returns them: with no white space around</summary>
        public static string Attribute(int id, string datatype, string value)
        {
            // Attribute(1, "F", "True") gives
            // "<attribute><id>1</id><datatype>F</datatype><value>True</value></attribute>".
            return "<attribute><id>" + id + "</id><datatype>" + datatype + "</datatype><value>" + value + "</value></attribute>";
        }
    }
}
