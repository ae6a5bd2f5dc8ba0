using System.Runtime.InteropServices;

/// <summary>A wide-character text buffer that grows as text is appended (1024 to start).</summary>
[StructLayout(LayoutKind.Explicit, Size = 20)]
public unsafe struct GrowingString
{
    [FieldOffset(4)] public char* buf;
}
