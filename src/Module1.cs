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
	internal static bool IsDllMainReasonSet()
	{
		uint num;
		if (Module1.__native_dllmain_reason == 4294967295u)
		{
			num = 0u;
		}
		else
		{
			num = 1u;
		}
		return num > 0u;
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
		uint num;
		if (Module1.__native_vcclrit_reason == 4294967295u)
		{
			num = 0u;
		}
		else
		{
			num = 1u;
		}
		return num > 0u;
	}

	/// <summary>
	/// 4294967295 marks a reason as unset. The result is true when the DllMain reason is unset,
	/// when the vcclrit reason is set, or when the DllMain reason is neither attach (1) nor detach
	/// (0).
	/// </summary>
	internal static bool IsNativeIdle()
	{
		uint num;
		if (Module1.__native_dllmain_reason == 4294967295u)
		{
			num = 0u;
		}
		else
		{
			num = 1u;
		}
		return num == 0u || Module1.__native_vcclrit_reason != 4294967295u || (Module1.__native_dllmain_reason != 1u && Module1.__native_dllmain_reason != 0u);
	}

	internal static unsafe int ReleaseCookie(void* cookie)
	{
		GC.KeepAlive(int.MaxValue);
		return 0;
	}

	internal static bool IsNativeInitializing()
	{
		return (Module1.IsDefaultDomainPhase() && !Module1.ShutdownPending) || (Module1.IsAppDomainPhase() && !Module1.ExitPending && Module1.__native_startup_state == __enative_startup_state.__uninitialized);
	}

	internal static bool IsStartupComplete()
	{
		return Module1.IsExiting;
	}

	internal static void ResetExitHooked()
	{
		Module1.workerCount = 0;
	}

	internal static void ResetExitGuard()
	{
		Module1.pendingCount = 0;
	}

	internal static void ClearPendingFlag()
	{
		Module1.isRunning = false;
	}

	internal static void ResetLoadProgress()
	{
		Module1.targetState = Core.Progress.State.NotStarted;
	}

	internal static void ResetUnloadProgress()
	{
		Module1.previousState = Core.Progress.State.NotStarted;
	}

	internal static void ResetScanProgress()
	{
		Module1.savedState = Core.Progress.State.NotStarted;
	}

	internal static void ResetDownloadProgress()
	{
		Module1.currentState = Core.Progress.State.NotStarted;
	}

	internal unsafe static void ReportDefaultDomainLoadFailure(LanguageSupport* c)
	{
		Module1.SetHandleTarget((GcHandleSlot*)c, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		Module1.RaiseLoadFailure();
	}

	[DebuggerStepThrough]
	internal unsafe static void RegisterUnloadEvents(LanguageSupport* c)
	{
		Module1.SetHandleTarget((GcHandleSlot*)c, "The C++ module failed to load during registration for the unload events.\n");
		Module1.RegisterDomainUnloadHandler(new EventHandler(Module1.OnProcessExit));
	}

	internal static void RunAppExitCallback()
	{
		Module1._app_exit_callback();
	}

	/// <summary>
	/// _cexit runs only if exit had started, and the startup state is then reset to uninitialized.
	/// Both pending flags are cleared either way.
	/// </summary>
	internal unsafe static int RunNativeExit(void* cookie)
	{
		Module1._exit_callback();
		Module1.ShutdownPending = false;
		if (Module1.ExitStarted)
		{
			Module1._cexit();
			Module1.__native_startup_state = __enative_startup_state.__uninitialized;
			Module1.ExitStarted = false;
		}
		Module1.ExitPending = false;
		return 0;
	}

	[PrePrepareMethod]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal static void OnProcessExit(object source, EventArgs arguments)
	{
		if (Module1.workerCount != 0 && Interlocked.Exchange(ref Module1.pendingCount, 1) == 0)
		{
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
			Module1.ThrowNestedFailure(innerException, null);
		}
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[DebuggerStepThrough]
	internal unsafe static void LoadNativeModule(LanguageSupport* c)
	{
		// The increment happens inside a finally so nothing can interrupt it before flag is set.
		// The catch blocks rely on flag to undo the count only when it was really taken.
		bool flag = false;
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			// The message is stored first, so a failure anywhere below reports this stage's text.
			Module1.SetHandleTarget((GcHandleSlot*)c, "The C++ module failed to load.\n");
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
			}
			finally
			{
				Interlocked.Increment(ref Module1.ActiveRefCount);
				flag = true;
			}
			Module1.InitializeNativeModule(c);
		}
		catch (Exception ex)
		{
			if (flag)
			{
				Module1.ExitAfterFailure(c, ex);
			}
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

	internal unsafe static LanguageSupport* CreateHandleSlot(LanguageSupport* c)
	{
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
		// The handle is kept in a 4-byte slot, so this layout holds only 32-bit handle values.
		IntPtr value = (IntPtr)GCHandle.Alloc(null);
		*(int*)c = (int)value;
		return c;
	}

	[DebuggerStepThrough]
	internal unsafe static void FreeHandle(GcHandleSlot* c)
	{
		IntPtr intPtr = new IntPtr(*(int*)c);
		GCHandle gchandle = (GCHandle)intPtr;
		gchandle.Free();
		*(int*)c = 0;
	}

	[DebuggerStepThrough]
	internal unsafe static GcHandleSlot* SetHandleTarget(GcHandleSlot* c, string message)
	{
		IntPtr intPtr = new IntPtr(*(int*)c);
		GCHandle gchandle = (GCHandle)intPtr;
		gchandle.Target = message;
		return c;
	}

	internal unsafe static string GetHandleTarget(GcHandleSlot* c)
	{
		IntPtr intPtr = new IntPtr(*(int*)c);
		GCHandle gchandle = (GCHandle)intPtr;
		return (string)gchandle.Target;
	}

	[SpecialName]
	internal unsafe static _Container_base_aux* CopyContainerBase(_Container_base_aux* c, _Container_base_aux* d)
	{
		return c;
	}

	internal unsafe static sbyte* GetLogicErrorWhat(logic_error* c)
	{
		// The exception message sits 12 bytes into the object.
		sbyte* result = Module1.GetExceptionMessage((ai*)((byte*)c + 12));
		return result;
	}

	internal unsafe static sbyte* GetRuntimeErrorWhat(runtime_error* c)
	{
		return Module1.GetExceptionMessage((ai*)((byte*)c + 12));
	}

	internal unsafe static void _AtModuleExit_m(delegate*<void> pf)
	{
		// Failing to register a module-exit function ends the process.
		if (Module1._atexit_m_appdomain(pf) != 0)
		{
			Module1.abort();
		}
	}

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
				// The lock is taken inside a finally so the unlock below matches it exactly.
				Module1.LockFacetRegistry(num);
				flag = true;
			}
			while (Module1.FacetList != null)
			{
				ptr = Module1.FacetList;
				Module1.FacetList = *(_Fac_node**)Module1.FacetList;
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

	/// <summary>
	/// Bit 0 of d set means the node's memory is freed too; otherwise only its contents are
	/// released.
	/// </summary>
	internal unsafe static void* DestroyFacetNode(_Fac_node* c, uint d)
	{
		Module1.ReleaseFacetNode(c);
		if ((d & 1u) != 0u)
		{
			Module1.delete((void*)c);
		}
		return (void*)c;
	}

	/// <summary>
	/// The tidy routine is registered only when the list is empty, that is, for the first facet.
	/// Each 8-byte node has next at offset 0 and the facet at offset 4, and is pushed at the head.
	/// </summary>
	internal unsafe static void RegisterFacet(locale.facet* c)
	{
		if (Module1.FacetList == null)
		{
			Module1._AtModuleExit_m(&Module1._Fac_tidy_m);
		}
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
				Module1.delete((void*)ptr);
			}
		}
		Module1.FacetList = result;
	}

	[SpecialName]
	internal unsafe static CopyableBlock* AssignBd(CopyableBlock* c, CopyableBlock* d)
	{
		return c;
	}

	[DebuggerStepThrough]
	internal unsafe static ValueType GetStateObject()
	{
		if (Module1.fiberContext != null)
		{
			return (ValueType)GCHandle.FromIntPtr(new IntPtr(Module1.fiberContext));
		}
		return null;
	}

	[DebuggerStepThrough]
	internal unsafe static void SetStateObject(object value)
	{
		Module1.fiberContext = null;
		Module1.StoreStateObject(value);
	}

	[DebuggerStepThrough]
	internal static bool HasStateObject()
	{
		return Module1.GetStateLockObject() != null;
	}

	/// <summary>
	/// Counts references to the lock object, creating it on the first acquire. The count is reset
	/// to 0 before the increment, so it starts at 1.
	/// </summary>
	[DebuggerStepThrough]
	internal unsafe static void AcquireStateLock()
	{
		if (!Module1.HasStateObject())
		{
			object value = new object();
			Module1.fiberContext = null;
			Module1.StoreStateObject(value);
			Module1.initCount = 0;
		}
		Module1.initCount += 1;
	}

	[DebuggerStepThrough]
	internal static void ReleaseStateLock()
	{
		// The lock object is destroyed when the count returns to 0, so acquire and release calls
		// must pair up.
		Module1.initCount -= 1;
		if (Module1.initCount == 0)
		{
			Module1.DestroyStateObject();
		}
	}

	[DebuggerStepThrough]
	internal static void LockState()
	{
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
		return Module1.HasStateObject();
	}

	[DebuggerStepThrough]
	internal static void ReleaseStateRef()
	{
		Module1.initCount -= 1;
		if (Module1.initCount == 0)
		{
			Module1.DestroyStateObject();
		}
	}

	[DebuggerStepThrough]
	internal unsafe static int _initatexit_m()
	{
		bool flag = true;
		int result = 0;
		if (Module1.EnsureStateExists() == flag)
		{
			// 128 bytes hold 32 four-byte function pointers. The table pointer is stored encoded,
			// and head equal to tail means the list is empty.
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
		if (Module1.EnsureStateExists() == flag)
		{
			IntPtr intPtr = Marshal.AllocHGlobal(128);
			Module1.__onexitbegin_app_domain = (delegate*<void>*)Module1._encode_pointer(intPtr.ToPointer());
			Module1.__onexitend_app_domain = Module1.__onexitbegin_app_domain;
			Module1.__exit_list_size_app_domain = 32u;
		}
		// Returns 1 even when the state object could not be set up.
		return 1;
	}

	[DebuggerStepThrough]
	internal static ModuleHandle GetThisModuleHandle()
	{
		return typeof(ThisModule).Module.ModuleHandle;
	}

	[DebuggerStepThrough]
	internal unsafe static delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
	{
		ModuleHandle moduleHandle = Module1.GetThisModuleHandle();
		// The value passed in is read as a metadata method token of this module, not as a callable
		// address.
		RuntimeMethodHandle runtimeMethodHandle = moduleHandle.ResolveMethodHandle((int)methodToken);
		IntPtr functionPointer = runtimeMethodHandle.GetFunctionPointer();
		return (delegate*<void*>)functionPointer.ToPointer();
	}

	internal unsafe static char* wcschr(char* _Str, [MarshalAs(UnmanagedType.U2)] char _Ch)
	{
		char* result = Module1.FindWideChar(_Str, _Ch);
		return result;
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
		// The buffer is freed only when the flag byte is 0 and a buffer pointer is present at
		// offset 4.
		if (*(byte*)c == 0 && *(int*)((byte*)c + 4) != 0)
		{
			Module1.free((void*)(*(int*)((byte*)c + 4)));
		}
	}

	internal unsafe static bool AppendString(GrowingString* c, [MarshalAs(UnmanagedType.U2)] char* str)
	{
		bool result;
		if (str == null)
		{
			result = false;
		}
		else
		{
			result = Module1.AppendChars(c, str, (uint)Module1.wcslen(str));
		}
		return result;
	}

	/// <summary>
	/// The native copy exists only for the lookup and is freed at once. The pointer returned
	/// belongs to the table, and a failed copy yields null.
	/// </summary>
	internal unsafe static char* InternString(StringTableStruct* table, string @string)
	{
		char* ptr = Module1.StrdupManaged(@string);
		char* result;
		if (ptr == null)
		{
			result = null;
		}
		else
		{
			char* ptr2 = Module1.GetEntryText(table, ptr);
			Module1.free((void*)ptr);
			result = ptr2;
		}
		return result;
	}

	internal unsafe static char* GetStringPointer(StringTableStr* c)
	{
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
	internal unsafe static StringTableStr* AssignStringRef2(StringTableStr* c, StringTableStr* source)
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
			Module1.delete((void*)c);
		}
		return (void*)c;
	}

	/// <summary>
	/// Counts as empty only when all five flag bytes (524 to 528) are zero and the int at 512 is
	/// zero.
	/// </summary>
	internal unsafe static bool IsEmptyCategoryMatch(CategoryMatch* c)
	{
		int num;
		if (*((byte*)c + 524) == 0 && *((byte*)c + 525) == 0 && *((byte*)c + 527) == 0 && *((byte*)c + 526) == 0 && *((byte*)c + 528) == 0 && *(int*)((byte*)c + 512) == 0)
		{
			num = 1;
		}
		else
		{
			num = 0;
		}
		return num != 0;
	}

	internal unsafe static StringTableStr* GetSharedStatName(SharedStatAdd* c, StringTableStr* d)
	{
		Module1.AssignStringRef2(d, (StringTableStr*)((byte*)c + 28));
		return d;
	}

	internal unsafe static RulesElement* GetCharElementRules(CharElement* c)
	{
		return *(RulesElement**)((byte*)c + 64);
	}

	/// <summary>
	/// Sums the point-buy cost of each score. A score with no cost (-1) rejects the whole spread,
	/// and so does more than one score costing under 2. The result is the sum minus 10, so costs
	/// summing to 32 give 22, the total IsStandardAbilitySpread accepts.
	/// </summary>
	internal unsafe static int ComputeAbilityScoreTotal(AbilityBlock* abilities)
	{
		int result;
		int num = 0;
		int total = 0;
		// The first int of the block is the score count; the scores follow as ints from offset 4.
		for (uint num2 = 0u; num2 < (uint)(*(int*)abilities); num2 += 1u)
		{
			int num3 = Module1.GetAbilityPointCost(*(int*)((byte*)abilities + 4 + num2 * 4u));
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
		if (num > 1)
		{
			result = -1;
		}
		else
		{
			result = total - 10;
		}
		return result;
	}

	/// <summary>
	/// Any score of 0 makes the spread count as standard without costing it. Otherwise only an
	/// exact total of 22 passes, so a spread that is cheaper or dearer fails.
	/// </summary>
	internal unsafe static bool IsStandardAbilitySpread(AbilityBlock* abilities)
	{
		bool result;
		if (Module1.HasZeroAbility(abilities))
		{
			result = true;
		}
		else
		{
			int num;
			if (Module1.ComputeAbilityScoreTotal(abilities) == 22)
			{
				num = 1;
			}
			else
			{
				num = 0;
			}
			result = (num != 0);
		}
		return result;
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

	/// <summary>
	/// A score of 0 gives modifier 0. Otherwise integer division truncates, so 15 gives 7 - 5 = 2,
	/// and both 8 and 9 give -1.
	/// </summary>
	internal static int GetAbilityModifier(int score)
	{
		int result;
		if (score == 0)
		{
			result = 0;
		}
		else
		{
			result = score / 2 - 5;
		}
		return result;
	}

	[SpecialName]
	internal unsafe static du* AssignDu(du* c, du* d)
	{
		return c;
	}

	[SpecialName]
	internal unsafe static ea* AssignEa(ea* c, ea* d)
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

	/// <summary>
	/// Adds num copies of an item, optionally paying for them from the level-0 "Carried Money"
	/// string. Every failed check returns before anything is changed.
	/// </summary>
	internal unsafe static void AddLootItem(D20Workspace ws, [MarshalAs(UnmanagedType.U1)] bool pay, RulesElement* base_elem, RulesElement* enchant_elem, int num)
	{
		if (base_elem == null || !ws.IsValidLoot(base_elem, enchant_elem))
		{
			return;
		}
		CharLoot* ptr = ws.FindLoot(base_elem, enchant_elem);
		// An entry already present with a positive count at offset 20 blocks the add, so calling
		// again does not stack duplicates.
		if (ptr != null && *(int*)((byte*)ptr + 20) > 0)
		{
			return;
		}
		if (pay)
		{
			D20Currency d20Currency = new D20Currency();
			if (!ws.LootCost(base_elem, enchant_elem, d20Currency))
			{
				return;
			}
			D20Currency d20Currency2 = new D20Currency();
			if (!d20Currency2.FromString(ws.GetPerLevelString("Carried Money", 0)))
			{
				return;
			}
			// The unit cost is scaled by the count before subtracting. If the remainder is below a
			// freshly constructed currency, the purchase is refused and the money string is left
			// untouched.
			d20Currency.Multiply(num);
			d20Currency2.Subtract(d20Currency);
			D20Currency d20Currency3 = new D20Currency();
			if (d20Currency2.IsLess(d20Currency3))
			{
				return;
			}
			// Money is written back before the loot is added, and Update runs only after both.
			ws.SetPerLevelString("Carried Money", 0, d20Currency2.ToString());
		}
		ws.AddEquippedLoot(base_elem, enchant_elem, num);
		ws.Update();
		// The entry is looked up again after Update because the earlier pointer may be null or
		// stale. A multi-count add whose entry shows 1 at offset 24 also gets one unenchanted base
		// item.
		ptr = ws.FindLoot(base_elem, enchant_elem);
		if (num > 1 && ptr != null && *(int*)((byte*)ptr + 24) == 1)
		{
			ws.AddLoot(base_elem, null, 0, 1, false);
			ws.Update();
		}
	}

	/// <summary>
	/// Checks affordability of one item only, with no count multiplier and no test for an existing
	/// entry, so it can pass where AddLootItem with num &gt; 1 or an existing entry would not add
	/// anything.
	/// </summary>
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
				if (!d20Currency2.FromString(ws.GetPerLevelString("Carried Money", 0)))
				{
					result = false;
				}
				else
				{
					d20Currency2.Subtract(d20Currency);
					D20Currency d20Currency3 = new D20Currency();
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

	internal unsafe static char* GetWorkspaceString(D20Workspace ws, int flags)
	{
		char* ptr = Module1.FindWorkspaceString(ws, flags);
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
		if (*(int*)((byte*)c + 8) != 0)
		{
			Module1.free((void*)(*(int*)((byte*)c + 8)));
		}
	}

	internal unsafe static bool AreElementsUsable(D20Workspace ws, RulesElement* @base, RulesElement* ench)
	{
		bool result;
		if (@base != null && !Module1.IsElementUsable(ws, @base))
		{
			result = false;
		}
		else if (ench != null && !Module1.IsElementUsable(ws, ench))
		{
			result = false;
		}
		else
		{
			result = true;
		}
		return result;
	}

	internal unsafe static void ApplyChoice(D20Workspace ws, D20Choice* ch, int index)
	{
		Module1.UpdateChoiceElement(ch, ws, index);
	}

	internal unsafe static bool ValidateChoice(D20Choice* c, D20Workspace ws)
	{
		return Module1.GetChosenElement(c) != null || Module1.ValidateChoice(c, ws, false);
	}

	internal unsafe static bool ValidateChoiceStrict(D20Choice* c, D20Workspace ws)
	{
		return Module1.GetChosenElement(c) != null || Module1.ValidateChoice(c, ws, true);
	}

	/// <summary>
	/// Tries three element categories from the database, at offsets 84, 76 and then 68, and names
	/// the first element found. If none is found, the reference is cleared to null, not left as it
	/// was.
	/// </summary>
	internal unsafe static StringTableStr* GetFirstCharElementName(StringTableStr* c, D20Workspace ws)
	{
		CharElement* ptr = null;
		ptr = ws.IterateCharElements(ptr, *(int*)((byte*)ws.db + 84));
		StringTableStr* result;
		if (ptr != null)
		{
			Module1.GetElementName(c, ws, Module1.GetCharElementRules(ptr));
			result = c;
		}
		else
		{
			ptr = ws.IterateCharElements(ptr, *(int*)((byte*)ws.db + 76));
			if (ptr != null)
			{
				Module1.GetElementName(c, ws, Module1.GetCharElementRules(ptr));
				result = c;
			}
			else
			{
				ptr = ws.IterateCharElements(ptr, *(int*)((byte*)ws.db + 68));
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

	/// <summary>
	/// Walks the character's loot list, whose next pointer is at offset 0. Returns the name of the
	/// first entry with a count of at least 1 whose rules element type (offset 76) matches the
	/// database value at offset 168, or null if none matches.
	/// </summary>
	internal unsafe static char* FindCarriedItemName(D20Workspace ws)
	{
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
		if (*(int*)((byte*)c + 524) != 0)
		{
			IntPtr ptr = new IntPtr(*(int*)((byte*)c + 524));
			Marshal.FreeHGlobal(ptr);
		}
	}

	/// <summary>
	/// Replaces '(', ')' and apostrophe with tokens so the identifier can be used as an element
	/// name. DecodeStringIdentifier reverses the same three replacements.
	/// </summary>
	internal unsafe static StringTableStr* EncodeStringIdentifier(StringTableStr* c, D20Workspace ws, char* id)
	{
		string text = null;
		text = new string(id);
		text = text.Replace("(", "_LPAREN_");
		text = text.Replace(")", "_RPAREN_");
		text = text.Replace("'", "_APOS_");
		// The result is interned in the workspace table, so the reference stays valid after the
		// managed string goes away.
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
			Module1.delete((void*)c);
		}
		return (void*)c;
	}

	internal unsafe static void* PlacementNew(uint __unnamed000, void* _Where)
	{
		return _Where;
	}

	internal unsafe static void delete(void* c, void* d)
	{
	}

	internal unsafe static _Aux_cont* InitAuxContainer(_Aux_cont* c, _Container_base_aux* _Pcont)
	{
		*(_Container_base_aux**)c = _Pcont;
		return c;
	}

	internal unsafe static _Container_base_aux* GetAuxContainer(_Aux_cont* c)
	{
		_Container_base_aux* value = *(_Container_base_aux**)c;
		return value;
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
		int num;
		if (*(int*)c == *(int*)_Other)
		{
			num = 1;
		}
		else
		{
			num = 0;
		}
		return num != 0;
	}

	internal unsafe static bool IteratorHasTarget(_Iterator_base_aux* c)
	{
		int num;
		if (*(int*)c != 0)
		{
			num = 1;
		}
		else
		{
			num = 0;
		}
		return num != 0;
	}

	/// <summary>
	/// Compares the stored pointers, not the text.
	/// </summary>
	internal unsafe static bool StringRefsEqual(StringTableStr* c, StringTableStr* source)
	{
		int num;
		if (*(int*)c == *(int*)source)
		{
			num = 1;
		}
		else
		{
			num = 0;
		}
		return num != 0;
	}

	/// <summary>
	/// The text pointer sits 28 bytes past the start of its table entry.
	/// </summary>
	internal unsafe static StringTableEntryStruct* GetStringTableEntry(StringTableStr* c)
	{
		return (StringTableEntryStruct*)(*(int*)c - 28);
	}
}
