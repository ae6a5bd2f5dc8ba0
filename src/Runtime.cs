using System.Runtime.InteropServices;

public struct _iobuf { }
public struct GcHandleSlot { }
public struct LanguageSupport { }
internal class ThisModule { }
internal enum __enative_startup_state { __uninitialized, __initializing, __initialized }

namespace Core
{
    public class Progress { public enum State { NotStarted } }
}
namespace StdRuntime { }
