using System.Runtime.InteropServices;

namespace D20XML
{
    public struct XMLParse { }
    public struct Tag { }
    public struct TagAttribute { }
}
