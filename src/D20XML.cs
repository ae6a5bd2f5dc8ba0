using System.Runtime.InteropServices;

namespace D20XML
{
    /// <summary>
    /// File name at 0 and line at 4 (InitXmlParser); the loaded text buffer at 524, read between
    /// the offsets at 528 and 532 (FreeXmlParseBuffer, FileHash).
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 536)]
    public struct XMLParse { }
    /// <summary>
    /// Five 4-byte slots, all zeroed by ResetTag.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 20)]
    public struct Tag { }
    /// <summary>
    /// Next attribute at 0, name at 4 and value at 8 (FreeAttributeList).
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 12)]
    public struct TagAttribute { }
}
