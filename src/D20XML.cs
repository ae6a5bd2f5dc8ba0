using System.Runtime.InteropServices;

namespace D20XML
{
    /// <summary>
    /// File name at 0 and line at 4 (InitXmlParser); the loaded text buffer at 524, read between
    /// the offsets at 528 and 532 (FreeXmlParseBuffer, FileHash): 528 is the read position that
    /// ReadChar advances and UnreadChar steps back, 532 the length in characters.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 536)]
    public struct XMLParse { }
    /// <summary>
    /// Five 4-byte slots, all zeroed by ResetTag: name at 0, attribute list at 4, text at 8,
    /// end-tag flag at 12 and empty-tag flag at 16 (ParseTag).
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 20)]
    public struct Tag { }
    /// <summary>
    /// Next attribute at 0, name at 4 and value at 8 (FreeAttributeList).
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 12)]
    public struct TagAttribute { }
}
