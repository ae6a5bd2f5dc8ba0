internal partial class Module1
{
    /// <summary>
    /// Moves the iterator one node forward in a stat addition list. It first checks that the
    /// iterator is bound to a container. It then refuses to step off the head sentinel, which marks
    /// the end position. Only then does it follow the next link. Both checks report through
    /// _invalid_parameter_noinfo.
    /// </summary>
    internal static unsafe std.StatAdditionList.StatAdditionIteratorBase* IncrementIterator(std.StatAdditionList.StatAdditionIteratorBase* c)
    { 
        if (!IteratorHasTarget((std._Iterator_base_aux*) c))
        {
            _invalid_parameter_noinfo();
        }
        // The head node is the end position, so an iterator already sitting on it has no next
        // element to move to.
        if (c->mNode == ((std.ListBase*) GetIteratorContainer((std._Iterator_base_aux*) c))->mHead)
        {
            _invalid_parameter_noinfo();
        }
        // GetStatAdditionNodeNext returns the address of the node's next slot, so it is
        // dereferenced to get the node itself.
        c->mNode = *GetStatAdditionNodeNext(c->mNode);
        return (c);
    }
    /// <summary>
    /// Reads the node the iterator points at with no container or end check, so the head sentinel
    /// can come back from here.
    /// </summary>
    internal static unsafe std.StatAdditionNodeHost._Node* GetIteratorNode(std.StatAdditionList.StatAdditionIteratorBase* c)
    { 
        return (c->mNode);
    }
    /// <summary>
    /// A string list node needs no per-node teardown, because StringNodeNoOp has an empty body. The
    /// allocator argument is not read.
    /// </summary>
    internal static unsafe void DestroyStringListNode(std.ListNodeAllocator* c, std.ListNodeHost._Node* _Ptr)
    { 
        StringNodeNoOp(_Ptr);
    }
    /// <summary>
    /// The list's size cap comes from its value allocator, which returns the fixed 1073741823.
    /// </summary>
    internal static unsafe uint GetStatAdditionListMaxSize(std.StatAdditionList* c)
    { 
        return (GetStatAdditionValueMaxSize(&c->mValueAllocator));
    }
    /// <summary>
    /// Copies one D20StatAdd pointer into the slot at _Ptr by placement construction. The allocator
    /// argument c is not read.
    /// </summary>
    internal static unsafe void CopyStatAddPointers(std.StatAdditionValueAllocator* c, D20RulesEngine.D20StatAdd** _Ptr, D20RulesEngine.D20StatAdd** _Val)
    { 
        ConstructStatAddPointer(_Ptr, _Val);
    }
    /// <summary>
    /// As with the string list node, destroying a stat addition node does no work here.
    /// </summary>
    internal static unsafe void DestroyStatAdditionListNode(std.StatAdditionNodeAllocator* c, std.StatAdditionNodeHost._Node* _Ptr)
    { 
        StatAdditionNodeNoOp(_Ptr);
    }
    /// <summary>
    /// Steps a string list iterator one node back. Unlike the forward step, it moves first and
    /// checks afterward. Landing on the head sentinel means the iterator was at the first element,
    /// so stepping back from begin is the case that gets rejected. Decrementing from the end
    /// position is allowed and yields the last element.
    /// </summary>
    internal static unsafe std.ListContainer.ListIteratorBase* DecrementIterator(std.ListContainer.ListIteratorBase* c)
    { 
        if (!IteratorHasTarget((std._Iterator_base_aux*) c))
        {
            _invalid_parameter_noinfo();
        }
        c->mNode = *GetStringNodePrevious(c->mNode);
        // In an empty list the head's previous link leads back to the head, so decrementing end
        // there is rejected as well.
        if (c->mNode == ((std.ListBase*) GetIteratorContainer((std._Iterator_base_aux*) c))->mHead)
        {
            _invalid_parameter_noinfo();
        }
        return (c);
    }
    /// <summary>
    /// Same cap as the other lists: the element link value allocator returns 1073741823.
    /// </summary>
    internal static unsafe uint GetCharElemLinkMaxSize(std.ElementLinkList* c)
    { 
        return (GetElementLinkValueMaxSize(&c->mValueAllocator));
    }
    /// <summary>
    /// Places a copy of the CharElemLink pointer in _Val at _Ptr. The allocator argument is not
    /// read.
    /// </summary>
    internal static unsafe void CopyCharElemLinkPointers(std.ElementLinkValueAllocator* c, D20RulesEngine.CharElemLink** _Ptr, D20RulesEngine.CharElemLink** _Val)
    { 
        ConstructCharElemLinkPointer(_Ptr, _Val);
    }
    /// <summary>
    /// The count is not read. delete releases the block as a whole, whatever count it was allocated
    /// with.
    /// </summary>
    internal static unsafe void DeallocateLinkBuffer(std.ElementLinkNodeAllocator* c, std.ElementLinkNodeHost._Node* _Ptr, uint count)
    { 
        delete(_Ptr);
    }
    /// <summary>
    /// Requests _Count node-sized slots in one block. The memory helper does not read its trailing
    /// 0 argument.
    /// </summary>
    internal static unsafe std.ElementLinkNodeHost._Node* AllocateLinkBuffer(std.ElementLinkNodeAllocator* c, uint _Count)
    { 
        return (AllocateElementLinkNodeMemory(_Count, (0)));
    }
    /// <summary>
    /// Builds a node pointer slot at _Ptr that holds the node in *_Val.
    /// </summary>
    internal static unsafe void ConstructLinkNodes(std.ElementLinkNodePointerAllocator* c, std.ElementLinkNodeHost._Node** _Ptr, std.ElementLinkNodeHost._Node** _Val)
    { 
        ConstructElementLinkNodePointer(_Ptr, _Val);
    }
    /// <summary>
    /// Destroying a node pointer slot releases nothing, since DestroyElementLinkNodePointer has an
    /// empty body.
    /// </summary>
    internal static unsafe void DestroyLinkNodes(std.ElementLinkNodePointerAllocator* c, std.ElementLinkNodeHost._Node** _Ptr)
    { 
        DestroyElementLinkNodePointer(_Ptr);
    }
    internal static unsafe uint GetCharStatLinkMaxSize(std.StatLinkList* c)
    { 
        return (GetStatLinkValueMaxSize(&c->mValueAllocator));
    }
    /// <summary>
    /// Same placement copy as CopyCharElemLinkPointers, applied to CharStatLink pointers.
    /// </summary>
    internal static unsafe void CopyCharStatLinkPointers(std.StatLinkValueAllocator* c, D20RulesEngine.CharStatLink** _Ptr, D20RulesEngine.CharStatLink** _Val)
    { 
        ConstructCharStatLinkPointer(_Ptr, _Val);
    }
    /// <summary>
    /// As in DeallocateLinkBuffer, count is not read and delete frees the block from
    /// AllocateStatLinkBuffer.
    /// </summary>
    internal static unsafe void DeallocateStatLinkBuffer(std.StatLinkNodeAllocator* c, std.StatLinkNodeHost._Node* _Ptr, uint count)
    { 
        delete(_Ptr);
    }
    /// <summary>
    /// Block size is _Count stat link nodes. The trailing 0 is not read.
    /// </summary>
    internal static unsafe std.StatLinkNodeHost._Node* AllocateStatLinkBuffer(std.StatLinkNodeAllocator* c, uint _Count)
    { 
        return (AllocateStatLinkNodeMemory(_Count, (0)));
    }
    internal static unsafe void ConstructStatLinkNodes(std.StatLinkNodePointerAllocator* c, std.StatLinkNodeHost._Node** _Ptr, std.StatLinkNodeHost._Node** _Val)
    { 
        ConstructStatLinkNodePointer(_Ptr, _Val);
    }
    /// <summary>
    /// No-op teardown, because DestroyStatLinkNodePointer is empty.
    /// </summary>
    internal static unsafe void DestroyStatLinkNodes(std.StatLinkNodePointerAllocator* c, std.StatLinkNodeHost._Node** _Ptr)
    { 
        DestroyStatLinkNodePointer(_Ptr);
    }
    internal static unsafe uint GetD20StatMaxSize(std.CharacterStatList* c)
    { 
        return (GetCharacterStatValueMaxSize(&c->mValueAllocator));
    }
    /// <summary>
    /// Copies the D20Stat pointer in _Val into the slot at _Ptr. The allocator argument is not
    /// read.
    /// </summary>
    internal static unsafe void CopyD20StatPointers(std.CharacterStatValueAllocator* c, D20RulesEngine.D20Stat** _Ptr, D20RulesEngine.D20Stat** _Val)
    { 
        ConstructD20StatPointer(_Ptr, _Val);
    }
    /// <summary>
    /// Frees the whole block through delete. count is not read.
    /// </summary>
    internal static unsafe void DeallocateD20StatBuffer(std.CharacterStatNodeAllocator* c, std.CharacterStatNodeHost._Node* _Ptr, uint count)
    { 
        delete(_Ptr);
    }
    /// <summary>
    /// One block sized for _Count character stat nodes.
    /// </summary>
    internal static unsafe std.CharacterStatNodeHost._Node* AllocateD20StatBuffer(std.CharacterStatNodeAllocator* c, uint _Count)
    { 
        return (AllocateCharacterStatNodeMemory(_Count, (0)));
    }
    internal static unsafe void ConstructD20StatNodes(std.CharacterStatNodePointerAllocator* c, std.CharacterStatNodeHost._Node** _Ptr, std.CharacterStatNodeHost._Node** _Val)
    { 
        ConstructCharacterStatNodePointer(_Ptr, _Val);
    }
    /// <summary>
    /// DestroyCharacterStatNodePointer has an empty body, so this releases nothing.
    /// </summary>
    internal static unsafe void DestroyD20StatNodes(std.CharacterStatNodePointerAllocator* c, std.CharacterStatNodeHost._Node** _Ptr)
    { 
        DestroyCharacterStatNodePointer(_Ptr);
    }
    /// <summary>
    /// Same move-then-check order as DecrementIterator, here for the stat addition list. Stepping
    /// back from the first element lands on the head and is rejected.
    /// </summary>
    internal static unsafe std.StatAdditionList.StatAdditionIteratorBase* DecrementStatAdditionIterator(std.StatAdditionList.StatAdditionIteratorBase* c)
    { 
        if (!IteratorHasTarget((std._Iterator_base_aux*) c))
        {
            _invalid_parameter_noinfo();
        }
        c->mNode = *GetStatAdditionNodePrevious(c->mNode);
        // The head is the end sentinel, so reaching it by a backward step means there was no
        // element before the old position.
        if (c->mNode == ((std.ListBase*) GetIteratorContainer((std._Iterator_base_aux*) c))->mHead)
        {
            _invalid_parameter_noinfo();
        }
        return (c);
    }
    /// <summary>
    /// The allocators' fixed cap: 1073741823, which is 2^30 - 1.
    /// </summary>
    internal static unsafe uint GetStatAdditionValueMaxSize(std.StatAdditionValueAllocator* c)
    {
        return 1073741823u;
    }
    /// <summary>
    /// Returns the string iterator's node with no validity or end check.
    /// </summary>
    internal static unsafe std.ListNodeHost._Node* GetStringIteratorNode(std.ListContainer.ListIteratorBase* c)
    { 
        return (c->mNode);
    }
    /// <summary>
    /// Same fixed cap as GetStatAdditionValueMaxSize. Each of the four value allocators in this
    /// file returns 1073741823.
    /// </summary>
    internal static unsafe uint GetElementLinkValueMaxSize(std.ElementLinkValueAllocator* c)
    {
        return 1073741823u;
    }
    internal static unsafe uint GetStatLinkValueMaxSize(std.StatLinkValueAllocator* c)
    {
        return 1073741823u;
    }
    internal static unsafe uint GetCharacterStatValueMaxSize(std.CharacterStatValueAllocator* c)
    {
        return 1073741823u;
    }
    /// <summary>
    /// The string list's cap is taken from its value allocator, which returns 1073741823.
    /// </summary>
    internal static unsafe uint GetStringListMaxSize(std.ListContainer* c)
    { 
        return (GetStringValueMaxSize(&c->mValueAllocator));
    }
    /// <summary>
    /// Goes through ConstructStringInPlace, so the handle is set with AssignStringRef rather than
    /// copied byte for byte.
    /// </summary>
    internal static unsafe void CopyStringTableStrPointers(std.StringValueAllocator* c, D20RulesEngine.StringTableStr* _Ptr, D20RulesEngine.StringTableStr* _Val)
    { 
        ConstructStringInPlace(_Ptr, _Val);
    }
    /// <summary>
    /// Allocates _Count container aux records as one block. The allocator c is not read.
    /// </summary>
    internal static unsafe std._Aux_cont* AllocateContainerAux(std.ContainerAuxAllocator* c, uint _Count)
    { 
        return (AllocateContainerAuxMemory(_Count, (0)));
    }
    internal static unsafe std._Aux_cont* AllocateContainerAuxMemory(uint _Count, int __unnamed001)
    { 
        // The byte count is _Count times the record size in uint arithmetic. In C#'s default
        // unchecked context, a product above 4294967295 wraps to a smaller value instead of
        // failing. For example, 3 records request 3 * sizeof(_Aux_cont) bytes.
        return ((std._Aux_cont*) @new((uint) (_Count * sizeof(std._Aux_cont))));
    }
    /// <summary>
    /// Same sizing rule as AllocateContainerAuxMemory: _Count times the node size, computed in
    /// unchecked uint.
    /// </summary>
    internal static unsafe std.ElementLinkNodeHost._Node* AllocateElementLinkNodeMemory(uint _Count, int __unnamed001)
    { 
        return ((std.ElementLinkNodeHost._Node*) @new((uint) (_Count * sizeof(std.ElementLinkNodeHost._Node))));
    }
    internal static unsafe std.StatLinkNodeHost._Node* AllocateStatLinkNodeMemory(uint _Count, int __unnamed001)
    { 
        return ((std.StatLinkNodeHost._Node*) @new((uint) (_Count * sizeof(std.StatLinkNodeHost._Node))));
    }
    internal static unsafe std.CharacterStatNodeHost._Node* AllocateCharacterStatNodeMemory(uint _Count, int __unnamed001)
    { 
        return ((std.CharacterStatNodeHost._Node*) @new((uint) (_Count * sizeof(std.CharacterStatNodeHost._Node))));
    }
    /// <summary>
    /// Placement copy of a string handle into the slot at _Ptr, as the node pointer copies do.
    /// </summary>
    internal static unsafe void ConstructStringInPlace(D20RulesEngine.StringTableStr* _Ptr, D20RulesEngine.StringTableStr* _Val)
    { 
        // The placement form of @new hands back the slot at _Ptr, and the string ref is assigned
        // only when that slot is non-null.
        D20RulesEngine.StringTableStr* slot = (D20RulesEngine.StringTableStr*) @new((uint) sizeof(D20RulesEngine.StringTableStr), _Ptr);
        if (slot != null)
        {
            AssignStringRef(slot, _Val);
        }
    }
    /// <summary>
    /// The string value allocator shares the same 1073741823 cap.
    /// </summary>
    internal static unsafe uint GetStringValueMaxSize(std.StringValueAllocator* c)
    {
        return 1073741823u;
    }
    /// <summary>
    /// Rebinding gives back the same allocator object unchanged. The value allocator d is not read.
    /// </summary>
    internal static unsafe std.ListNodePointerAllocator* RebindListNodePointerAllocator(std.ListNodePointerAllocator* c, std.StringValueAllocator* d)
    { 
        return (c);
    }
    internal static unsafe void ConstructStringNodePointer(std.ListNodeHost._Node** _Ptr, std.ListNodeHost._Node** _Val)
    { 
        // Placement construction at _Ptr: only a non-null slot receives the copied node pointer
        // *_Val.
        std.ListNodeHost._Node** slot = (std.ListNodeHost._Node**) @new((uint) sizeof(std.ListNodeHost._Node*), _Ptr);
        if (slot != null)
        {
            *slot = *_Val;
        }
    }
    /// <summary>
    /// Empty body, so destroying a string node pointer slot leaves the slot's contents as they
    /// were.
    /// </summary>
    internal static unsafe void DestroyStringNodePointer(std.ListNodeHost._Node** _Ptr)
    { 
    }
    /// <summary>
    /// Returns c itself. d is not read.
    /// </summary>
    internal static unsafe std.StatAdditionNodePointerAllocator* RebindStatAdditionNodePointerAllocator(std.StatAdditionNodePointerAllocator* c, std.StatAdditionValueAllocator* d)
    { 
        return (c);
    }
    /// <summary>
    /// Same placement copy as ConstructStringNodePointer, for stat addition node pointers.
    /// </summary>
    internal static unsafe void ConstructStatAdditionNodePointer(std.StatAdditionNodeHost._Node** _Ptr, std.StatAdditionNodeHost._Node** _Val)
    { 
        std.StatAdditionNodeHost._Node** slot = (std.StatAdditionNodeHost._Node**) @new((uint) sizeof(std.StatAdditionNodeHost._Node*), _Ptr);
        if (slot != null)
        {
            *slot = *_Val;
        }
    }
    internal static unsafe void DestroyStatAdditionNodePointer(std.StatAdditionNodeHost._Node** _Ptr)
    { 
    }
    /// <summary>
    /// Returns the node allocator unchanged. The value allocator d is ignored.
    /// </summary>
    internal static unsafe std.ListNodeAllocator* RebindListNodeAllocator(std.ListNodeAllocator* c, std.StringValueAllocator* d)
    { 
        return (c);
    }
    internal static unsafe void StringNodeNoOp(std.ListNodeHost._Node* _Ptr)
    { 
    }
    /// <summary>
    /// Returns c unchanged. d is not read.
    /// </summary>
    internal static unsafe std.StatAdditionNodeAllocator* RebindStatAdditionNodeAllocator(std.StatAdditionNodeAllocator* c, std.StatAdditionValueAllocator* d)
    { 
        return (c);
    }
    /// <summary>
    /// Placement copy of one D20StatAdd pointer. Nothing is written if the slot comes back null.
    /// </summary>
    internal static unsafe void ConstructStatAddPointer(D20RulesEngine.D20StatAdd** _Ptr, D20RulesEngine.D20StatAdd** _Val)
    { 
        D20RulesEngine.D20StatAdd** slot = (D20RulesEngine.D20StatAdd**) @new((uint) sizeof(D20RulesEngine.D20StatAdd*), _Ptr);
        if (slot != null)
        {
            *slot = *_Val;
        }
    }
    internal static unsafe void StatAdditionNodeNoOp(std.StatAdditionNodeHost._Node* _Ptr)
    { 
    }
    /// <summary>
    /// Placement copy of a CharElemLink pointer, guarded by the same null check as the other
    /// pointer copies.
    /// </summary>
    internal static unsafe void ConstructCharElemLinkPointer(D20RulesEngine.CharElemLink** _Ptr, D20RulesEngine.CharElemLink** _Val)
    { 
        D20RulesEngine.CharElemLink** slot = (D20RulesEngine.CharElemLink**) @new((uint) sizeof(D20RulesEngine.CharElemLink*), _Ptr);
        if (slot != null)
        {
            *slot = *_Val;
        }
    }
    internal static unsafe void ConstructElementLinkNodePointer(std.ElementLinkNodeHost._Node** _Ptr, std.ElementLinkNodeHost._Node** _Val)
    { 
        std.ElementLinkNodeHost._Node** slot = (std.ElementLinkNodeHost._Node**) @new((uint) sizeof(std.ElementLinkNodeHost._Node*), _Ptr);
        if (slot != null)
        {
            *slot = *_Val;
        }
    }
    internal static unsafe void DestroyElementLinkNodePointer(std.ElementLinkNodeHost._Node** _Ptr)
    { 
    }
    internal static unsafe void ConstructCharStatLinkPointer(D20RulesEngine.CharStatLink** _Ptr, D20RulesEngine.CharStatLink** _Val)
    { 
        D20RulesEngine.CharStatLink** slot = (D20RulesEngine.CharStatLink**) @new((uint) sizeof(D20RulesEngine.CharStatLink*), _Ptr);
        if (slot != null)
        {
            *slot = *_Val;
        }
    }
    internal static unsafe void ConstructStatLinkNodePointer(std.StatLinkNodeHost._Node** _Ptr, std.StatLinkNodeHost._Node** _Val)
    { 
        std.StatLinkNodeHost._Node** slot = (std.StatLinkNodeHost._Node**) @new((uint) sizeof(std.StatLinkNodeHost._Node*), _Ptr);
        if (slot != null)
        {
            *slot = *_Val;
        }
    }
    internal static unsafe void DestroyStatLinkNodePointer(std.StatLinkNodeHost._Node** _Ptr)
    { 
    }
    internal static unsafe void ConstructD20StatPointer(D20RulesEngine.D20Stat** _Ptr, D20RulesEngine.D20Stat** _Val)
    { 
        D20RulesEngine.D20Stat** slot = (D20RulesEngine.D20Stat**) @new((uint) sizeof(D20RulesEngine.D20Stat*), _Ptr);
        if (slot != null)
        {
            *slot = *_Val;
        }
    }
    internal static unsafe void ConstructCharacterStatNodePointer(std.CharacterStatNodeHost._Node** _Ptr, std.CharacterStatNodeHost._Node** _Val)
    { 
        std.CharacterStatNodeHost._Node** slot = (std.CharacterStatNodeHost._Node**) @new((uint) sizeof(std.CharacterStatNodeHost._Node*), _Ptr);
        if (slot != null)
        {
            *slot = *_Val;
        }
    }
    internal static unsafe void DestroyCharacterStatNodePointer(std.CharacterStatNodeHost._Node** _Ptr)
    { 
    }
    /// <summary>
    /// Each aux rebind returns the aux allocator c unchanged, whatever the value allocator type.
    /// </summary>
    internal static unsafe std.ContainerAuxAllocator* RebindStringAuxAllocator(std.ContainerAuxAllocator* c, std.StringValueAllocator* d)
    { 
        return (c);
    }
    internal static unsafe std.ContainerAuxAllocator* RebindStatAdditionAuxAllocator(std.ContainerAuxAllocator* c, std.StatAdditionValueAllocator* d)
    { 
        return (c);
    }
    /// <summary>
    /// Empties a category by setting its length to 0 and zeroing the level number, value op and
    /// comparison. The mCat and mValue arrays are not cleared, so their old entries stay in memory
    /// past the length.
    /// </summary>
    internal static unsafe void ResetCategory(D20RulesEngine.Category* c)
    { 
        c->mCatLen = (0);
        c->mLevelNumber = 0;
        c->mValueOp = (sbyte) (0);
        c->mValueComparison = (sbyte) (0);
    }
    /// <summary>
    /// Copies the category entries pairwise, then the three scalar fields.
    /// </summary>
    internal static unsafe void CopyCategory(D20RulesEngine.Category* c, D20RulesEngine.Category* src)
    { 
        // The length field doubles as the loop counter, so it grows with each copied pair and ends
        // equal to src->mCatLen. The compare is unsigned, so a negative source length would read
        // as a very large count. Example: a source length of 3 copies indexes 0, 1 and 2 and
        // leaves mCatLen at 3.
        for (c->mCatLen = (0); (uint) c->mCatLen < (uint) src->mCatLen; c->mCatLen++)
        {
            c->mCat[c->mCatLen] = src->mCat[c->mCatLen];
            c->mValue[c->mCatLen] = src->mValue[c->mCatLen];
        }
        c->mLevelNumber = src->mLevelNumber;
        c->mValueOp = src->mValueOp;
        c->mValueComparison = src->mValueComparison;
    }
    /// <summary>
    /// Writes the match's category as text into result, passing false as the third argument of
    /// AppendCategoryText.
    /// </summary>
    internal static unsafe void FormatCategoryMatch(D20RulesEngine.CategoryMatch* c, GrowingString* result)
    { 
        AppendCategoryText(&c->mValidCat, result, (false));
    }
    /// <summary>
    /// Zeroes the five flags and empties the embedded category, leaving a match with no category
    /// entries.
    /// </summary>
    internal static unsafe void ResetCategoryMatch(D20RulesEngine.CategoryMatch* c)
    { 
        c->mHardMatch = (sbyte) (0);
        c->mInputMatch = (sbyte) (0);
        c->mHasInput = (sbyte) (0);
        c->mDefaultDispType = (sbyte) (0);
        c->mRealMatch = (sbyte) (0);
        ResetCategory(&c->mValidCat);
    }
    /// <summary>
    /// Adds elem to the match's category through AddElementToCategory, with 0 as the last argument.
    /// </summary>
    internal static unsafe void ApplyCategoryMatch(D20RulesEngine.CategoryMatch* c, D20RulesEngine.RulesDB* db, D20RulesEngine.RulesElement* elem)
    { 
        AddElementToCategory(&c->mValidCat, db, elem, (0));
    }
    /// <summary>
    /// Full copy: the five flags first, then the category through CopyCategory.
    /// </summary>
    internal static unsafe void CopyCategoryMatch(D20RulesEngine.CategoryMatch* c, D20RulesEngine.CategoryMatch* src)
    { 
        c->mHardMatch = src->mHardMatch;
        c->mInputMatch = src->mInputMatch;
        c->mHasInput = src->mHasInput;
        c->mDefaultDispType = src->mDefaultDispType;
        c->mRealMatch = src->mRealMatch;
        CopyCategory(&c->mValidCat, &src->mValidCat);
    }
    /// <summary>
    /// Copies the same five flags as CopyCategoryMatch but leaves mValidCat untouched.
    /// </summary>
    internal static unsafe void CopyCategoryMatchFlags(D20RulesEngine.CategoryMatch* c, D20RulesEngine.CategoryMatch* src)
    { 
        c->mHardMatch = src->mHardMatch;
        c->mInputMatch = src->mInputMatch;
        c->mHasInput = src->mHasInput;
        c->mDefaultDispType = src->mDefaultDispType;
        c->mRealMatch = src->mRealMatch;
    }
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool HasPrimaryName(D20RulesEngine.InternalRule* c)
    { 
        // A primary name counts as present only when its string pointer is non-null.
        return (GetStringPointer(&c->mPrimaryName) != null);
    }
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool HasSecondaryName(D20RulesEngine.InternalRule* c)
    { 
        return (GetStringPointer(&c->mSecondaryName) != null);
    }
    /// <summary>
    /// Sets bit number level in the mask. C# masks an int shift count to its low five bits, so
    /// level 33 sets bit 1, the same bit as level 1. Example: level 3 ORs in 8.
    /// </summary>
    internal static unsafe void SetRulesElementLevelFlag(D20RulesEngine.RulesElement* elem, uint level)
    { 
        elem->mLevelMask |= (1 << (int) level);
    }
    /// <summary>
    /// Clears only that bit. With level 3 the mask is ANDed with ~8, and all other bits stay.
    /// </summary>
    internal static unsafe void ClearRulesElementLevelFlag(D20RulesEngine.RulesElement* elem, uint level)
    { 
        elem->mLevelMask &= (~((1 << (int) level)));
    }
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool IsRulesElementLevelFlagSet(D20RulesEngine.RulesElement* elem, uint level)
    { 
        bool result;
        // Tests a single bit: level 0 checks the value 1, and level 4 checks 16.
        result = ((elem->mLevelMask & (1 << (int) level)) != (0));
        return (result);
    }
    /// <summary>
    /// Sets mCacheCleared to 1. Nothing in this file resets it.
    /// </summary>
    internal static unsafe void MarkCharacterDirty(D20RulesEngine.D20Character* character)
    { 
        character->mCacheCleared = (sbyte) (1);
    }
    /// <summary>
    /// Destroys the coin and value elements when they are present, passing 1u to
    /// DestroyCharElement, then frees the loot record. loot must not be used after the call.
    /// </summary>
    internal static unsafe void ReleaseCharLoot(D20RulesEngine.CharLoot* loot)
    { 
        if ((loot->mCoins) != null)
        {
            DestroyCharElement((loot->mCoins), (1u));
        }
        if ((loot->mValue) != null)
        {
            DestroyCharElement((loot->mValue), (1u));
        }
        free(loot);
    }
    /// <summary>
    /// Linear walk of the level chain from mCharLevels that returns the first level with a matching
    /// number. It returns null when none matches or the chain is empty.
    /// </summary>
    internal static unsafe D20RulesEngine.CharLevel* FindCharLevelByNumber(D20RulesEngine.D20Character* character, int levelNum)
    { 
        D20RulesEngine.CharLevel* level;
        for (level = character->mCharLevels; level != null; level = level->mNextLevel)
        {
            if ((level->mLevelNum) == (levelNum))
            {
                return (level);
            }
        }
        return (null);
    }
    /// <summary>
    /// Puts a char element into a blank state tied to ch and the owner level parent. All links are
    /// null, mActive is false, mHasData is 1, and the stat and checksum fields are zero. Returns c
    /// so a caller can use it at once.
    /// </summary>
    internal static unsafe D20RulesEngine.CharElement* InitCharElement(D20RulesEngine.CharElement* c, D20RulesEngine.D20Character* ch, D20RulesEngine.RulesElement* elem, D20RulesEngine.CharLevel* parent)
    { 
        c->mNextElem = null;
        c->mCharElemNext = null;
        c->mCheckSum = (0);
        c->mActive = false;
        c->mStatValue = (0);
        c->mStatType = (sbyte) (0);
        c->mCharacter = ch;
        c->mOwnerLevel = parent;
        c->mNextSelElem = null;
        c->mLevelAffect = null;
        c->mHasData = (sbyte) (1);
        c->mFirstChild = null;
        c->mRules = null;
        c->mInputString = null;
        c->mFirstSelection = null;
        // The rules element is bound last, after every other field has its starting value.
        SetCharRulesElement(c, elem);
        return (c);
    }
    /// <summary>
    /// Releases the choice's option arrays, then frees the choice itself only when bit 0 of d is
    /// set. Other bits are not read. It returns c either way, so with bit 0 set the returned
    /// address no longer points to live memory.
    /// </summary>
    internal static unsafe void* DisposeD20Choice(D20RulesEngine.D20Choice* c, uint d)
    { 
        ReleaseChoiceResources(c);
        if ((d & 1u) != (0u))
        {
            delete(c);
        }
        return (c);
    }
    /// <summary>
    /// Removes lose from the class and level element trees of each level up to the history cutoff,
    /// and once from the character's grab-bag tree.
    /// </summary>
    internal static unsafe void ClearLostElements(D20RulesEngine.D20Character* character, D20RulesEngine.CharElement* lose)
    { 
        D20RulesEngine.CharLevel* level;
        // Stops at the history cutoff in mHistoryCutoff, the first level left out, as the rebuild's
        // level walks do. A null mHistoryCutoff walks the whole chain.
        for (level = character->mCharLevels; level != (character->mHistoryCutoff); level = level->mNextLevel)
        {
            // The grab-bag tree belongs to the character, not to a level, so it is visited only on
            // the first pass.
            if (level == character->mCharLevels)
            {
                RemoveFromElementTree((character->mGrabbagElement), lose);
            }
            RemoveFromElementTree((level->mChargenOrigClass), lose);
            RemoveFromElementTree((level->mLevelElement), lose);
        }
    }
    /// <summary>
    /// Zeroes the int at index 6 of the string's table entry, then frees the mStrBp buffer and the
    /// CharString itself. str must not be used afterward.
    /// </summary>
    internal static unsafe void DisposeCharString(D20RulesEngine.CharString* str)
    { 
        ((int*) GetStringTableEntry(&str->mString))[6] = (0);
        free((str->mStrBp));
        free(str);
    }
    /// <summary>
    /// Same dispose shape as DisposeD20Choice: FreeStatAdditions runs first, and bit 0 of d decides
    /// whether the stat itself is deleted.
    /// </summary>
    internal static unsafe void* DisposeD20Stat(D20RulesEngine.D20Stat* c, uint d)
    { 
        FreeStatAdditions(c);
        if ((d & 1u) != (0u))
        {
            delete(c);
        }
        return (c);
    }
    /// <summary>
    /// Empties the list and frees its head through ClearCharacterStatList, then deletes the list
    /// object only when bit 0 of d is set.
    /// </summary>
    internal static unsafe void* DisposeCharacterStatList(std.CharacterStatList* c, uint d)
    { 
        ClearCharacterStatList(c);
        if ((d & 1u) != (0u))
        {
            delete(c);
        }
        return (c);
    }
    /// <summary>
    /// Clears the stat link list, then deletes the object only when bit 0 of d is set. Returns c
    /// either way.
    /// </summary>
    internal static unsafe void* DisposeStatLinkList(std.StatLinkList* c, uint d)
    { 
        ClearStatLinkList(c);
        if ((d & 1u) != (0u))
        {
            delete(c);
        }
        return (c);
    }
    /// <summary>
    /// Same as DisposeStatLinkList, for the element link list.
    /// </summary>
    internal static unsafe void* DisposeElementLinkList(std.ElementLinkList* c, uint d)
    { 
        ClearElementLinkList(c);
        if ((d & 1u) != (0u))
        {
            delete(c);
        }
        return (c);
    }
    /// <summary>
    /// Reports whether the character holds an element flagged for level whose name or internal id
    /// matches name, or whose alias matches when no type filter is given. It walks mCharElemList
    /// and returns at the first hit.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool FindCharElementByName(D20RulesEngine.D20Character* character, D20RulesEngine.StringTableStr* name, D20RulesEngine.D20Type* type, D20RulesEngine.CharLevel* level, D20RulesEngine.CharElement* ignore)
    { 
        D20RulesEngine.CharElement* walk;
        for (walk = character->mCharElemList; walk != null; walk = walk->mCharElemNext)
        {
            // Elements whose mRules equals ignore are skipped. With a null ignore, this skips
            // every element whose mRules is null.
            if ((walk->mRules) == (ignore))
            {
                continue;
            }
            D20RulesEngine.RulesElement* re = rules_element(walk);
            if ((re) == null)
            {
                continue;
            }
            // Elements that HasCharLevelFlag does not report for this level are passed over before
            // any name test.
            if (!HasCharLevelFlag(character, re, level))
            {
                continue;
            }
            // When a type is given, the element must have that type and match on name or
            // internal id. A null type accepts any type.
            if ((((type) == null) || ((re->type) == (type))) && (StringRefsEqual((&re->general.name), name) || StringRefsEqual((&re->internalId), name)))
            {
                return (true);
            }
            // alias is tested only when no type filter is given.
            if ((((type) == null) && StringRefsEqual((&re->alias), name)))
            {
                return (true);
            }
        }
        return (false);
    }
    internal static unsafe void ResetChoiceState(D20RulesEngine.D20Choice* c, D20RulesEngine.D20Workspace ws)
    { 
    }
    /// <summary>
    /// For each choice tied to an element the workspace no longer owns, rebinds the choice with -1
    /// cast to an element pointer and marks the character dirty. Choices with no element are left
    /// alone.
    /// </summary>
    internal static unsafe void RemoveUnownedChoices(D20RulesEngine.D20Workspace ws)
    { 
        D20RulesEngine.D20Choice* choice;
        for (choice = ws.character->mChoices; choice != null; choice = choice->next)
        {
            D20RulesEngine.RulesElement* elem = GetChoiceElement(choice);
            if ((elem) != null)
            {
                if (!ws.RulesElementIsOwned(elem))
                {
                    // -1 as a pointer is distinct from null and from any element address.
                    UpdateChoiceElement(choice, ws, (D20RulesEngine.RulesElement*) (-1));
                    MarkCharacterDirty(ws.character);
                }
            }
        }
    }
    /// <summary>
    /// Membership is by rules element, not by CharElement address, so any entry that shares elem's
    /// rules element counts. If elem has no rules element, any entry without one also matches.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool ContainsCharElement(D20RulesEngine.D20Character* character, D20RulesEngine.CharElement* elem)
    { 
        D20RulesEngine.CharElement** walk;
        for (walk = (&character->mCharElemList); *walk != null; walk = &(*walk)->mCharElemNext)
        {
            if ((rules_element(*walk)) == (rules_element(elem)))
            {
                return (true);
            }
        }
        return (false);
    }
    /// <summary>
    /// Adds chelem to the front of the level affect list unless it is already there. The check
    /// compares addresses, so the list holds each element at most once.
    /// </summary>
    internal static unsafe void PrependCharElement(D20RulesEngine.D20Workspace ws, D20RulesEngine.CharElement* chelem)
    { 
        D20RulesEngine.CharElement* elemwalk;
        for (elemwalk = ws.character->mLevelAffectList; elemwalk != null; elemwalk = elemwalk->mCharElemNext)
        {
            if ((elemwalk) == (chelem))
            {
                return;
            }
        }
        // The push reuses chelem's mCharElemNext field, replacing whatever link it held before.
        chelem->mCharElemNext = ws.character->mLevelAffectList;
        ws.character->mLevelAffectList = chelem;
    }
    /// <summary>
    /// Forwards to ResetAllTypeDatabases.
    /// </summary>
    internal static unsafe void ResetRulesDB(D20RulesEngine.RulesDB* db)
    { 
        ResetAllTypeDatabases(db);
    }
    /// <summary>
    /// Brings every owned element's bit for this level in line with mActive, setting it when
    /// true and clearing it when false. The level number must lie in 0..31 for the bit to be the
    /// right one.
    /// </summary>
    internal static unsafe void ApplyLevelToElements(D20RulesEngine.D20Character* character, D20RulesEngine.CharLevel* level)
    { 
        D20RulesEngine.CharElement* elem;
        for (elem = character->mCharElemList; elem != null; elem = elem->mCharElemNext)
        {
            D20RulesEngine.RulesElement* theone = rules_element(elem);
            if ((theone) != null)
            {
                if (elem->mActive)
                {
                    // A negative level number survives the casts to uint and back to int, and the
                    // shift uses its low five bits. For example, -1 selects bit 31.
                    SetRulesElementLevelFlag(theone, (uint) level->mLevelNum);
                }
                else
                {
                    // Inactive elements lose this level's bit, so stale flags from an earlier pass
                    // do not remain.
                    ClearRulesElementLevelFlag(theone, (uint) level->mLevelNum);
                }
            }
        }
    }
    /// <summary>
    /// Frees each option array only when it is non-null. The fields keep their old addresses
    /// afterward.
    /// </summary>
    internal static unsafe void ReleaseChoiceResources(D20RulesEngine.D20Choice* c)
    { 
        if ((c->mOptionOffered) != null)
        {
            free((c->mOptionOffered));
        }
        if ((c->mOptionLegal) != null)
        {
            free((c->mOptionLegal));
        }
        if ((c->mOptionReasons) != null)
        {
            free((c->mOptionReasons));
        }
    }
    /// <summary>
    /// Initializes a choice and appends it at the tail of the character's doubly linked choice
    /// list. It walks from the head to find the last entry, so insertion time grows with list
    /// length. With an empty list, c becomes the head.
    /// </summary>
    internal static unsafe D20RulesEngine.D20Choice* InitD20Choice(D20RulesEngine.D20Choice* c, D20RulesEngine.D20Character* character, D20RulesEngine.CharElement* _ch_elem, D20RulesEngine.CharElement* _parent, D20RulesEngine.InternalRule* _rule, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]bool _optional)
    {
        // Both string refs are cleared first, so the later AssignStringRef starts from an empty
        // handle.
        ClearStringRef((&c->mDescString));
        ClearStringRef((&c->mResolveString));
        c->next = null;
        c->prev = null;
        if ((character->mChoices) != null)
        {
            D20RulesEngine.D20Choice* walk;
            for (walk = character->mChoices; (walk->next) != null; walk = walk->next)
            {
            }
            c->prev = walk;
            walk->next = c;
        }
        else
        {
            character->mChoices = c;
        }
        c->mOwner = _parent;
        c->mOptional = _optional;
        // mDefault takes the rule's mDefaultIt narrowed to sbyte.
        c->mDefault = (sbyte) (_rule->mDefaultIt);
        AssignStringRef((&c->mDescString), (&_rule->mTypeString));
        c->mOptionCount = 0;
        c->mOptionOffered = null;
        c->mOptionLegal = null;
        c->mOptionReasons = null;
        // A new choice starts with mMinValue at -1, every other count at 0 and no option arrays.
        c->mMinValue = (-1);
        c->mMaxValue = (0);
        c->mNumAllowed = (0);
        c->mNumSelected = (0);
        c->mNumRemaining = (0);
        ResetCategoryMatch(&c->mMatch);
        c->mCharElem = _ch_elem;
        c->mInternalRule = _rule;
        return (c);
    }
    /// <summary>
    /// A choice belongs to the character when FindCharacterChoice returns that same pointer.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool IsChoiceForCharacter(D20RulesEngine.D20Choice* c, D20RulesEngine.D20Character* character)
    { 
        bool result;
        result = ((FindCharacterChoice(c, character)) == (c));
        return (result);
    }
    /// <summary>
    /// Fills match in one of two ways. With a primary name, it copies the rule's own category
    /// match, adds the latest level's original class element, and marks the result as a hard match.
    /// Otherwise, it parses the rule's match string from just after its first colon. With neither,
    /// or with no colon, match is left untouched.
    /// </summary>
    internal static unsafe void ApplyChoiceMatch(D20RulesEngine.D20Workspace ws, D20RulesEngine.D20Choice* ch, D20RulesEngine.CategoryMatch* match)
    { 
        if (HasPrimaryName(ch->mInternalRule))
        {
            CopyCategoryMatch(match, &ch->mInternalRule->mCategoryMatch);
            ApplyCategoryMatch(match, ws.db, rules_element((ws.LatestLevel()->mChargenOrigClass)));
            match->mHardMatch = (sbyte) (1);
        }
        else if (GetStringPointer(&ch->mInternalRule->mMatchString) != null)
        {
            // wcschr finds the first ':'. For a string of the form class:spec, parsing starts at
            // spec.
            char* colon = wcschr(GetStringPointer(&ch->mInternalRule->mMatchString), ':');
            if (colon != null)
            {
                InitializeCategoryMatch(match, ws.table, ws.db, colon + 1);
            }
        }
    }
    /// <summary>
    /// Saves and then zeroes the level masks of ch_elem's rules element and up to six of its
    /// children, so RestorePreserveInfo can put them back later. It does nothing when ch_elem has
    /// no rules element.
    /// </summary>
    internal static unsafe void SavePreserveInfo(D20RulesEngine.D20Workspace ws, D20RulesEngine.CharElement* ch_elem, D20RulesEngine.PreserveInfo* info)
    { 
        D20RulesEngine.RulesElement* re = rules_element(ch_elem);
        if ((re) == null)
        {
            return;
        }
        D20RulesEngine.CharElement* walk;
        int i;
        // The parent's mask is saved before it is cleared, so the parent always starts over from
        // 0.
        info->mLevelMask = re->mLevelMask;
        re->mLevelMask = (0);
        for (i = 0, walk = ch_elem->mFirstChild; walk != null; walk = walk->mNextElem)
        {
            // mChildLevelMasks holds six slots. Children after the sixth are neither saved nor
            // cleared.
            if (i == (6))
            {
                break;
            }
            // Children with no rules element are skipped without using a slot, so slots count only
            // children that have one. RestorePreserveInfo walks the same way, so the slots line up
            // as long as the children do not change between the two calls.
            D20RulesEngine.RulesElement* child_re = rules_element(walk);
            if ((child_re) != null)
            {
                info->mChildLevelMasks[(i++)] = child_re->mLevelMask;
                // A child whose type is the catalog entry at index 6 keeps its mask, though the
                // mask is still saved.
                if ((child_re->type) != ((D20RulesEngine.D20Type*) ws.db->mRulesCatalog[6]))
                {
                    child_re->mLevelMask = (0);
                }
            }
        }
    }
    /// <summary>
    /// Writes back the masks saved by SavePreserveInfo, in the same child order and with the same
    /// six-slot cap. Children whose masks were never cleared get back their own saved values.
    /// </summary>
    internal static unsafe void RestorePreserveInfo(D20RulesEngine.CharElement* ch_elem, D20RulesEngine.PreserveInfo* info)
    { 
        D20RulesEngine.RulesElement* re = rules_element(ch_elem);
        if ((re) == null)
        {
            return;
        }
        D20RulesEngine.CharElement* walk;
        int i;
        re->mLevelMask = info->mLevelMask;
        for (walk = ch_elem->mFirstChild, i = 0; walk != null; walk = walk->mNextElem)
        {
            if (i == (6))
            {
                break;
            }
            D20RulesEngine.RulesElement* child_re = rules_element(walk);
            if ((child_re) != null)
            {
                // The slot index advances only for children with a rules element, matching the
                // save walk.
                child_re->mLevelMask = info->mChildLevelMasks[(i++)];
            }
        }
    }
    /// <summary>
    /// A value is torn down through node storage, then node host, then list allocator holder, by
    /// pointer casts that treat the same address as each layer's base type.
    /// </summary>
    internal static unsafe void DestroyCharacterStatValue(std.CharacterStatValue* c)
    {
        DestroyCharacterStatNodeStorage((std.CharacterStatNodeStorage*) c);
    }
    internal static unsafe void DestroyElementLinkValue(std.ElementLinkValue* c)
    {
        DestroyElementLinkNodeStorage((std.ElementLinkNodeStorage*) c);
    }
    internal static unsafe void DestroyStatLinkValue(std.StatLinkValue* c)
    {
        DestroyStatLinkNodeStorage((std.StatLinkNodeStorage*) c);
    }
    internal static unsafe void DestroyCharacterStatNodeStorage(std.CharacterStatNodeStorage* c)
    {
        DestroyCharacterStatNodeHost((std.CharacterStatNodeHost*) c);
    }
    internal static unsafe void DestroyElementLinkNodeStorage(std.ElementLinkNodeStorage* c)
    {
        DestroyElementLinkNodeHost((std.ElementLinkNodeHost*) c);
    }
    internal static unsafe void DestroyStatLinkNodeStorage(std.StatLinkNodeStorage* c)
    {
        DestroyStatLinkNodeHost((std.StatLinkNodeHost*) c);
    }
    /// <summary>
    /// All three node host kinds end in DestroyListAllocatorHolder.
    /// </summary>
    internal static unsafe void DestroyCharacterStatNodeHost(std.CharacterStatNodeHost* c)
    {
        DestroyListAllocatorHolder((std.ListAllocatorHolder*) c);
    }
    internal static unsafe void DestroyElementLinkNodeHost(std.ElementLinkNodeHost* c)
    {
        DestroyListAllocatorHolder((std.ListAllocatorHolder*) c);
    }
    internal static unsafe void DestroyStatLinkNodeHost(std.StatLinkNodeHost* c)
    {
        DestroyListAllocatorHolder((std.ListAllocatorHolder*) c);
    }
    /// <summary>
    /// Empties the list first, then destroys the head's two link slots, then frees the head node
    /// itself. The head must be released last because the link accessors read from it. mHead is
    /// null afterward.
    /// </summary>
    internal static unsafe void ClearCharacterStatList(std.CharacterStatList* c)
    {
        ClearCharacterStatNodes(c);
        DestroyD20StatNodes(&c->mPointerAllocator, GetCharacterStatNodeNext(c->m_headnode));
        DestroyD20StatNodes(&c->mPointerAllocator, GetCharacterStatNodePrevious(c->m_headnode));
        DeallocateD20StatBuffer(&c->mNodeAllocator, c->m_headnode, (1u));
        c->m_headnode = null;
    }
    /// <summary>
    /// Initializing or copying this allocator does nothing beyond returning c. The source d is not
    /// read.
    /// </summary>
    internal static unsafe std.CharacterStatValueAllocator* InitCharacterStatValueAllocator(std.CharacterStatValueAllocator* c)
    {
        return (c);
    }
    [System.Runtime.CompilerServices.SpecialName]
    internal static unsafe std.CharacterStatValueAllocator* CopyCharacterStatValueAllocator(std.CharacterStatValueAllocator* c, std.CharacterStatValueAllocator* d)
    {
        return (c);
    }
    /// <summary>
    /// Uses the same teardown order as ClearCharacterStatList, applied to the element link list.
    /// </summary>
    internal static unsafe void ClearElementLinkList(std.ElementLinkList* c)
    {
        ClearElementLinkNodes(c);
        DestroyLinkNodes(&c->mPointerAllocator, GetElementLinkNodeNext(c->m_headnode));
        DestroyLinkNodes(&c->mPointerAllocator, GetElementLinkNodePrevious(c->m_headnode));
        DeallocateLinkBuffer(&c->mNodeAllocator, c->m_headnode, (1u));
        c->m_headnode = null;
    }
    /// <summary>
    /// As with the character stat allocator, init and copy only return c.
    /// </summary>
    internal static unsafe std.ElementLinkValueAllocator* InitElementLinkValueAllocator(std.ElementLinkValueAllocator* c)
    {
        return (c);
    }
    [System.Runtime.CompilerServices.SpecialName]
    internal static unsafe std.ElementLinkValueAllocator* CopyElementLinkValueAllocator(std.ElementLinkValueAllocator* c, std.ElementLinkValueAllocator* d)
    {
        return (c);
    }
}
