/*
 * Read-only description of attribute values for one scanner, with integer exception and exclusion
 * lists and group size and delay settings.
 */
using System.Collections.Generic;

namespace NGCommRSM 
{
    public interface IScannerAttributeValues
    {
        string AttributeValues { get; }
        List<int> ExceptionList { get; }
        List<int> ExclusionList { get; }
        int GroupDelay { get; }
        int GroupSize { get; }
        IScanner Scanner { get; }
    }
}
