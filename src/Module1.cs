/*
 * Gives a mixed-mode module its load and unload glue, plus a small C runtime built on managed
 * APIs. The static constructor allocates a GCHandle slot. LoadNativeModule counts the load in
 * ActiveRefCount, and InitializeNativeModule sets up a process-wide and a per-domain exit table
 * and hooks DomainUnload and ProcessExit to OnProcessExit. Before each load step, its failure
 * message is written into the slot, so a thrown error can name that step. On exit the domain table
 * runs, and when the count drops to zero RunNativeExit runs the process table; each table holds a
 * reference on a shared state object, taken through EnsureStateExists and dropped by RunExitTable.
 * The rest are string, memory and character routines over raw pointers and fixed byte offsets,
 * string-table references, and rules helpers that price ability scores and buy loot for a
 * D20Workspace against the carried money.
 */
using std;
using Core;
using D20RulesEngine;
using D20XML;
using StdRuntime;
using System;
using System.Diagnostics;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;

internal partial class Module1
{
	// uint.MaxValue marks a reason as unset.
	internal static uint __native_dllmain_reason = uint.MaxValue;

	/// <summary>
	/// Uses the same uint.MaxValue unset marker; IsNativeIdle treats any set value here as idle.
	/// </summary>
	internal static uint __native_vcclrit_reason = uint.MaxValue;

	/// <summary>
	/// InitializeNativeModule moves this to __initializing and then __initialized. RunNativeExit
	/// puts it back to __uninitialized after _cexit, which is what lets a non-default domain
	/// initialize again.
	/// </summary>
	internal static __enative_startup_state __native_startup_state;

	// Set once the per-process start-up has run; cleared again by RunNativeExit.
	internal static bool ShutdownPending;

	/// <summary>
	/// Set by InitializeNativeModule and cleared by RunNativeExit; while it is set,
	/// NeedsNativeInitialization is false in a non-default domain.
	/// </summary>
	internal static bool ExitPending;

	// Set when the process-wide exit functions still have to run (_cexit in RunNativeExit).
	internal static bool CexitPending;

	/// <summary>
	/// FinalizeModuleExit sets this just before the process-wide exit work; IsModuleExiting reports
	/// it.
	/// </summary>
	internal static bool IsExiting;

	// Nonzero once the unload events are hooked.
	internal static int ExitHooked;

	// Set to 1 by the first OnProcessExit, so the exit work runs only once.
	internal static int ExitHandled;

	/// <summary>
	/// Set at the end of InitializeNativeModule and cleared by ClearModuleLoaded.
	/// </summary>
	internal static bool ModuleLoaded;

	/// <summary>
	/// Each of these four progress states has a Reset method below that puts it back to NotStarted.
	/// </summary>
	internal static Core.Progress.State targetState;

	internal static Core.Progress.State previousState;

	internal static Core.Progress.State savedState;

	internal static Core.Progress.State currentState;

	// Loads of the module not yet matched by an exit.
	internal static int ActiveRefCount;

	/// <summary>
	/// Stands in for the module constructor of the mixed-mode assembly: the load glue runs once,
	/// on the first use of Module1, after the static fields are set.
	/// </summary>
	unsafe static Module1()
	{
		LanguageSupport languageSupport;
		// The slot is a GCHandle kept in languageSupport. Each load step stores its failure
		// message there, so an exception thrown later can say which step was running.
		Module1.CreateHandleSlot(&languageSupport);
		try
		{
			Module1.LoadNativeModule(&languageSupport);
		}
		finally
		{
			// Freed in the finally, whether the load succeeds or throws, so the handle does not
			// outlive the constructor.
			Module1.FreeHandleSlot(&languageSupport);
		}
	}

	internal static bool IsDllMainReasonSet()
	{
		return Module1.__native_dllmain_reason != uint.MaxValue;
	}

	internal static bool IsProcessAttach()
	{
		return Module1.__native_dllmain_reason == 1u;
	}

	internal static bool IsProcessDetach()
	{
		return Module1.__native_dllmain_reason == 0u;
	}

	internal static bool IsVcclritReasonSet()
	{
		return Module1.__native_vcclrit_reason != uint.MaxValue;
	}

	/// <summary>
	/// uint.MaxValue marks a reason as unset. The result is true when the DllMain reason is unset,
	/// when the vcclrit reason is set, or when the DllMain reason is neither attach (1) nor detach
	/// (0).
	/// </summary>
	internal static bool IsNativeIdle()
	{
		return Module1.__native_dllmain_reason == uint.MaxValue || Module1.__native_vcclrit_reason != uint.MaxValue || (Module1.__native_dllmain_reason != 1u && Module1.__native_dllmain_reason != 0u);
	}

	internal static unsafe int ReleaseCookie(void* cookie)
	{
		GC.KeepAlive(int.MaxValue);
		return 0;
	}

	internal static bool NeedsNativeInitialization()
	{
		// In the default domain, setup runs until ShutdownPending is set. In another domain,
		// ExitPending must be clear and the startup state must be __uninitialized. After
		// RunNativeExit clears the flags and resets the state, a later load sets up again.
		return (Module1.IsDefaultDomainPhase() && !Module1.ShutdownPending) || (Module1.IsAppDomainPhase() && !Module1.ExitPending && Module1.__native_startup_state == __enative_startup_state.__uninitialized);
	}

	internal static bool IsDefaultDomainPhase()
	{
		return AppDomain.CurrentDomain.IsDefaultAppDomain();
	}

	internal static bool IsAppDomainPhase()
	{
		return !AppDomain.CurrentDomain.IsDefaultAppDomain();
	}

	internal static bool IsModuleExiting()
	{
		return Module1.IsExiting;
	}

	internal static void ResetExitHooked()
	{
		Module1.ExitHooked = 0;
	}

	internal static void ResetExitGuard()
	{
		Module1.ExitHandled = 0;
	}

	internal static void ClearModuleLoaded()
	{
		Module1.ModuleLoaded = false;
	}

	internal static void ResetTargetState()
	{
		Module1.targetState = Core.Progress.State.NotStarted;
	}

	internal static void ResetPreviousState()
	{
		Module1.previousState = Core.Progress.State.NotStarted;
	}

	internal static void ResetSavedState()
	{
		Module1.savedState = Core.Progress.State.NotStarted;
	}

	internal static void ResetCurrentState()
	{
		Module1.currentState = Core.Progress.State.NotStarted;
	}

