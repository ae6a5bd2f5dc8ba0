using System.Runtime.InteropServices;

public struct _iobuf { }
// Both hold a 4-byte GCHandle value at offset 0 (Module1.AllocHandle).
[StructLayout(LayoutKind.Sequential, Size = 4)]
public struct GcHandleSlot { }
[StructLayout(LayoutKind.Sequential, Size = 4)]
public struct LanguageSupport { }
// The message string of a logic_error or runtime_error; its text pointer is at offset 0.
public struct ErrorMessageString { }
internal class ThisModule { }
internal enum __enative_startup_state { __uninitialized, __initializing, __initialized }

namespace Core
{
    public class Progress { public enum State { NotStarted } }
}
namespace StdRuntime { }