	internal unsafe static void ReportDefaultDomainLoadFailure(LanguageSupport* c)
	{
		// The message goes into the slot before throwing. LoadNativeModule's catch reads it back,
		// so the outer exception carries this text and the thrown InvalidOperationException
		// becomes its inner exception.
		Module1.SetHandleTarget((GcHandleSlot*)c, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		Module1.RaiseLoadFailure();
	}

	internal static void RaiseLoadFailure()
	{
		throw new InvalidOperationException("The C++ module failed to load while attempting to initialize the default appdomain.");
	}

	[DebuggerStepThrough]
	internal unsafe static void RegisterUnloadEvents(LanguageSupport* c)
	{
		// The message stays in the slot until a later step replaces it; if hooking the events
		// throws, LoadNativeModule reports this text.
		Module1.SetHandleTarget((GcHandleSlot*)c, "The C++ module failed to load during registration for the unload events.\n");
		Module1.RegisterDomainUnloadHandler(new EventHandler(Module1.OnProcessExit));
	}

	/// <summary>
	/// The handler is hooked to both the domain unload and the process exit; OnProcessExit runs its
	/// work only the first time.
	/// </summary>
	internal static void RegisterDomainUnloadHandler(EventHandler handler)
	{
		// Both events get the same handler; ExitHandled lets only the first of the two do the
		// work.
		AppDomain.CurrentDomain.DomainUnload += handler;
		AppDomain.CurrentDomain.ProcessExit += handler;
	}

	internal static void RunAppExitCallback()
	{
		Module1._app_exit_callback();
	}

	internal unsafe static int RunNativeExit(void* cookie)
	{
		// The process-wide table runs first and ShutdownPending is cleared. If CexitPending is
		// set, _cexit then runs both tables; any table already run has a null head and is skipped.
		Module1._exit_callback();
		Module1.ShutdownPending = false;
		if (Module1.CexitPending)
		{
			Module1._cexit();
			// Back to __uninitialized so a new load in a non-default domain sets the tables up
			// again.
			Module1.__native_startup_state = __enative_startup_state.__uninitialized;
			Module1.CexitPending = false;
		}
		Module1.ExitPending = false;
		return 0;
	}

	/// <summary>
	/// Runs the functions of one exit table, last registered first, then frees the table.
	/// _encode_pointer is the identity, so the stored table pointers are used as they are.
	/// </summary>
	internal unsafe static void RunExitTable(ref void* head, ref void* tail)
	{
		// A table never set up, or already run, has a null head; it is skipped and no state
		// reference is released.
		if (head == null)
		{
			return;
		}
		// tail points one past the last entry, so stepping back before reading runs entries in
		// reverse order: A, B, C registered run as C, B, A.
		while (tail > head)
		{
			tail = (void**)tail - 1;
			void* pf = *(void**)tail;
			// Null entries are stepped over.
			if (pf != null)
			{
				((delegate*<void>)pf)();
			}
		}
		// The block came from AllocHGlobal in _initatexit_m or _initatexit_app_domain, or from
		// ReAllocHGlobal through realloc, so FreeHGlobal matches it.
		Marshal.FreeHGlobal(new IntPtr(head));
		// Nulling head makes a second call a no-op, and it is also what lets
		// InitializeNativeModule or _atexit_m_appdomain set the table up again.
		head = null;
		tail = null;
		// Drops the reference that EnsureStateExists took when this table was set up; once both
		// tables are gone the count reaches zero and the state object's handle is freed.
		Module1.ReleaseStateRef();
	}

	/// <summary>
	/// Runs the functions registered with _atexit_m_appdomain.
	/// </summary>
	internal unsafe static void _app_exit_callback()
	{
		Module1.RunExitTable(ref Module1.__onexitbegin_app_domain, ref Module1.__onexitend_app_domain);
		// The capacity goes back to 0 to match the freed table; the next registration sets the
		// table up again with 32 entries.
		Module1.__exit_list_size_app_domain = 0u;
	}

	/// <summary>
	/// The same for the process-wide table that _initatexit_m sets up.
	/// </summary>
	internal unsafe static void _exit_callback()
	{
		Module1.RunExitTable(ref Module1.AtexitHead, ref Module1.AtexitTail);
		Module1.AtexitCapacity = 0u;
	}

	/// <summary>
	/// Runs whatever exit functions are still registered; nothing here opens streams to flush.
	/// </summary>
	internal static void _cexit()
	{
		// The domain table runs before the process-wide table.
		Module1._app_exit_callback();
		Module1._exit_callback();
	}

	[PrePrepareMethod]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal static void OnProcessExit(object source, EventArgs arguments)
	{
		// ExitHooked is set only once InitializeNativeModule has hooked the events.
		// Interlocked.Exchange returns the old value, so only the one caller that sees 0 goes on,
		// even when DomainUnload and ProcessExit both fire or race.
		if (Module1.ExitHooked != 0 && Interlocked.Exchange(ref Module1.ExitHandled, 1) == 0)
		{
			// The decrement matches the increment in LoadNativeModule; the flag records whether
			// this was the last active load, and only then does the process-wide exit run.
			bool flag = Interlocked.Decrement(ref Module1.ActiveRefCount) == 0;
			Module1.RunAppExitCallback();
			if (flag)
			{
				Module1.FinalizeModuleExit();
			}
		}
	}

	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal unsafe static void ExitAfterFailure(LanguageSupport* c, Exception innerException)
	{
		try
		{
			// Undoes LoadNativeModule's increment the same way OnProcessExit does, so a failed
			// load does not stay counted.
			bool flag = Interlocked.Decrement(ref Module1.ActiveRefCount) == 0;
			Module1.RunAppExitCallback();
			if (flag)
			{
				Module1.FinalizeModuleExit();
			}
		}
		catch (Exception ex)
		{
			Module1.ThrowNestedFailure(innerException, ex);
		}
		catch
		{
			// For a thrown object that is not an Exception there is no nested exception, so
			// ThrowNestedFailure wraps innerException alone.
			Module1.ThrowNestedFailure(innerException, null);
		}
	}

	/// <summary>
	/// The last exit of the module runs the process-wide exit work.
	/// </summary>
	internal unsafe static void FinalizeModuleExit()
	{
		// Set before the exit work, so exit functions that run inside RunNativeExit can see it
		// through IsModuleExiting.
		Module1.IsExiting = true;
		Module1.RunNativeExit(null);
	}

	/// <summary>
	/// Raised when cleaning up after a failed load fails too; both failures are kept.
	/// </summary>
	internal static void ThrowNestedFailure(Exception innerException, Exception nestedException)
	{
		// With one exception null, the other becomes the inner exception, nestedException taking
		// precedence; with both null there is no inner exception.
		if (innerException == null || nestedException == null)
		{
			throw new InvalidOperationException("The C++ module failed to clean up after a load failure.", nestedException ?? innerException);
		}
		// With both present, both are kept in the AggregateException, the load failure first.
		throw new AggregateException("The C++ module failed to clean up after a load failure.", innerException, nestedException);
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[DebuggerStepThrough]
	internal unsafe static void LoadNativeModule(LanguageSupport* c)
	{
		// Records that the increment happened, so the catch blocks undo it only in that case.
		bool flag = false;
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			Module1.SetHandleTarget((GcHandleSlot*)c, "The C++ module failed to load.\n");
			RuntimeHelpers.PrepareConstrainedRegions();
			// The increment and the flag are set inside the finally of a constrained region, so an
			// asynchronous abort cannot fall between them.
			try
			{
			}
			finally
			{
				Interlocked.Increment(ref Module1.ActiveRefCount);
				flag = true;
			}
			// The slot still holds "failed to load" unless InitializeNativeModule replaces the
			// message with a more specific one.
			Module1.InitializeNativeModule(c);
		}
		catch (Exception ex)
		{
			if (flag)
			{
				// ExitAfterFailure throws only when its own cleanup fails; otherwise control
				// reaches the throw below.
				Module1.ExitAfterFailure(c, ex);
			}
			// The slot holds the message of the last step started, so the exception names the
			// failing phase and keeps ex as its inner exception.
			Module1.ThrowModuleLoadFailure(Module1.GetHandleTarget((GcHandleSlot*)c), ex);
		}
		catch
		{
			if (flag)
			{
				Module1.ExitAfterFailure(c, null);
			}
			Module1.ThrowModuleLoadFailure(Module1.GetHandleTarget((GcHandleSlot*)c), null);
		}
	}

	/// <summary>
	/// Sets up the exit tables once per process, then hooks the unload events so that
	/// OnProcessExit runs the registered exit functions.
	/// </summary>
	internal unsafe static void InitializeNativeModule(LanguageSupport* c)
	{
		// When no setup is needed, the tables are left alone, but the events are still hooked and
		// the module is still marked loaded.
		if (Module1.NeedsNativeInitialization())
		{
			// The state stays __initializing until the last flag is set; if a step throws, it
			// stays there.
			Module1.__native_startup_state = __enative_startup_state.__initializing;
			// The process table is set up only when missing. _initatexit_m returns 0 when it
			// cannot get the state object, and that becomes the default-domain load failure.
			if (Module1.AtexitHead == null && Module1._initatexit_m() == 0)
			{
				Module1.ReportDefaultDomainLoadFailure(c);
			}
			if (Module1.__onexitbegin_app_domain == null)
			{
				Module1._initatexit_app_domain();
			}
			// These three flags mark the work left for RunNativeExit; CexitPending is what makes
			// it call _cexit and reset the startup state.
			Module1.ShutdownPending = true;
			Module1.ExitPending = true;
			Module1.CexitPending = true;
			Module1.__native_startup_state = __enative_startup_state.__initialized;
		}
		// Hooking runs on every load, whether or not setup ran. ExitHooked is set only afterwards,
		// so an event raised before this point does nothing in OnProcessExit.
		Module1.RegisterUnloadEvents(c);
		Module1.ExitHooked = 1;
		Module1.ModuleLoaded = true;
	}

	internal static void ThrowModuleLoadFailure(string message, Exception innerException)
	{
		throw new InvalidOperationException(message, innerException);
	}

	internal unsafe static LanguageSupport* CreateHandleSlot(LanguageSupport* c)
	{
		// The first 4 bytes of the LanguageSupport hold the handle's value as an int; FreeHandle,
		// SetHandleTarget and GetHandleTarget read it from there.
		Module1.AllocHandle((GcHandleSlot*)c);
		return c;
	}

	internal unsafe static void FreeHandleSlot(LanguageSupport* c)
	{
		Module1.FreeHandle((GcHandleSlot*)c);
	}

	[DebuggerStepThrough]
	internal unsafe static GcHandleSlot* AllocHandle(GcHandleSlot* c)
	{
		// A normal handle with no target yet; SetHandleTarget fills it in.
		IntPtr value = (IntPtr)GCHandle.Alloc(null);
		*(int*)c = (int)value;
		return c;
	}

	[DebuggerStepThrough]
	internal unsafe static void FreeHandle(GcHandleSlot* c)
	{
		// Reads back the same 4 bytes that AllocHandle wrote.
		IntPtr intPtr = new IntPtr(*(int*)c);
		GCHandle gchandle = (GCHandle)intPtr;
		// After freeing, the slot is zeroed so its value no longer names a handle.
		gchandle.Free();
		*(int*)c = 0;
	}

	[DebuggerStepThrough]
	internal unsafe static GcHandleSlot* SetHandleTarget(GcHandleSlot* c, string message)
	{
		IntPtr intPtr = new IntPtr(*(int*)c);
		GCHandle gchandle = (GCHandle)intPtr;
		// Each call replaces the previous message, so the slot always holds the text for the step
		// now running.
		gchandle.Target = message;
		return c;
	}

	internal unsafe static string GetHandleTarget(GcHandleSlot* c)
	{
		IntPtr intPtr = new IntPtr(*(int*)c);
		GCHandle gchandle = (GCHandle)intPtr;
		// SetHandleTarget stores strings, so the cast holds; a slot with no message set yet gives
		// null.
		return (string)gchandle.Target;
	}

	[SpecialName]
	internal unsafe static _Container_base_aux* CopyContainerBase(_Container_base_aux* c, _Container_base_aux* d)
	{
		// Returns c unchanged; nothing is copied.
		return c;
	}

	internal unsafe static sbyte* GetLogicErrorWhat(logic_error* c)
	{
		// The message string object sits 12 bytes into the error object; GetExceptionMessage reads
		// the text pointer at its start. GetRuntimeErrorWhat uses the same offset.
		return Module1.GetExceptionMessage((ErrorMessageString*)((byte*)c + 12));
	}

	internal unsafe static sbyte* GetRuntimeErrorWhat(runtime_error* c)
	{
		return Module1.GetExceptionMessage((ErrorMessageString*)((byte*)c + 12));
	}

	/// <summary>
	/// The message string object starts with the pointer to its text.
	/// </summary>
	internal unsafe static sbyte* GetExceptionMessage(ErrorMessageString* c)
	{
		return *(sbyte**)c;
	}

	internal unsafe static void _AtModuleExit_m(delegate*<void> pf)
	{
		// A nonzero result, -1 when memory runs out, ends the process through abort.
		if (Module1._atexit_m_appdomain(pf) != 0)
		{
			Module1.abort();
		}
	}

	/// <summary>
	/// Appends pf to the domain's exit table, setting the table up on first use and growing it by
	/// 32 entries when full. Returns 0, or -1 when memory runs out.
	/// </summary>
	internal unsafe static int _atexit_m_appdomain(delegate*<void> pf)
	{
		if (Module1.__onexitbegin_app_domain == null)
		{
			Module1._initatexit_app_domain();
		}
		// The number of entries in use, as a pointer difference in void* units: a tail three
		// pointers past head gives 3.
		uint num = (uint)((void**)Module1.__onexitend_app_domain - (void**)Module1.__onexitbegin_app_domain);
		// The table is full when the entries in use reach its capacity.
		if (num >= Module1.__exit_list_size_app_domain)
		{
			// Grows by 32 entries at a time, for example from 32 to 64.
			uint num2 = Module1.__exit_list_size_app_domain + 32u;
			void* grown = Module1.realloc(Module1.__onexitbegin_app_domain, num2 * (uint)sizeof(void*));
			// On failure the old table, tail and size are left as they were, since realloc keeps
			// the old block valid.
			if (grown == null)
			{
				return -1;
			}
			Module1.__onexitbegin_app_domain = Module1._encode_pointer(grown);
			// The tail is rebuilt from the new base, because the block may have moved.
			Module1.__onexitend_app_domain = (void**)Module1.__onexitbegin_app_domain + num;
			Module1.__exit_list_size_app_domain = num2;
		}
		*(void**)Module1.__onexitend_app_domain = (void*)pf;
		// The entry is stored and the tail then advances; RunExitTable walks back from this tail.
		Module1.__onexitend_app_domain = (void**)Module1.__onexitend_app_domain + 1;
		return 0;
	}

	internal static void abort()
	{
		// FailFast ends the process at once, without running the exit tables.
		Environment.FailFast("abort() was called.");
	}

	// Head of the registered facets, linked through each node's first field.
	internal unsafe static _Fac_node* FacetList;

	/// <summary>
	/// Shared by LockFacetRegistry and UnlockFacetRegistry.
	/// </summary>
	private static readonly object FacetRegistryLock = new object();

	/// <summary>
	/// One lock guards the registry whatever the lock number.
	/// </summary>
	internal static void LockFacetRegistry(int num)
	{
		// num is ignored, so every facet lock number maps to this one monitor.
		Monitor.Enter(Module1.FacetRegistryLock);
	}

	internal static void UnlockFacetRegistry(int num)
	{
		Monitor.Exit(Module1.FacetRegistryLock);
	}

	/// <summary>
	/// The node holds the next link at offset 0 and the facet pointer at offset 4, the same layout
	/// that RegisterFacet writes into its 8-byte block.
	/// </summary>
	internal unsafe static _Fac_node* InitFacetNode(_Fac_node* c, _Fac_node* _Nextarg, locale.facet* _Facptrarg)
	{
		*(_Fac_node**)c = _Nextarg;
		*(locale.facet**)((byte*)c + 4) = _Facptrarg;
		return c;
	}

	internal unsafe static void _Fac_tidy_m()
	{
		_Fac_node* ptr;
		int num;
		// Set together with taking the lock, inside the finally, so the outer finally unlocks only
		// when the lock was taken.
		bool flag = false;
		num = 0;
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
			}
			finally
			{
				Module1.LockFacetRegistry(num);
				flag = true;
			}
			while (Module1.FacetList != null)
			{
				ptr = Module1.FacetList;
				// The head moves to the next node before the current one is destroyed, because
				// destroying frees the memory that holds the next link.
				Module1.FacetList = *(_Fac_node**)Module1.FacetList;
				// Flag 1 frees the node's memory; the facet itself is only unlinked by
				// ReleaseFacetNode.
				Module1.DestroyFacetNode(ptr, 1u);
			}
		}
		finally
		{
			if (flag)
			{
				Module1.UnlockFacetRegistry(num);
			}
		}
	}

	internal unsafe static void* DestroyFacetNode(_Fac_node* c, uint d)
	{
		Module1.ReleaseFacetNode(c);
		// Bit 0 of d chooses whether the memory is freed as well; with it clear, the node is only
		// released. DestroyGrowingString and DestroyXmlParse follow the same rule.
		if ((d & 1u) != 0u)
		{
			Module1.delete(c);
		}
		return c;
	}

	/// <summary>
	/// The node does not own its facet, so releasing it only drops the facet pointer at offset 4.
	/// </summary>
	internal unsafe static void ReleaseFacetNode(_Fac_node* c)
	{
		*(locale.facet**)((byte*)c + 4) = null;
	}

	internal unsafe static void RegisterFacet(locale.facet* c)
	{
		if (Module1.FacetList == null)
		{
			// The first registration into an empty list schedules _Fac_tidy_m in the domain exit
			// table. After tidy empties the list, the next registration schedules it again.
			Module1._AtModuleExit_m(&Module1._Fac_tidy_m);
		}
		// @new throws on out-of-memory rather than returning null; the node is pushed at the head
		// of the list.
		_Fac_node* ptr = (_Fac_node*)Module1.@new(8u);
		bool flag = false;
		_Fac_node* result;
		try
		{
			if (ptr != null)
			{
				*(_Fac_node**)ptr = Module1.FacetList;
				*(locale.facet**)((byte*)ptr + 4) = c;
				result = ptr;
				flag = true;
			}
			else
			{
				result = null;
				flag = true;
			}
		}
		finally
		{
			if (!flag)
			{
				Module1.delete(ptr);
			}
		}
		// The new node becomes the head, so tidy walks the facets newest first.
		Module1.FacetList = result;
	}

	[SpecialName]
	internal unsafe static CopyableBlock* AssignCopyableBlock(CopyableBlock* c, CopyableBlock* d)
	{
		return c;
	}

	internal unsafe static void CopyBlock(CopyableBlock* target, CopyableBlock* source)
	{
		// AssignCopyableBlock returns target unchanged, so no bytes move.
		Module1.AssignCopyableBlock(target, source);
	}

	// A GCHandle (as its IntPtr) to the state object, which also serves as the state lock; null
	// when there is none.
	internal unsafe static void* StateObjectHandle;

	// References to the state object taken by AcquireStateLock.
	internal static int StateObjectRefCount;

	[DebuggerStepThrough]
	internal unsafe static void StoreStateObject(object value)
	{
		// A normal handle keeps value alive until DestroyStateObject frees it.
		Module1.StateObjectHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
	}

	[DebuggerStepThrough]
	internal unsafe static object GetStateLockObject()
	{
		if (Module1.StateObjectHandle != null)
		{
			return GCHandle.FromIntPtr(new IntPtr(Module1.StateObjectHandle)).Target;
		}
		return null;
	}

	[DebuggerStepThrough]
	internal unsafe static void DestroyStateObject()
	{
		if (Module1.StateObjectHandle != null)
		{
			// After freeing, the pointer is nulled so later calls see no state object.
			GCHandle.FromIntPtr(new IntPtr(Module1.StateObjectHandle)).Free();
			Module1.StateObjectHandle = null;
		}
	}

	[DebuggerStepThrough]
	internal unsafe static ValueType GetStateObject()
	{
		if (Module1.StateObjectHandle != null)
		{
			// Returns the GCHandle itself, boxed, not its target.
			return (ValueType)GCHandle.FromIntPtr(new IntPtr(Module1.StateObjectHandle));
		}
		return null;
	}

	[DebuggerStepThrough]
	internal unsafe static void SetStateObject(object value)
	{
		Module1.StateObjectHandle = null;
		Module1.StoreStateObject(value);
	}

	[DebuggerStepThrough]
	internal static bool HasStateObject()
	{
		return Module1.GetStateLockObject() != null;
	}

	[DebuggerStepThrough]
	internal unsafe static void AcquireStateLock()
	{
		// With no state object, a fresh lock object is made and the count restarts at 0 before the
		// increment, so it starts at 1.
		if (!Module1.HasStateObject())
		{
			object value = new object();
			Module1.StateObjectHandle = null;
			Module1.StoreStateObject(value);
			Module1.StateObjectRefCount = 0;
		}
		// Each exit table set up adds one; with both tables set up the count is 2.
		Module1.StateObjectRefCount += 1;
	}

	[DebuggerStepThrough]
	internal static void ReleaseStateLock()
	{
		Module1.StateObjectRefCount -= 1;
		// At zero the handle is freed; the next AcquireStateLock then makes a new object.
		if (Module1.StateObjectRefCount == 0)
		{
			Module1.DestroyStateObject();
		}
	}

	[DebuggerStepThrough]
	internal static void LockState()
	{
		// With no state object, Monitor.Enter gets null and throws ArgumentNullException;
		// TryLockState checks first instead.
		Monitor.Enter(Module1.GetStateLockObject());
	}

	[DebuggerStepThrough]
	internal static void UnlockState()
	{
		Monitor.Exit(Module1.GetStateLockObject());
	}

	[DebuggerStepThrough]
	internal static bool TryLockState()
	{
		bool result = false;
		// Locks only when a state object exists; the result tells the caller whether
		// TryUnlockState is needed.
		if (Module1.HasStateObject())
		{
			Monitor.Enter(Module1.GetStateLockObject());
			result = true;
		}
		return result;
	}

	[DebuggerStepThrough]
	internal static bool TryUnlockState()
	{
		bool result = false;
		if (Module1.HasStateObject())
		{
			Monitor.Exit(Module1.GetStateLockObject());
			result = true;
		}
		return result;
	}

	[DebuggerStepThrough]
	internal static bool EnsureStateExists()
	{
		Module1.AcquireStateLock();
		// AcquireStateLock finds or makes the object, so this returns true in each case shown.
		return Module1.HasStateObject();
	}

	[DebuggerStepThrough]
	internal static void ReleaseStateRef()
	{
		// RunExitTable calls this once for each table it frees, balancing the reference from
		// EnsureStateExists.
		Module1.StateObjectRefCount -= 1;
		if (Module1.StateObjectRefCount == 0)
		{
			Module1.DestroyStateObject();
		}
	}

	[DebuggerStepThrough]
	internal unsafe static int _initatexit_m()
	{
		bool flag = true;
		int result = 0;
		// The table is set up only after a state reference is taken. The result is 1 on success
		// and 0 otherwise, and InitializeNativeModule turns 0 into a load failure.
		if (Module1.EnsureStateExists() == flag)
		{
			IntPtr intPtr = Marshal.AllocHGlobal(128);
			Module1.AtexitHead = (delegate*<void>*)Module1._encode_pointer(intPtr.ToPointer());
			Module1.AtexitTail = Module1.AtexitHead;
			Module1.AtexitCapacity = 32u;
			result = 1;
		}
		return result;
	}

	[DebuggerStepThrough]
	internal unsafe static int _initatexit_app_domain()
	{
		bool flag = true;
		// The domain table is set up the same way and takes its own state reference;
		// _atexit_m_appdomain also calls this when the table is missing.
		if (Module1.EnsureStateExists() == flag)
		{
			IntPtr intPtr = Marshal.AllocHGlobal(128);
			Module1.__onexitbegin_app_domain = (delegate*<void>*)Module1._encode_pointer(intPtr.ToPointer());
			Module1.__onexitend_app_domain = Module1.__onexitbegin_app_domain;
			Module1.__exit_list_size_app_domain = 32u;
		}
		return 1;
	}

	// The process-wide exit table of delegate*<void> entries: head is its start, tail the next
	// free entry, capacity its size in entries. The fields are void*, because Mono 6.8 fails on a
	// field or local typed delegate*<void>*.
	internal unsafe static void* AtexitHead;

	internal unsafe static void* AtexitTail;

	internal static uint AtexitCapacity;

	// The exit table of this application domain, kept the same way.
	internal unsafe static void* __onexitbegin_app_domain;

	internal unsafe static void* __onexitend_app_domain;

	internal static uint __exit_list_size_app_domain;

	/// <summary>
	/// Pointers are stored as they are, so nothing needs decoding.
	/// </summary>
	internal unsafe static void* _encode_pointer(void* ptr)
	{
		return ptr;
	}

	[DebuggerStepThrough]
	internal static ModuleHandle GetThisModuleHandle()
	{
		// The module that contains the ThisModule type.
		return typeof(ThisModule).Module.ModuleHandle;
	}

	[DebuggerStepThrough]
	internal unsafe static delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
	{
		ModuleHandle moduleHandle = Module1.GetThisModuleHandle();
		// The pointer value is treated as a metadata method token and resolved in this module;
		// GetFunctionPointer then gives that method's entry point.
		RuntimeMethodHandle runtimeMethodHandle = moduleHandle.ResolveMethodHandle((int)methodToken);
		IntPtr functionPointer = runtimeMethodHandle.GetFunctionPointer();
		return (delegate*<void*>)functionPointer.ToPointer();
	}

	internal unsafe static char* wcschr(char* _Str, [MarshalAs(UnmanagedType.U2)] char _Ch)
	{
		return Module1.FindWideChar(_Str, _Ch);
	}

	/// <summary>
	/// Searching for the terminator finds it; a char that is absent gives null.
	/// </summary>
	internal unsafe static char* FindWideChar(char* _Str, [MarshalAs(UnmanagedType.U2)] char _Ch)
	{
		// The match test comes before the terminator test, so searching for '\0' returns a pointer
		// to the terminator.
		while (*_Str != _Ch)
		{
			if (*_Str == '\0')
			{
				return null;
			}
			_Str++;
		}
		return _Str;
	}

	internal unsafe static char* FindLastCharNative(char* _Str, [MarshalAs(UnmanagedType.U2)] char _Ch)
	{
		char* result = null;
		do
		{
			// Each char, the terminator included, is compared before the loop tests for the end,
			// and the last match wins: in "abca", 'a' gives index 3.
			if (*_Str == _Ch)
			{
				result = _Str;
			}
		}
		while (*(_Str++) != '\0');
		return result;
	}

	/// <summary>
	/// An empty _SubStr matches at the start; no match gives null.
	/// </summary>
	internal unsafe static char* wcsstr(char* _Str, char* _SubStr)
	{
		while (true)
		{
			uint num = 0u;
			// Compares the substring with the text starting at _Str, stopping at the substring's
			// end or at the first mismatch.
			while (_SubStr[num] != '\0' && _Str[num] == _SubStr[num])
			{
				num += 1u;
			}
			// Matching "ll" in "hello": at offset 2, num reaches 2, where _SubStr ends, so a
			// pointer to "llo" is returned.
			if (_SubStr[num] == '\0')
			{
				return _Str;
			}
			// Tested after the match, so an empty substring still matches an empty _Str at its
			// terminator.
			if (*_Str == '\0')
			{
				return null;
			}
			_Str++;
		}
	}

	internal unsafe static uint wcslen(char* str)
	{
		// The count excludes the terminator.
		uint num = 0u;
		while (str[num] != '\0')
		{
			num += 1u;
		}
		return num;
	}

	/// <summary>
	/// Copies at most count chars and always terminates dest. Returns 0, 22 (EINVAL) for a missing
	/// buffer, or 34 (ERANGE) when the copy and its terminator do not fit in size chars; dest is
	/// then left empty.
	/// </summary>
	internal unsafe static int wcsncpy_s(char* dest, uint size, char* src, uint count)
	{
		if (dest == null || size == 0u)
		{
			return 22;
		}
		if (src == null)
		{
			*dest = '\0';
			return 22;
		}
		uint num = 0u;
		// count cuts the copy short without an error: "abc" with count 2 gives "ab".
		while (num < count && src[num] != '\0')
		{
			// Leaves room for the terminator. With size 4, "abc" copies and ends with dest[3] =
			// '\0', returning 0. With "abcd", num reaches 3, 3 + 1 >= 4, and the result is 34 with
			// dest empty.
			if (num + 1u >= size)
			{
				*dest = '\0';
				return 34;
			}
			dest[num] = src[num];
			num += 1u;
		}
		dest[num] = '\0';
		return 0;
	}

	internal unsafe static int _wcsicmp(char* str1, char* str2)
	{
		int num;
		int num2;
		do
		{
			// Both chars are lowered before comparing. The loop ends at the first difference or
			// when both reach the terminator together; "Abc" against "abd" gives 'c' - 'd' = -1.
			num = Module1.towlower(*(str1++));
			num2 = Module1.towlower(*(str2++));
		}
		while (num == num2 && num != 0);
		return num - num2;
	}

	internal unsafe static int _wcsnicmp(char* str1, char* str2, uint count)
	{
		// At most count chars are compared, stopping early once both strings end at the same
		// place; a count of 0 gives 0.
		for (uint num = 0u; num < count; num += 1u)
		{
			int num2 = Module1.towlower(str1[num]);
			int num3 = Module1.towlower(str2[num]);
			if (num2 != num3)
			{
				return num2 - num3;
			}
			if (num2 == 0)
			{
				break;
			}
		}
		return 0;
	}

	/// <summary>
	/// Leading white space and one sign are skipped; the digits that follow are read, and text
	/// without digits gives 0.
	/// </summary>
	internal unsafe static int _wtoi(char* str)
	{
		if (str == null)
		{
			return 0;
		}
		while (Module1.iswspace(*str) != 0)
		{
			str++;
		}
		// Only '-' makes the result negative; " -42x" gives -42 and "+7" gives 7.
		bool flag = *str == '-';
		if (*str == '-' || *str == '+')
		{
			str++;
		}
		int num = 0;
		while (*str >= '0' && *str <= '9')
		{
			num = num * 10 + (*str - '0');
			str++;
		}
		return flag ? (-num) : num;
	}

	/// <summary>
	/// As in the "C" locale, only 'A' to 'Z' change.
	/// </summary>
	internal static int tolower(int c)
	{
		if (c >= 'A' && c <= 'Z')
		{
			// Adding 32 maps 'A' (65) to 'a' (97).
			return c + 32;
		}
		return c;
	}

	internal static ushort towlower(ushort c)
	{
		// Uses the invariant culture for any char, unlike tolower, which changes only ASCII
		// capitals.
		return (ushort)char.ToLowerInvariant((char)c);
	}

	internal static int iswalpha(ushort c)
	{
		return char.IsLetter((char)c) ? 1 : 0;
	}

	internal static int iswdigit(ushort c)
	{
		// Only ASCII digits count, while iswalpha and iswspace accept any Unicode letter or white
		// space.
		return (c >= '0' && c <= '9') ? 1 : 0;
	}

	internal static int iswspace(ushort c)
	{
		return char.IsWhiteSpace((char)c) ? 1 : 0;
	}

	internal unsafe static GrowingString* InitGrowingString(GrowingString* c)
	{
		*(sbyte*)c = 0;
		*(int*)((byte*)c + 4) = 0;
		*(int*)((byte*)c + 8) = 0;
		*(int*)((byte*)c + 12) = 0;
		*(int*)((byte*)c + 16) = 1024;
		return c;
	}

	internal unsafe static void DisposeGrowingString(GrowingString* c)
	{
		// The block at offset 4 is freed only while the byte at offset 0 is 0 and the pointer is
		// set; a string from InitGrowingString frees nothing.
		if (*(byte*)c == 0 && *(int*)((byte*)c + 4) != 0)
		{
			Module1.free((void*)(*(int*)((byte*)c + 4)));
		}
	}

	internal unsafe static bool AppendString(GrowingString* c, [MarshalAs(UnmanagedType.U2)] char* str)
	{
		// A null str gives false without appending; the length passed excludes the terminator.
		return str != null && Module1.AppendChars(c, str, Module1.wcslen(str));
	}

	internal unsafe static char* InternString(StringTableStruct* table, string @string)
	{
		// The managed string is copied to native memory only for the table lookup and freed right
		// after; a null string or a failed allocation gives null.
		char* ptr = Module1.StrdupManaged(@string);
		char* result;
		if (ptr == null)
		{
			result = null;
		}
		else
		{
			char* ptr2 = Module1.GetEntryText(table, ptr);
			Module1.free(ptr);
			result = ptr2;
		}
		return result;
	}

	/// <summary>
	/// A null-terminated copy in memory from malloc, which the caller frees with free; null for a
	/// null string or when memory runs out.
	/// </summary>
	internal unsafe static char* StrdupManaged(string str)
	{
		if (str == null)
		{
			return null;
		}
		// (Length + 1) * 2 bytes, counting the terminator: "abc" takes 8 bytes.
		char* ptr = (char*)Module1.malloc((uint)(str.Length + 1) * 2u);
		if (ptr == null)
		{
			return null;
		}
		for (int i = 0; i < str.Length; i++)
		{
			ptr[i] = str[i];
		}
		ptr[str.Length] = '\0';
		return ptr;
	}

	internal unsafe static char* GetStringPointer(StringTableStr* c)
	{
		// The first field of a StringTableStr is the pointer to the entry text.
		return *(char**)c;
	}

	internal unsafe static string GetStringValue(StringTableStr* c)
	{
		return new string(*(char**)c);
	}

	internal unsafe static StringTableStr* AssignStringRef(StringTableStr* c, StringTableStr* source)
	{
		*(int*)c = *(int*)source;
		return c;
	}

	[SpecialName]
	internal unsafe static StringTableStr* CopyStringRef(StringTableStr* c, StringTableStr* source)
	{
		*(int*)c = *(int*)source;
		return c;
	}

	internal unsafe static StringTableStr* AssignStringRef(StringTableStr* c, string str, StringTableStruct* table)
	{
		*(char**)c = Module1.InternString(table, str);
		return c;
	}

	internal unsafe static StringTableStr* AssignStringRef(StringTableStr* c, [MarshalAs(UnmanagedType.U2)] char* str, StringTableStruct* table)
	{
		// A null str gives a null reference instead of a table lookup.
		if (str != null)
		{
			*(char**)c = Module1.GetEntryText(table, str);
		}
		else
		{
			*(char**)c = null;
		}
		return c;
	}

	internal unsafe static StringTableStr* AssignStringRef(StringTableStr* c, [MarshalAs(UnmanagedType.U2)] char* str, uint len, StringTableStruct* table)
	{
		if (str != null)
		{
			*(char**)c = Module1.GetEntryTextWithLength(table, str, len);
		}
		else
		{
			*(char**)c = null;
		}
		return c;
	}

	internal unsafe static void* DestroyGrowingString(GrowingString* c, uint d)
	{
		Module1.DisposeGrowingString(c);
		if ((d & 1u) != 0u)
		{
			Module1.delete(c);
		}
		return c;
	}

	internal unsafe static bool IsEmptyCategoryMatch(CategoryMatch* c)
	{
		return *((byte*)c + 524) == 0 && *((byte*)c + 525) == 0 && *((byte*)c + 527) == 0 && *((byte*)c + 526) == 0 && *((byte*)c + 528) == 0 && *(int*)((byte*)c + 512) == 0;
	}

	internal unsafe static StringTableStr* GetSharedStatName(SharedStatAdd* c, StringTableStr* d)
	{
		// d ends up sharing the text of the reference at offset 28.
		Module1.CopyStringRef(d, (StringTableStr*)((byte*)c + 28));
		return d;
	}

	internal unsafe static RulesElement* GetCharElementRules(CharElement* c)
	{
		return *(RulesElement**)((byte*)c + 64);
	}

	internal unsafe static int ComputeAbilityScoreTotal(AbilityBlock* abilities)
	{
		int num = 0;
		int total = 0;
		// The block's first int is the count of scores; the scores follow at 4-byte steps from
		// offset 4.
		for (uint num2 = 0u; num2 < (uint)(*(int*)abilities); num2 += 1u)
		{
			int num3 = Module1.GetAbilityPointCost(*(int*)((byte*)abilities + 4 + num2 * 4u));
			// Any score that GetAbilityPointCost rejects makes the whole result -1.
			if (num3 == -1)
			{
				return -1;
			}
			if (num3 < 2)
			{
				num++;
			}
			total = total + num3;
		}
		// More than one cost below 2 gives -1. Costs 9, 5, 5, 5, 5, 3 total 32 with none below 2,
		// so the result is 22.
		return num > 1 ? -1 : total - 10;
	}

	internal unsafe static bool IsStandardAbilitySpread(AbilityBlock* abilities)
	{
		// An ability of 0 makes the spread count as standard without pricing; otherwise the priced
		// total must be exactly 22.
		return Module1.HasZeroAbility(abilities) || Module1.ComputeAbilityScoreTotal(abilities) == 22;
	}

	internal unsafe static bool HasZeroAbility(AbilityBlock* block)
	{
		uint num = 0u;
		while (num < (uint)(*(int*)block))
		{
			if (*(int*)((byte*)block + 4 + num * 4u) == 0)
			{
				return true;
			}
			num += 1u;
		}
		return false;
	}

	internal static int GetAbilityModifier(int score)
	{
		// 0 means no score and gives 0. Otherwise half minus 5, with integer division truncating
		// toward zero: 18 gives 4, 11 gives 0, 8 gives -1 and 1 gives -5.
		return score == 0 ? 0 : score / 2 - 5;
	}

	[SpecialName]
	internal unsafe static StringValueAllocator* AssignStringValueAllocator(StringValueAllocator* c, StringValueAllocator* d)
	{
		return c;
	}

	[SpecialName]
	internal unsafe static StatAdditionValueAllocator* AssignStatAdditionValueAllocator(StatAdditionValueAllocator* c, StatAdditionValueAllocator* d)
	{
		return c;
	}

	internal unsafe static StringTableStr* ClearStringRef(StringTableStr* c)
	{
		*(int*)c = 0;
		return c;
	}

	internal unsafe static StringTableStr* AssignStringRef(StringTableStr* c, StringTableStruct* table, [MarshalAs(UnmanagedType.U2)] char* str)
	{
		if (str != null)
		{
			*(char**)c = Module1.GetEntryText(table, str);
		}
		else
		{
			*(char**)c = null;
		}
		return c;
	}

	internal unsafe static void AddLootItem(D20Workspace ws, [MarshalAs(UnmanagedType.U1)] bool pay, RulesElement* base_elem, RulesElement* enchant_elem, int num)
	{
		if (base_elem == null || !ws.IsValidLoot(base_elem, enchant_elem))
		{
			return;
		}
		CharLoot* ptr = ws.FindLoot(base_elem, enchant_elem);
		// An existing entry whose int at offset 20 is positive stops the add.
		if (ptr != null && *(int*)((byte*)ptr + 20) > 0)
		{
			return;
		}
		if (pay)
		{
			D20Currency d20Currency = new D20Currency();
			// Paying reads the cost and the carried money first, so if either fails, nothing
			// changes.
			if (!ws.LootCost(base_elem, enchant_elem, d20Currency))
			{
				return;
			}
			D20Currency d20Currency2 = new D20Currency();
			if (!d20Currency2.FromString(ws.GetPerLevelString(RULE.CARRIED_MONEY, 0)))
			{
				return;
			}
			// The total is cost times num, taken from the money. With 100 carried and a cost of
			// 30, num 4 leaves -20, which is below the zero currency, so nothing is stored; num 3
			// leaves 10.
			d20Currency.Multiply(num);
			d20Currency2.Subtract(d20Currency);
			D20Currency d20Currency3 = new D20Currency();
			if (d20Currency2.IsLess(d20Currency3))
			{
				return;
			}
			// The money is written before the loot is added.
			ws.SetPerLevelString(RULE.CARRIED_MONEY, 0, d20Currency2.ToString());
		}
		ws.AddEquippedLoot(base_elem, enchant_elem, num);
		ws.Update();
		// FindLoot is repeated after Update to look at the entry as it now stands.
		ptr = ws.FindLoot(base_elem, enchant_elem);
		// When more than one was added and the entry's int at offset 24 is 1, AddLoot runs once
		// more for the base element alone, followed by another Update.
		if (num > 1 && ptr != null && *(int*)((byte*)ptr + 24) == 1)
		{
			ws.AddLoot(base_elem, null, 0, 1, false);
			ws.Update();
		}
	}

	internal unsafe static bool CanAddLoot(D20Workspace ws, RulesElement* base_elem, RulesElement* enchant_elem)
	{
		bool result;
		if (base_elem == null)
		{
			result = false;
		}
		else if (!ws.IsValidLoot(base_elem, enchant_elem))
		{
			result = false;
		}
		else
		{
			D20Currency d20Currency = new D20Currency();
			if (!ws.LootCost(base_elem, enchant_elem, d20Currency))
			{
				result = false;
			}
			else
			{
				D20Currency d20Currency2 = new D20Currency();
				if (!d20Currency2.FromString(ws.GetPerLevelString(RULE.CARRIED_MONEY, 0)))
				{
					result = false;
				}
				else
				{
					d20Currency2.Subtract(d20Currency);
					D20Currency d20Currency3 = new D20Currency();
					// The same test as AddLootItem's paying branch for a single item, without
					// changing anything; money left at exactly zero still passes, since only
					// IsLess fails.
					result = !d20Currency2.IsLess(d20Currency3);
				}
			}
		}
		return result;
	}

	internal unsafe static void AddDefaultLoot(D20Workspace ws, [MarshalAs(UnmanagedType.U1)] bool pay)
	{
		RulesElement* ptr = Module1.GetDefaultLootElement(ws, pay);
		if (ptr != null)
		{
			Module1.AddLootItem(ws, pay, ptr, null, 1);
		}
	}

	internal unsafe static char* GetWorkspaceString(D20Workspace ws, int index)
	{
		// A string that is not found stays null and is not resolved.
		char* ptr = Module1.FindWorkspaceString(ws, index);
		if (ptr != null)
		{
			ptr = Module1.ResolveWorkspaceString(ws, ptr);
		}
		return ptr;
	}

	internal unsafe static char* GetDefaultWorkspaceString(D20Workspace ws)
	{
		return Module1.GetWorkspaceString(ws, 2);
	}

	internal unsafe static RulesElementArray* InitRulesElementArray(RulesElementArray* c)
	{
		*(int*)((byte*)c + 4) = 0;
		*(int*)c = 0;
		*(int*)((byte*)c + 8) = 0;
		return c;
	}

	internal unsafe static void DisposeRulesElementArray(RulesElementArray* c)
	{
		// The block at offset 8 is freed only when set; InitRulesElementArray zeroes it, so a
		// fresh array frees nothing.
		if (*(int*)((byte*)c + 8) != 0)
		{
			Module1.free((void*)(*(int*)((byte*)c + 8)));
		}
	}

	internal unsafe static bool AreElementsUsable(D20Workspace ws, RulesElement* @base, RulesElement* ench)
	{
		// A null element counts as usable; both must pass.
		return (@base == null || Module1.IsElementUsable(ws, @base)) && (ench == null || Module1.IsElementUsable(ws, ench));
	}

	internal unsafe static void ApplyChoice(D20Workspace ws, D20Choice* ch, int index)
	{
		Module1.UpdateChoiceElement(ch, ws, index);
	}

	internal unsafe static bool ValidateChoice(D20Choice* c, D20Workspace ws)
	{
		// An element already chosen is valid without further checks; otherwise the non-strict
		// check runs, while ValidateChoiceStrict passes true.
		return Module1.GetChosenElement(c) != null || Module1.ValidateChoice(c, ws, false);
	}

	internal unsafe static bool ValidateChoiceStrict(D20Choice* c, D20Workspace ws)
	{
		return Module1.GetChosenElement(c) != null || Module1.ValidateChoice(c, ws, true);
	}

	internal unsafe static StringTableStr* GetFirstCharElementName(StringTableStr* c, D20Workspace ws)
	{
		CharElement* ptr = null;
		// Tries the element types at db offsets 84, 76 and 68 in that order; the first character
		// element found gives the name, and with none the reference is cleared.
		ptr = ws.IterateCharElements(ptr, (D20Type*)*(int*)((byte*)ws.db + 84));
		StringTableStr* result;
		if (ptr != null)
		{
			Module1.GetElementName(c, ws, Module1.GetCharElementRules(ptr));
			result = c;
		}
		else
		{
			ptr = ws.IterateCharElements(ptr, (D20Type*)*(int*)((byte*)ws.db + 76));
			if (ptr != null)
			{
				Module1.GetElementName(c, ws, Module1.GetCharElementRules(ptr));
				result = c;
			}
			else
			{
				ptr = ws.IterateCharElements(ptr, (D20Type*)*(int*)((byte*)ws.db + 68));
				if (ptr != null)
				{
					Module1.GetElementName(c, ws, Module1.GetCharElementRules(ptr));
					result = c;
				}
				else
				{
					Module1.ClearStringRef(c);
					result = c;
				}
			}
		}
		return result;
	}

	internal unsafe static char* FindCarriedItemName(D20Workspace ws)
	{
		// Walks the character's loot list from offset 568 through each node's first field. The
		// first entry whose int at offset 24 is at least 1, and whose rules element's int at
		// offset 76 equals the db int at offset 168, gives the text at offset 52 of that element.
		CharLoot* ptr = *(CharLoot**)((byte*)ws.character + 568);
		while (ptr != null)
		{
			if (*(int*)((byte*)ptr + 24) >= 1 && *(int*)((byte*)Module1.GetCharElementRules(*(CharElement**)((byte*)ptr + 12)) + 76) == *(int*)((byte*)ws.db + 168))
			{
				return Module1.GetStringPointer((StringTableStr*)((byte*)Module1.GetCharElementRules(*(CharElement**)((byte*)ptr + 12)) + 52));
			}
			ptr = *(CharLoot**)ptr;
		}
		return null;
	}

	internal unsafe static void FreeXmlParseBuffer(XMLParse* c)
	{
		// The buffer at offset 524 is freed only when set.
		if (*(int*)((byte*)c + 524) != 0)
		{
			IntPtr ptr = new IntPtr(*(int*)((byte*)c + 524));
			Marshal.FreeHGlobal(ptr);
		}
	}

	internal unsafe static StringTableStr* EncodeStringIdentifier(StringTableStr* c, D20Workspace ws, char* id)
	{
		string text = null;
		text = new string(id);
		// "Orc (Elite)'s" becomes "Orc _LPAREN_Elite_RPAREN__APOS_s"; DecodeStringIdentifier
		// undoes the three replacements.
		text = text.Replace("(", "_LPAREN_");
		text = text.Replace(")", "_RPAREN_");
		text = text.Replace("'", "_APOS_");
		// The result is interned into the workspace's string table.
		Module1.AssignStringRef(c, text, ws.table);
		return c;
	}

	internal unsafe static StringTableStr* DecodeStringIdentifier(StringTableStr* c, D20Workspace ws, char* id)
	{
		string text = null;
		text = new string(id);
		text = text.Replace("_LPAREN_", "(");
		text = text.Replace("_RPAREN_", ")");
		text = text.Replace("_APOS_", "'");
		Module1.AssignStringRef(c, text, ws.table);
		return c;
	}

	internal unsafe static void* DestroyXmlParse(XMLParse* c, uint d)
	{
		Module1.FreeXmlParseBuffer(c);
		if ((d & 1u) != 0u)
		{
			Module1.delete(c);
		}
		return c;
	}

	internal unsafe static void* PlacementNew(uint __unnamed000, void* _Where)
	{
		// The placement form hands back the given address; nothing is allocated.
		return _Where;
	}

	internal unsafe static void delete(void* c, void* d)
	{
	}

	internal unsafe static void delete(void* c)
	{
		// Freed with FreeHGlobal through free, which matches the AllocHGlobal used by @new.
		Module1.free(c);
	}

	/// <summary>
	/// Unlike malloc, running out of memory throws.
	/// </summary>
	internal unsafe static void* @new(uint size)
	{
		// A size of 0 becomes 1, and AllocHGlobal's OutOfMemoryException passes on to the caller.
		return Marshal.AllocHGlobal(new IntPtr((long)(size == 0u ? 1u : size))).ToPointer();
	}

	internal unsafe static void* @new(uint size, void* _Where)
	{
		return _Where;
	}

	/// <summary>
	/// Returns null when memory runs out; a size of 0 still gives a distinct block.
	/// </summary>
	internal unsafe static void* malloc(uint size)
	{
		try
		{
			return Marshal.AllocHGlobal(new IntPtr((long)(size == 0u ? 1u : size))).ToPointer();
		}
		catch (OutOfMemoryException)
		{
			return null;
		}
	}

	internal unsafe static void* calloc(uint num, uint size)
	{
		// The product is formed in 64 bits so that overflow is caught: 65536 × 65536 is 2^32,
		// above uint.MaxValue, and gives null.
		ulong num2 = (ulong)num * (ulong)size;
		if (num2 > 4294967295uL)
		{
			return null;
		}
		void* ptr = Module1.malloc((uint)num2);
		if (ptr != null)
		{
			// Memory from AllocHGlobal is not zeroed, so calloc clears it here.
			Module1.memset(ptr, 0, (uint)num2);
		}
		return ptr;
	}

	/// <summary>
	/// A null block is allocated anew and a size of 0 frees it. When memory runs out the result is
	/// null and the old block stays valid.
	/// </summary>
	internal unsafe static void* realloc(void* ptr, uint size)
	{
		if (ptr == null)
		{
			return Module1.malloc(size);
		}
		if (size == 0u)
		{
			Module1.free(ptr);
			return null;
		}
		try
		{
			// ReAllocHGlobal keeps the contents up to the smaller size and may move the block.
			return Marshal.ReAllocHGlobal(new IntPtr(ptr), new IntPtr((long)size)).ToPointer();
		}
		catch (OutOfMemoryException)
		{
			return null;
		}
	}

	internal unsafe static void free(void* ptr)
	{
		if (ptr != null)
		{
			// A null pointer is ignored.
			Marshal.FreeHGlobal(new IntPtr(ptr));
		}
	}

	/// <summary>
	/// Copies forwards or backwards as the blocks lie, so overlapping blocks copy correctly.
	/// </summary>
	internal unsafe static void* memmove(void* dest, void* src, uint count)
	{
		byte* ptr = (byte*)dest;
		byte* ptr2 = (byte*)src;
		if (ptr < ptr2)
		{
			for (uint num = 0u; num < count; num += 1u)
			{
				ptr[num] = ptr2[num];
			}
		}
		else
		{
			// For example, moving 4 bytes up by one copies index 3 first, so no source byte is
			// overwritten before it is read.
			for (uint num = count; num > 0u; num -= 1u)
			{
				ptr[num - 1u] = ptr2[num - 1u];
			}
		}
		return dest;
	}

	internal unsafe static void* memset(void* dest, int c, uint count)
	{
		byte* ptr = (byte*)dest;
		for (uint num = 0u; num < count; num += 1u)
		{
			// Only the low 8 bits of c are stored: 0x1FF writes 0xFF.
			ptr[num] = (byte)c;
		}
		return dest;
	}

	/// <summary>
	/// Called when a checked iterator is misused.
	/// </summary>
	internal static void _invalid_parameter_noinfo()
	{
		throw new InvalidOperationException("Invalid parameter passed to a C runtime function.");
	}

	/// <summary>
	/// Seconds since 1970-01-01 UTC, also stored through timer when it is not null.
	/// </summary>
	internal unsafe static long _time64(long* timer)
	{
		long num = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		if (timer != null)
		{
			*timer = num;
		}
		return num;
	}

	/// <summary>
	/// Nothing opens a stream, so there is nothing to flush or close: a null stream gives -1 (EOF),
	/// any other 0.
	/// </summary>
	internal unsafe static int fclose(_iobuf* stream)
	{
		if (stream == null)
		{
			return -1;
		}
		return 0;
	}

	internal unsafe static _Aux_cont* InitAuxContainer(_Aux_cont* c, _Container_base_aux* _Pcont)
	{
		*(_Container_base_aux**)c = _Pcont;
		return c;
	}

	internal unsafe static _Container_base_aux* GetAuxContainer(_Aux_cont* c)
	{
		return *(_Container_base_aux**)c;
	}

	internal unsafe static _Container_base_aux* ContainerBaseIdentity(_Container_base_aux* c)
	{
		return c;
	}

	internal unsafe static void ReleaseContainerBase(_Container_base_aux* c)
	{
	}

	internal unsafe static _Iterator_base_aux* InitIteratorBase(_Iterator_base_aux* c)
	{
		*(int*)c = 0;
		return c;
	}

	internal unsafe static void BindIteratorToContainer(_Iterator_base_aux* c, _Container_base_aux* _Pcont)
	{
		*(int*)c = *(int*)_Pcont;
	}

	internal unsafe static bool IteratorsEqual(_Iterator_base_aux* c, _Iterator_base_aux* _Other)
	{
		return *(int*)c == *(int*)_Other;
	}

	internal unsafe static bool IteratorHasTarget(_Iterator_base_aux* c)
	{
		return *(int*)c != 0;
	}

	internal unsafe static bool StringRefsEqual(StringTableStr* c, StringTableStr* source)
	{
		return *(int*)c == *(int*)source;
	}

	internal unsafe static StringTableEntryStruct* GetStringTableEntry(StringTableStr* c)
	{
		// An entry's header lies 28 bytes before its text, so text at 0x1000 gives an entry at
		// 0xFE4.
		return (StringTableEntryStruct*)(*(int*)c - 28);
	}
}
