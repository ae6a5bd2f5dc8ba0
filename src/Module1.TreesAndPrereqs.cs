/*
 * Reads and checks prerequisite and bonus data for a d20 rules engine, and maintains the raw list
 * and red-black tree containers that the data sits in. Prerequisite text is parsed into a tree of
 * 40-byte Prereq records. Binary records join two children with AND or OR, and leaf records test
 * an ability score, a level or a held element; CheckPrereqList and CheckPrereqLeaf evaluate that
 * tree against the workspace's character. The keyword tree keeps a head node whose nil flag is
 * set; its parent, left and right links hold the root, the smallest node and the largest node, and
 * every walk stops when it reaches a node with the nil flag. The bonus list keeps its own head
 * node at offset 20 and its element count at offset 24, and clearing it resets the head to point
 * at itself before the nodes are freed.
 */
using D20RulesEngine;

internal partial class Module1 {

    /// <summary>
    /// Compares the two 32-bit fields at offsets 12 and 16 of each weapon. The result is false only
    /// when both pairs match, so a difference in either field makes the weapons differ; ws is not
    /// read.
    /// </summary>
    internal static unsafe bool WeaponsDiffer(D20Workspace ws, D20PowerStats stats) {
        if (*(int*)((nint)stats.offhandWeapon + 12) == *(int*)((nint)stats.mainhandWeapon + 12)
            && *(int*)((nint)stats.offhandWeapon + 16) == *(int*)((nint)stats.mainhandWeapon + 16))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// For example, "2d6" and "3" give "2d6(3)". No spacing or validation is added.
    /// </summary>
    internal static string FormatDiceLimit(string diceName, string limit) {
        return diceName + "(" + limit + ")";
    }

    /// <summary>
    /// Always empties the list. The memory itself is freed only when bit 0 of d is set, and the
    /// pointer is returned either way, so a caller that passes an even d still owns the block.
    /// </summary>
    internal static unsafe void* ReleaseBonusList(std.StdList* c, uint d) {
        DestroyBonusList(c);
        if ((d & 1) != 0)
        {
            delete((void*)c);
        }
        return (void*)c;
    }

    /// <summary>
    /// The list's destructor: the nodes and the head go first, then the container's record.
    /// </summary>
    internal static unsafe void DestroyBonusList(std.StdList* c) {
        ClearBonusList(c);
        DestroyBonusListValue((std.BonusListValue*)c);
    }

    /// <summary>
    /// Accepts lines of the form sign, digits, whitespace, type name, then " bonus" or " penalty".
    /// It returns the type name in lower case and writes the digit value to *bonus, or returns null
    /// when the line does not fit. Example: "+2 Power bonus." loses its '.', *bonus becomes 2, the
    /// name runs from index 3 to 8, and the result is "power".
    /// </summary>
    internal static unsafe string ParseBonusLine(string line, int* bonus) {
        // The length test applies to the untrimmed line, so a line can pass here and still be
        // shorter than 10 characters once it is cut at " - ".
        if (line.Length < 10) {
            return null;
        }
        char line0 = line[0];
        if (line0 != '+' && line0 != '-') {
            return null;
        }
        // Everything from the first " - " onward is dropped. The trailing '.' is removed only when
        // there is no " - " in the line.
        int idx = line.IndexOf(" - ");
        if (idx != -1) {
            line = line.Substring(0, idx);
        } else if (line[line.Length - 1] == '.') {
            line = line.Substring(0, line.Length - 1);
        }
        *bonus = 0;
        // Digits are read from index 1, so the '+' or '-' is checked but never applied to *bonus;
        // "-3 ..." also yields 3. With no digits, *bonus stays 0.
        idx = 1;
        while (idx < line.Length) {
            char lc = line[idx];
            if (lc >= '0' && lc <= '9') {
                *bonus = (*bonus) * 10;
                *bonus += (lc - '0');
                idx++;
            } else {
                break;
            }
        }
        // At least one whitespace character must follow the number, so "+2Power bonus" is
        // rejected. *bonus has already been written by the time this null is returned.
        if (idx >= line.Length || !char.IsWhiteSpace(line[idx])) {
            return null;
        }
        while (idx < line.Length) {
            if (!char.IsWhiteSpace(line[idx])) {
                break;
            }
            idx = idx + 1;
        }
        int endIdx = line.Length;
        // " bonus" is tried before " penalty", and only one suffix is removed. A line with neither
        // suffix is rejected.
        if (endIdx > 6 && line.Substring(endIdx - 6) == " bonus") {
            endIdx -= 6;
        } else if (endIdx > 8 && line.Substring(endIdx - 8) == " penalty") {
            endIdx -= 8;
        } else {
            return null;
        }
        string res;
        // Nothing between the number and the suffix, as in "+2  bonus", leaves endIdx at or below
        // idx and returns null.
        if (endIdx > idx) {
            res = line.Substring(idx, endIdx - idx).ToLower();
        } else {
            res = null;
        }
        return res;
    }

    /// <summary>
    /// True only when both lines contain " - " and the text from their first " - " to the end is
    /// identical, with the separator included and case counting. For example, "+2 Power bonus -
    /// Feat" and "+1 item bonus - Feat" both give " - Feat".
    /// </summary>
    internal static bool SameSuffixAfterDash(string line1, string line2) {
        int idx1 = line1.IndexOf(" - ");
        if (idx1 == -1) {
            return false;
        }
        line1 = line1.Substring(idx1);
        int idx2 = line2.IndexOf(" - ");
        if (idx2 == -1) {
            return false;
        }
        line2 = line2.Substring(idx2);
        return line1 == line2;
    }

    /// <summary>
    /// Replaces both component lists on stats with the output of NormalizeComponentLines.
    /// </summary>
    internal static void NormalizeComponents(D20PowerStats stats) {
        stats.hit_components = NormalizeComponentLines(stats.hit_components);
        stats.dmg_components = NormalizeComponentLines(stats.dmg_components);
    }

    /// <summary>
    /// Only a leading '+' is accepted. On success *value holds the run of digits that follows and
    /// the rest of the line is returned, so "+5 foo" gives 5 and " foo", and "+" gives 0 and "".
    /// *value is left untouched when null is returned.
    /// </summary>
    internal static unsafe string ParseSignedValue(string line, int* value) {
        if (line.Length == 0) {
            return null;
        }
        if (line[0] != '+') {
            return null;
        }
        *value = 0;
        int idx = 1;
        while (idx < line.Length) {
            char lc = line[idx];
            if (lc >= '0' && lc <= '9') {
                *value = *value * 10;
                *value = *value + lc - '0';
                idx++;
            } else {
                break;
            }
        }
        string res = line.Substring(idx);
        return res;
    }

    /// <summary>
    /// Like ReleaseBonusList, bit 0 of d decides whether the block is deleted.
    /// </summary>
    internal static unsafe void* ReleaseKeywordSet(std.KeywordSet* c, uint d) {
        DestroyKeywordSet(c);
        if ((d & 1) != 0)
        {
            delete((void*)c);
        }
        return (void*)c;
    }

    /// <summary>
    /// The set's record is the tree itself, so destroying the set runs the tree's destructor on the
    /// same address.
    /// </summary>
    internal static unsafe void DestroyKeywordSet(std.KeywordSet* c) {
        DestroyKeywordTree((std.KeywordTree*)c);
    }

    /// <summary>
    /// The tree's destructor: the nodes, then the head's three link slots and the head itself,
    /// then the container's record.
    /// </summary>
    internal static unsafe void DestroyKeywordTree(std.KeywordTree* c) {
        ClearKeywordTreeNodes(c);
        // Tree layout as used here: comparator at 8, node allocator at 12, link-slot allocator at
        // 16, value allocator at 20, head pointer at 24, count at 28. The three link slots of the
        // head are destroyed before the head's memory is released.
        DestroyNodePointer((std.KeywordTreeNodePointerAllocator*)((nint)c + 16), GetNodeLeftLink(*(std.KeywordTreeNodeHost._Node**)((nint)c + 24)));
        DestroyNodePointer((std.KeywordTreeNodePointerAllocator*)((nint)c + 16), GetNodeParentLink(*(std.KeywordTreeNodeHost._Node**)((nint)c + 24)));
        DestroyNodePointer((std.KeywordTreeNodePointerAllocator*)((nint)c + 16), GetNodeRightLink(*(std.KeywordTreeNodeHost._Node**)((nint)c + 24)));
        // ClearKeywordTreeNodes has already freed every real node, so only the head is left to
        // release, after which its pointer at 24 is zeroed.
        DeallocateKeywordTreeNode((std.KeywordTreeNodeAllocator*)((nint)c + 12), *(std.KeywordTreeNodeHost._Node**)((nint)c + 24), 1u);
        *(int*)((nint)c + 24) = 0;
        DestroyKeywordTreeValue((std.KeywordTreeValue*)c);
    }

    /// <summary>
    /// The head's left link holds the smallest node, so this is the first element. In an empty tree
    /// that link holds the head itself, and begin then equals end.
    /// </summary>
    internal static unsafe std.KeywordTree.iterator* GetBeginIterator(std.KeywordTree* c, std.KeywordTree.iterator* d) {
        InitIteratorAt(d, *GetHeadLeftLink(c), c);
        return d;
    }

    /// <summary>
    /// Reports an invalid parameter when this iterator has no container or the base-level
    /// comparison of the two iterators returns false. Equality is then decided by the node pointer
    /// at offset 4 alone.
    /// </summary>
    internal static unsafe bool IteratorsEqual(std.KeywordTree.const_iterator* c, std.KeywordTree.const_iterator* _Right) {
        if (!IteratorHasTarget((std._Iterator_base_aux*)c) || !IteratorsEqual((std._Iterator_base_aux*)c, (std._Iterator_base_aux*)_Right)) {
            global::Module1._invalid_parameter_noinfo();
        }
        return *(int*)((nint)c + 4) == *(int*)((nint)_Right + 4);
    }

    internal static unsafe uint GetBonusListCount(std.StdList* c) {
        // The element count is kept at offset 24 of the list.
        uint d = (uint)(*(int*)((nint)c + 24));
        return d;
    }

    /// <summary>
    /// The list owns the StatMax entries it points to: each is deleted, then the list.
    /// </summary>
    internal static unsafe void FreeList(std.StdList* c) {
        std.StdList.ListNodeRef node;
        std.StdList.ListNodeRef end;
        InitFromHead(c, &node);
        InitFromSentinel(c, &end);
        while (IsNotSameIterator((std.StdList.ListIterator*)&node, (std.StdList.ListIterator*)&end))
        {
            // Each node's stored value is a separately allocated StatMax; it is deleted here while
            // the nodes stay linked, and the nodes themselves are released afterwards by
            // ReleaseBonusList.
            delete((void*)*NodeValueSlot(&node));
            MoveNextNode(&node);
        }
        // Passing 1 sets bit 0, so the list record itself is deleted as well and c must not be
        // used afterwards.
        ReleaseBonusList(c, 1u);
    }

    /// <summary>
    /// The entry at index, counted from the front; an index past the last entry is an
    /// invalid-parameter error.
    /// </summary>
    internal static unsafe std.StatMax* GetListEntry(std.StdList* c, uint index) {
        std.StdList.ListNodeRef node;
        InitFromHead(c, &node);
        // Each call walks index links from the first node, so reading every entry by index takes
        // quadratic time overall.
        for (uint i = 0; i < index; i++)
        {
            MoveNextNode(&node);
        }
        return *NodeValueSlot(&node);
    }

    /// <summary>
    /// Reads the entry's leading string-table field, the same address GetListEntry returns.
    /// </summary>
    internal static unsafe string GetEntryName(std.StdList* c, uint index) {
        return GetStringValue((StringTableStr*)GetListEntry(c, index));
    }

    /// <summary>
    /// Reads the 32-bit value stored at offset 4 of the entry, next to its name.
    /// </summary>
    internal static unsafe int GetEntryValue(std.StdList* c, uint index) {
        return *(int*)((nint)GetListEntry(c, index) + 4);
    }

    /// <summary>
    /// These destructors each pass the same address one level down; both the tree chain and the
    /// list chain end in DestroyListAllocatorHolder.
    /// </summary>
    internal static unsafe void DestroyKeywordTreeValue(std.KeywordTreeValue* c) {
        DestroyKeywordTreeNodeStorage((std.KeywordTreeNodeStorage*)c);
    }

    internal static unsafe void DestroyBonusListValue(std.BonusListValue* c) {
        DestroyBonusListNodeStorage((std.BonusListNodeStorage*)c);
    }

    internal static unsafe void DestroyKeywordTreeNodeStorage(std.KeywordTreeNodeStorage* c) {
        DestroyKeywordTreeNodeHost((std.KeywordTreeNodeHost*)c);
    }

    internal static unsafe void DestroyBonusListNodeStorage(std.BonusListNodeStorage* c) {
        DestroyBonusListNodeHost((std.BonusListNodeHost*)c);
    }

    internal static unsafe void DestroyKeywordTreeNodeHost(std.KeywordTreeNodeHost* c) {
        DestroyKeywordTreeTraits((std.KeywordTreeTraits*)c);
    }

    internal static unsafe void DestroyBonusListNodeHost(std.BonusListNodeHost* c) {
        DestroyListAllocatorHolder((std.ListAllocatorHolder*)c);
    }

    internal static unsafe void DestroyKeywordTreeTraits(std.KeywordTreeTraits* c) {
        DestroyListAllocatorHolder((std.ListAllocatorHolder*)c);
    }

    /// <summary>
    /// Tree node layout: left link at 0, parent at 4, right at 8, key at 12, color byte at 16, nil
    /// flag at 17. Only the head carries a nonzero nil flag.
    /// </summary>
    internal static unsafe sbyte* GetNodeIsNilFlag(std.KeywordTreeNodeHost._Node* _Pnode) {
        sbyte* c = (sbyte*)((nint)_Pnode + 17);
        return c;
    }

    /// <summary>
    /// Returns the address of the key slot at offset 12 unchanged, not a copy of the key.
    /// </summary>
    internal static unsafe StringTableStr* GetNodeKeyValue(std.KeywordTreeNodeHost._Node* _Pnode) {
        StringTableStr* c = PassThroughKey(GetNodeKeyPointer(_Pnode));
        return c;
    }

    internal static unsafe std.KeywordTreeNodeHost._Node** GetNodeLeftLink(std.KeywordTreeNodeHost._Node* _Pnode) {
        std.KeywordTreeNodeHost._Node** c = (std.KeywordTreeNodeHost._Node**)_Pnode;
        return c;
    }

    internal static unsafe std.KeywordTreeNodeHost._Node** GetNodeRightLink(std.KeywordTreeNodeHost._Node* _Pnode) {
        std.KeywordTreeNodeHost._Node** c = (std.KeywordTreeNodeHost._Node**)((nint)_Pnode + 8);
        return c;
    }

    internal static unsafe std.KeywordTree.iterator* GetLowerBoundIterator(std.KeywordTree* c, std.KeywordTree.iterator* d) {
        InitIteratorAt(d, *GetHeadLeftLink(c), c);
        return d;
    }

    internal static unsafe std.KeywordTree.iterator* FindIteratorByKey(std.KeywordTree* c, std.KeywordTree.iterator* d, StringTableStr* _Keyval) {
        InitIteratorAt(d, FindLowerBoundNode(c, _Keyval), c);
        return d;
    }

    /// <summary>
    /// The root is kept in the head's parent link; in an empty tree it points back at the head.
    /// </summary>
    internal static unsafe std.KeywordTreeNodeHost._Node** GetRootLink(std.KeywordTree* c) {
        std.KeywordTreeNodeHost._Node** d = GetNodeParentLink(*(std.KeywordTreeNodeHost._Node**)((nint)c + 24));
        return d;
    }

    internal static unsafe StringTableStr* PassThroughKey(StringTableStr* _Val) {
        StringTableStr* c = _Val;
        return c;
    }

    internal static unsafe std.KeywordTree.iterator* InitIteratorAt(std.KeywordTree.iterator* c, std.KeywordTreeNodeHost._Node* _Pnode, std.KeywordTree* _Plist) {
        InitConstIterator((std.KeywordTree.const_iterator*)c, _Pnode, _Plist);
        return c;
    }

    internal static unsafe std.KeywordTree.iterator* DecrementIterator(std.KeywordTree.iterator* c) {
        DecrementConstIterator((std.KeywordTree.const_iterator*)c);
        std.KeywordTree.iterator* d = c;
        return d;
    }

    /// <summary>
    /// The node an iterator designates is stored at offset 4, just after its base part.
    /// </summary>
    internal static unsafe std.KeywordTreeNodeHost._Node* GetIteratorNode(std.KeywordTree.const_iterator* c) {
        std.KeywordTreeNodeHost._Node* d = *(std.KeywordTreeNodeHost._Node**)((nint)c + 4);
        return d;
    }

    /// <summary>
    /// Releases the list's nodes and then its head: the head's two link slots are destroyed, the
    /// head is freed, and the head pointer at 20 is zeroed. The list must be given a new head
    /// before it can be used again.
    /// </summary>
    internal static unsafe void ClearBonusList(std.StdList* c) {
        ClearBonusListNodes(c);
        DestroyNodePointerSlot((std.BonusListNodePointerAllocator*)((nint)c + 12), GetNodeLeftPointer(*(std.BonusListNodeHost._Node**)((nint)c + 20)));
        DestroyNodePointerSlot((std.BonusListNodePointerAllocator*)((nint)c + 12), GetNodeRightPointer(*(std.BonusListNodeHost._Node**)((nint)c + 20)));
        DeallocateBonusListNode((std.BonusListNodeAllocator*)((nint)c + 8), *(std.BonusListNodeHost._Node**)((nint)c + 20), 1u);
        *(int*)((nint)c + 20) = 0;
    }

    internal static unsafe std.BonusListValueAllocator* AllocatorSelf(std.BonusListValueAllocator* c)
    {
      std.BonusListValueAllocator* d;
      d = c;
      return d;
    }

    /// <summary>
    /// Returns c as it stands; d is not read.
    /// </summary>
    internal static unsafe std.BonusListValueAllocator* AssignAllocator(std.BonusListValueAllocator* c, std.BonusListValueAllocator* d)
    {
      std.BonusListValueAllocator* h;
      h = c;
      return h;
    }

    /// <summary>
    /// 1 marks black, as AllocateKeywordTreeHead sets for the head; other nodes get the color
    /// passed to InitializeNode.
    /// </summary>
    internal static unsafe sbyte* GetNodeColorFlag(std.KeywordTreeNodeHost._Node* _Pnode) {
        sbyte* c = (sbyte*)((nint)_Pnode + 16);
        return c;
    }

    internal static unsafe std.KeywordTreeNodeHost._Node** GetNodeParentLink(std.KeywordTreeNodeHost._Node* _Pnode) {
        std.KeywordTreeNodeHost._Node** c = (std.KeywordTreeNodeHost._Node**)((nint)_Pnode + 4);
        return c;
    }

    internal static unsafe StringTableStr* GetNodeKeyPointer(std.KeywordTreeNodeHost._Node* _Pnode) {
        StringTableStr* c = (StringTableStr*)((nint)_Pnode + 12);
        return c;
    }

    /// <summary>
    /// The maximum size is taken from the value allocator at offset 20.
    /// </summary>
    internal static unsafe uint GetKeywordTreeMaxSize(std.KeywordTree* c) {
        uint d = GetStringValueMaxSize((std.StringValueAllocator*)((nint)c + 20));
        return d;
    }

    /// <summary>
    /// A new head node: null links, black (1), and not yet marked as the sentinel.
    /// </summary>
    internal static unsafe std.KeywordTreeNodeHost._Node* AllocateKeywordTreeHead(std.KeywordTree* c) {
        // One node is taken from the node allocator at 12, and each link slot is set through the
        // slot allocator at 16 to a null pointer.
        std.KeywordTreeNodeHost._Node* node = AllocateKeywordTreeNodes((std.KeywordTreeNodeAllocator*)((nint)c + 12), 1u);
        std.KeywordTreeNodeHost._Node* link = null;
        ConstructNodeSlot((std.KeywordTreeNodePointerAllocator*)((nint)c + 16), GetNodeLeftLink(node), &link);
        ConstructNodeSlot((std.KeywordTreeNodePointerAllocator*)((nint)c + 16), GetNodeParentLink(node), &link);
        ConstructNodeSlot((std.KeywordTreeNodePointerAllocator*)((nint)c + 16), GetNodeRightLink(node), &link);
        *GetNodeColorFlag(node) = 1;
        *GetNodeIsNilFlag(node) = 0;
        return node;
    }

    /// <summary>
    /// Gives an empty tree: the head's nil flag is set, and its root, smallest-node and
    /// largest-node links all point at the head, with the count at 28 set to 0. Every traversal
    /// here depends on that self-reference to stop.
    /// </summary>
    internal static unsafe void InitializeKeywordTreeHead(std.KeywordTree* c) {
        *(std.KeywordTreeNodeHost._Node**)((nint)c + 24) = AllocateKeywordTreeHead(c);
        *GetNodeIsNilFlag(*(std.KeywordTreeNodeHost._Node**)((nint)c + 24)) = 1;
        *GetRootLink(c) = *(std.KeywordTreeNodeHost._Node**)((nint)c + 24);
        *GetHeadLeftLink(c) = *(std.KeywordTreeNodeHost._Node**)((nint)c + 24);
        *GetHeadRightLink(c) = *(std.KeywordTreeNodeHost._Node**)((nint)c + 24);
        *(int*)((nint)c + 28) = 0;
    }

    /// <summary>
    /// Returns the first node whose key is not less than _Keyval, or the head when every key is
    /// less. Example: with keys 10, 20 and 30 and a search for 15, the walk goes right at 10,
    /// records 20 and goes left to the nil link, so 20 is returned.
    /// </summary>
    internal static unsafe std.KeywordTreeNodeHost._Node* FindLowerBoundNode(std.KeywordTree* c, StringTableStr* _Keyval) {
        std.KeywordTreeNodeHost._Node* node = *GetRootLink(c);
        std.KeywordTreeNodeHost._Node* found = *(std.KeywordTreeNodeHost._Node**)((nint)c + 24);
        while (*GetNodeIsNilFlag(node) == 0)
        {
            // The ordering is whatever IsStringAddressLess gives; nodes not less than the key are
            // recorded before the walk goes left, so the last one recorded is the smallest such
            // node.
            if (IsStringAddressLess((keywordSetCompare*)((nint)c + 8), GetNodeKeyValue(node), _Keyval))
            {
                node = *GetNodeRightLink(node);
            }
            else
            {
                found = node;
                node = *GetNodeLeftLink(node);
            }
        }
        return found;
    }

    internal static unsafe std.KeywordTreeNodeHost._Node** GetHeadLeftLink(std.KeywordTree* c) {
        std.KeywordTreeNodeHost._Node** d = GetNodeLeftLink(*(std.KeywordTreeNodeHost._Node**)((nint)c + 24));
        return d;
    }

    /// <summary>
    /// Lifts the right child into _Wherenode's place, and _Wherenode becomes the child's left
    /// child. The right child must be a real node. The child's former left subtree moves over as
    /// _Wherenode's right subtree.
    /// </summary>
    internal static unsafe void RotateLeft(std.KeywordTree* c, std.KeywordTreeNodeHost._Node* _Wherenode)
    {
        std.KeywordTreeNodeHost._Node* pivot = *GetNodeRightLink(_Wherenode);
        *GetNodeRightLink(_Wherenode) = *GetNodeLeftLink(pivot);
        // A nil link is the head, whose parent link holds the root, so it must not be given
        // _Wherenode as its parent.
        if (*GetNodeIsNilFlag(*GetNodeLeftLink(pivot)) == 0)
        {
            *GetNodeParentLink(*GetNodeLeftLink(pivot)) = _Wherenode;
        }
        *GetNodeParentLink(pivot) = *GetNodeParentLink(_Wherenode);
        // When _Wherenode is the root, the head's parent link is updated to the pivot; otherwise
        // the parent's matching child link is.
        if (_Wherenode == *GetRootLink(c))
        {
            *GetRootLink(c) = pivot;
        }
        else if (_Wherenode == *GetNodeLeftLink(*GetNodeParentLink(_Wherenode)))
        {
            *GetNodeLeftLink(*GetNodeParentLink(_Wherenode)) = pivot;
        }
        else
        {
            *GetNodeRightLink(*GetNodeParentLink(_Wherenode)) = pivot;
        }
        *GetNodeLeftLink(pivot) = _Wherenode;
        *GetNodeParentLink(_Wherenode) = pivot;
    }

    internal static unsafe std.KeywordTreeNodeHost._Node** GetHeadRightLink(std.KeywordTree* c) {
        std.KeywordTreeNodeHost._Node** d = GetNodeRightLink(*(std.KeywordTreeNodeHost._Node**)((nint)c + 24));
        return d;
    }

    /// <summary>
    /// Mirror of RotateLeft: the left child rises, _Wherenode becomes its right child, and the
    /// child's right subtree moves to _Wherenode's left.
    /// </summary>
    internal static unsafe void RotateRight(std.KeywordTree* c, std.KeywordTreeNodeHost._Node* _Wherenode) {
        std.KeywordTreeNodeHost._Node* pivot = *GetNodeLeftLink(_Wherenode);
        *GetNodeLeftLink(_Wherenode) = *GetNodeRightLink(pivot);
        if (*GetNodeIsNilFlag(*GetNodeRightLink(pivot)) == 0)
        {
            *GetNodeParentLink(*GetNodeRightLink(pivot)) = _Wherenode;
        }
        *GetNodeParentLink(pivot) = *GetNodeParentLink(_Wherenode);
        if (_Wherenode == *GetRootLink(c))
        {
            *GetRootLink(c) = pivot;
        }
        else
        {
            if (_Wherenode == *GetNodeRightLink(*GetNodeParentLink(_Wherenode)))
            {
                *GetNodeRightLink(*GetNodeParentLink(_Wherenode)) = pivot;
            }
            else
            {
                *GetNodeLeftLink(*GetNodeParentLink(_Wherenode)) = pivot;
            }
        }
        *GetNodeRightLink(pivot) = _Wherenode;
        *GetNodeParentLink(_Wherenode) = pivot;
    }

    /// <summary>
    /// Only the pointer is deleted; the count argument is ignored, so nodes are freed one at a
    /// time.
    /// </summary>
    internal static unsafe void DeallocateKeywordTreeNode(std.KeywordTreeNodeAllocator* c, std.KeywordTreeNodeHost._Node* _Ptr, uint __unnamed001)
    {
      delete((void*) _Ptr);
    }

    internal static unsafe void DestroyNodePointer(std.KeywordTreeNodePointerAllocator* c, std.KeywordTreeNodeHost._Node** _Ptr)
    {
      NodeSlotNoOp(_Ptr);
    }

    /// <summary>
    /// The node is stored before the container check, so the field at offset 4 is set even when
    /// _Plist is null and an invalid parameter is reported.
    /// </summary>
    internal static unsafe std.KeywordTree.const_iterator* InitConstIterator(std.KeywordTree.const_iterator* c, std.KeywordTreeNodeHost._Node* _Pnode, std.KeywordTree* _Plist)
    {
        InitIteratorBase((std._Iterator_base_aux*)c);
        *(std.KeywordTreeNodeHost._Node**)((nint)c + 4) = _Pnode;
        if (_Plist == null)
        {
            global::Module1._invalid_parameter_noinfo();
        }
        BindIteratorToContainer((std._Iterator_base_aux*)c, (std._Container_base_aux*)_Plist);
        return c;
    }

    internal static unsafe std.KeywordTree.const_iterator* DecrementConstIterator(std.KeywordTree.const_iterator* c) {
        MoveIteratorBack(c);
        std.KeywordTree.const_iterator* d = c;
        return d;
    }

    /// <summary>
    /// List node layout: the next link at 0 and the previous link at 4; the head node closes the
    /// ring in both directions.
    /// </summary>
    internal static unsafe std.BonusListNodeHost._Node** GetNodeLeftPointer(std.BonusListNodeHost._Node* _Pnode) {
        std.BonusListNodeHost._Node** c = (std.BonusListNodeHost._Node**)_Pnode;
        return c;
    }

    internal static unsafe std.BonusListNodeHost._Node** GetNodeRightPointer(std.BonusListNodeHost._Node* _Pnode) {
        std.BonusListNodeHost._Node** c = (std.BonusListNodeHost._Node**)((nint)_Pnode + 4);
        return c;
    }

    internal static unsafe void ClearBonusListNodes(std.StdList* c) {
        // The first real node is saved before the head's links are reset to itself, since after
        // the reset it can no longer be reached from the head.
        std.BonusListNodeHost._Node* node = *GetNodeLeftPointer(*(std.BonusListNodeHost._Node**)((nint)c + 20));
        *GetNodeLeftPointer(*(std.BonusListNodeHost._Node**)((nint)c + 20)) = *(std.BonusListNodeHost._Node**)((nint)c + 20);
        *GetNodeRightPointer(*(std.BonusListNodeHost._Node**)((nint)c + 20)) = *(std.BonusListNodeHost._Node**)((nint)c + 20);
        *(int*)((nint)c + 24) = 0;
        // The walk follows next links until it comes back to the head. Each node's next link is
        // read before the node is freed.
        while (node != *(std.BonusListNodeHost._Node**)((nint)c + 20))
        {
            std.BonusListNodeHost._Node* next = *GetNodeLeftPointer(node);
            DestroyBonusListNode((std.BonusListNodeAllocator*)((nint)c + 8), node);
            DeallocateBonusListNode((std.BonusListNodeAllocator*)((nint)c + 8), node, 1u);
            node = next;
        }
    }

    internal static unsafe void DeallocateBonusListNode(std.BonusListNodeAllocator* c, std.BonusListNodeHost._Node* _Ptr, uint __unnamed001)
    {
      delete((void*)_Ptr);
    }

    internal static unsafe std.BonusListNodeHost._Node* AllocateBonusListNodes(std.BonusListNodeAllocator* c, uint _Count) {
        std.BonusListNodeHost._Node* d = AllocateBonusListNodeMemory(_Count, 0);
        return d;
    }

    internal static unsafe std.BonusListNodeHost._Node* AllocateBonusListNodeMemory(uint _Count, int __unnamed001) {
        return (std.BonusListNodeHost._Node*)@new((uint)(_Count * sizeof(std.BonusListNodeHost._Node)));
    }

    internal static unsafe void ConstructNodePointer(std.BonusListNodePointerAllocator* c, std.BonusListNodeHost._Node** _Ptr, std.BonusListNodeHost._Node** _Val)
    {
      ConstructBonusListNodePointer(_Ptr, _Val);
    }

    internal static unsafe void DestroyNodePointerSlot(std.BonusListNodePointerAllocator* c, std.BonusListNodeHost._Node** _Ptr)
    {
      DestroyBonusListNodePointer(_Ptr);
    }

    /// <summary>
    /// Every node reachable from the root is released before the head's three links and the count
    /// are reset, so iterators into the tree no longer designate live nodes afterwards.
    /// </summary>
    internal static unsafe void ClearKeywordTreeNodes(std.KeywordTree* c)
    {
        // After the subtree is freed, the head is restored to the empty-tree shape set up by
        // InitializeKeywordTreeHead.
        ClearSubtree(c, *GetRootLink(c));
        *GetRootLink(c) = *(std.KeywordTreeNodeHost._Node**)((nint)c + 24);
        *(int*)((nint)c + 28) = 0;
        *GetHeadLeftLink(c) = *(std.KeywordTreeNodeHost._Node**)((nint)c + 24);
        *GetHeadRightLink(c) = *(std.KeywordTreeNodeHost._Node**)((nint)c + 24);
    }

    internal static unsafe std.KeywordTreeNodeHost._Node* AllocateKeywordTreeNodes(std.KeywordTreeNodeAllocator* c, uint _Count) {
        std.KeywordTreeNodeHost._Node* d = AllocateKeywordTreeNodeMemory(_Count, 0);
        return d;
    }

    internal static unsafe std.KeywordTreeNodeHost._Node* AllocateKeywordTreeNodeMemory(uint _Count, int __unnamed001) {
        return (std.KeywordTreeNodeHost._Node*)@new((uint)(_Count * sizeof(std.KeywordTreeNodeHost._Node)));
    }

    /// <summary>
    /// Negates IteratorsEqual, including its invalid-parameter checks.
    /// </summary>
    internal static unsafe bool IteratorsNotEqual(std.KeywordTree.const_iterator* c, std.KeywordTree.const_iterator* _Right) {
        if (IteratorsEqual(c, _Right))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Steps to the previous node in key order. From the head, which is end, it moves to the
    /// largest node; an empty tree has the head there too, and that is reported as an invalid
    /// parameter.
    /// </summary>
    internal static unsafe void MoveIteratorBack(std.KeywordTree.const_iterator* c) {
        if (!IteratorHasTarget((std._Iterator_base_aux*)c))
        {
            global::Module1._invalid_parameter_noinfo();
        }
        std.KeywordTreeNodeHost._Node** current = (std.KeywordTreeNodeHost._Node**)((nint)c + 4);
        if (*GetNodeIsNilFlag(*current) != 0)
        {
            *current = *GetNodeRightLink(*current);
            if (*GetNodeIsNilFlag(*current) != 0)
            {
                global::Module1._invalid_parameter_noinfo();
            }
        }
        else if (*GetNodeIsNilFlag(*GetNodeLeftLink(*current)) == 0)
        {
            *current = GetMaximumNode(*GetNodeLeftLink(*current));
        }
        else
        {
            // With no left subtree, the climb continues while the current node is a left child;
            // the parent reached at the first right-child step is the predecessor.
            std.KeywordTreeNodeHost._Node* parent;
            while (true)
            {
                parent = *GetNodeParentLink(*current);
                if (*GetNodeIsNilFlag(parent) != 0 || *current != *GetNodeLeftLink(parent))
                {
                    break;
                }
                *current = parent;
            }
            // Reaching the head means there is no previous node.
            if (*GetNodeIsNilFlag(*current) != 0)
            {
                global::Module1._invalid_parameter_noinfo();
            }
            else
            {
                *current = parent;
            }
        }
    }

    internal static unsafe void DestroyBonusListNode(std.BonusListNodeAllocator* c, std.BonusListNodeHost._Node* _Ptr) {
        BonusListNodeNoOp(_Ptr);
    }

    /// <summary>
    /// Sets the three links, key, color and a cleared nil flag, so the node always counts as a real
    /// node. The key is assigned through AssignStringRef.
    /// </summary>
    internal static unsafe std.KeywordTreeNodeHost._Node* InitializeNode(std.KeywordTreeNodeHost._Node* c, std.KeywordTreeNodeHost._Node* _Larg, std.KeywordTreeNodeHost._Node* _Parg, std.KeywordTreeNodeHost._Node* _Rarg, StringTableStr* _Val, sbyte _Carg)
    {
        *(std.KeywordTreeNodeHost._Node**)c = _Larg;
        *(std.KeywordTreeNodeHost._Node**)((nint)c + 4) = _Parg;
        *(std.KeywordTreeNodeHost._Node**)((nint)c + 8) = _Rarg;
        AssignStringRef((StringTableStr*)((nint)c + 12), _Val);
        *(sbyte*)((nint)c + 16) = _Carg;
        *(sbyte*)((nint)c + 17) = 0;
        return c;
    }

    /// <summary>
    /// Recurses into each right subtree and loops down the left spine, so the recursion depth is
    /// bounded by the tree height and not by the node count. The loop stops at nil links, which are
    /// the head.
    /// </summary>
    internal static unsafe void ClearSubtree(std.KeywordTree* c, std.KeywordTreeNodeHost._Node* _Rootnode) {
        std.KeywordTreeNodeHost._Node* node = _Rootnode;
        while (*GetNodeIsNilFlag(node) == 0)
        {
            ClearSubtree(c, *GetNodeRightLink(node));
            node = *GetNodeLeftLink(node);
            // The left link was read into node before this free, so the loop can still continue
            // after _Rootnode is released.
            DestroyKeywordTreeNode((std.KeywordTreeNodeAllocator*)((nint)c + 12), _Rootnode);
            DeallocateKeywordTreeNode((std.KeywordTreeNodeAllocator*)((nint)c + 12), _Rootnode, 1u);
            _Rootnode = node;
        }
    }

    /// <summary>
    /// _Pnode must be a real node; the result is the last node before a nil right link.
    /// GetMinimumNode does the same on left links.
    /// </summary>
    internal static unsafe std.KeywordTreeNodeHost._Node* GetMaximumNode(std.KeywordTreeNodeHost._Node* _Pnode) {
        while (*GetNodeIsNilFlag(*GetNodeRightLink(_Pnode)) == 0)
        {
            _Pnode = *GetNodeRightLink(_Pnode);
        }
        return _Pnode;
    }

    internal static unsafe std.KeywordTreeNodeHost._Node* GetMinimumNode(std.KeywordTreeNodeHost._Node* _Pnode) {
        while (*GetNodeIsNilFlag(*GetNodeLeftLink(_Pnode)) == 0)
        {
            _Pnode = *GetNodeLeftLink(_Pnode);
        }
        return _Pnode;
    }

    internal static unsafe void DestroyKeywordTreeNode(std.KeywordTreeNodeAllocator* c, std.KeywordTreeNodeHost._Node* _Ptr) {
        KeywordTreeNodeNoOp(_Ptr);
    }

    internal static unsafe void ConstructNodeSlot(std.KeywordTreeNodePointerAllocator* c, std.KeywordTreeNodeHost._Node** _Ptr, std.KeywordTreeNodeHost._Node** _Val)
    {
      CopyNodePointer(_Ptr, _Val);
    }

    /// <summary>
    /// Moves to the next node and returns the same iterator.
    /// </summary>
    internal static unsafe std.KeywordTree.const_iterator* AdvanceConstIterator(std.KeywordTree.const_iterator* c)
    {
        MoveIteratorForward(c);
        return c;
    }

    /// <summary>
    /// Stepping forward from the head is reported as an invalid parameter instead of wrapping.
    /// </summary>
    internal static unsafe void MoveIteratorForward(std.KeywordTree.const_iterator* c) {
        if (!IteratorHasTarget((std._Iterator_base_aux*)c))
        {
            global::Module1._invalid_parameter_noinfo();
        }
        std.KeywordTreeNodeHost._Node** current = (std.KeywordTreeNodeHost._Node**)((nint)c + 4);
        if (*GetNodeIsNilFlag(*current) != 0)
        {
            global::Module1._invalid_parameter_noinfo();
        }
        else if (*GetNodeIsNilFlag(*GetNodeRightLink(*current)) == 0)
        {
            *current = GetMinimumNode(*GetNodeRightLink(*current));
        }
        else
        {
            // With no right subtree, the climb continues while the current node is a right child.
            // From the largest node it ends at the head, so the iterator becomes end.
            std.KeywordTreeNodeHost._Node* parent;
            while (true)
            {
                parent = *GetNodeParentLink(*current);
                if (*GetNodeIsNilFlag(parent) != 0 || *current != *GetNodeRightLink(parent))
                {
                    break;
                }
                *current = parent;
            }
            *current = parent;
        }
    }

    internal static unsafe void NodeSlotNoOp(std.KeywordTreeNodeHost._Node** _Ptr) { }

    internal static unsafe std.BonusListNodePointerAllocator* RebindBonusListNodePointerAllocator(std.BonusListNodePointerAllocator* c, std.BonusListValueAllocator* d)
    {
      return c;
    }

    internal static unsafe void ConstructBonusListNodePointer(std.BonusListNodeHost._Node** _Ptr, std.BonusListNodeHost._Node** _Val)
    {
      // Writes *_Val into the 4-byte slot that @new returns for _Ptr, only when that slot is
      // non-null.
      std.BonusListNodeHost._Node** slot = (std.BonusListNodeHost._Node**)@new(4u, (void*)_Ptr);
      if (slot != null)
      {
        *slot = *_Val;
      }
    }

    internal static unsafe void DestroyBonusListNodePointer(std.BonusListNodeHost._Node** _Ptr)
    {
    }

    /// <summary>
    /// Does nothing when both pointers are the same.
    /// </summary>
    internal static unsafe void SwapBytes(sbyte* _Left, sbyte* _Right) {
        if (_Left != _Right) {
            sbyte _Tmp = *_Left;
            *_Left = *_Right;
            *_Right = _Tmp;
        }
    }

    internal static unsafe std.KeywordTreeNodePointerAllocator* RebindKeywordTreeNodePointerAllocator(std.KeywordTreeNodePointerAllocator* c, std.StringValueAllocator* arena) {
        return c;
    }

    internal static unsafe std.BonusListNodeAllocator* RebindBonusListNodeAllocator(std.BonusListNodeAllocator* c, std.BonusListValueAllocator* arena) {
        return c;
    }

    internal static unsafe void BonusListNodeNoOp(std.BonusListNodeHost._Node* _Ptr)
    {
    }

    internal static unsafe std.KeywordTreeNodeAllocator* RebindKeywordTreeNodeAllocator(std.KeywordTreeNodeAllocator* c, std.StringValueAllocator* d)
    {
      return c;
    }

    internal static unsafe void KeywordTreeNodeNoOp(std.KeywordTreeNodeHost._Node* _Ptr)
    {
    }

    internal static unsafe void CopyNodePointer(std.KeywordTreeNodeHost._Node** _Ptr, std.KeywordTreeNodeHost._Node** _Val)
    {
      std.KeywordTreeNodeHost._Node** slot = (std.KeywordTreeNodeHost._Node**)@new(4u, (void*)_Ptr);
      if (slot != null)
      {
        *slot = *_Val;
      }
    }

    internal static unsafe std.ContainerAuxAllocator* RebindBonusListAuxAllocator(std.ContainerAuxAllocator* c, std.BonusListValueAllocator* d) {
        return c;
    }

    /// <summary>
    /// Clears only the text reference at offset 0; children, element and limits stay as they are.
    /// </summary>
    internal static unsafe Prereq* ResetPrereq(Prereq* c) {
        ClearStringRef((StringTableStr*)c);
        return c;
    }

    /// <summary>
    /// Prereq layout: text at 0, left at 4, right at 8, the AND flag at 12, element at 16, kind at
    /// 20, score index at 28, score minimum at 32, level minimum at 36. Binary nodes keep the
    /// zeroes from AllocatePrereq in every other field.
    /// </summary>
    internal static unsafe Prereq *CreatePrereqBinary(RulesDB* db, Prereq* left, Prereq* right, bool @and) {
        Prereq *c = AllocatePrereq(db);
        *(Prereq**)((nint)c + 4) = left;
        *(Prereq**)((nint)c + 8) = right;
        *(bool*)((nint)c + 12) = @and;
        Prereq *d = c;
        return d;
    }

    /// <summary>
    /// The length comes from wcslen, so input must be null-terminated; the second overload takes an
    /// explicit length.
    /// </summary>
    internal static unsafe LineParse* ParseLine(LineParse* c, char* input, char sep) {
        FillLineParse(c, input, wcslen(input), sep);
        return c;
    }

    internal static unsafe LineParse* ParseLine(LineParse* c, char *input, uint len, char sep) {
        FillLineParse(c, input, len, sep);
        return c;
    }

    /// <summary>
    /// The new leaf is ORed onto thisItem (the last argument is false). When allocation returns
    /// null, thisItem is returned unchanged.
    /// </summary>
    internal static unsafe Prereq *AppendPrereqElement(RulesDB* db, Prereq *thisItem, RulesElement* elem) {
        Prereq *prereq = AllocatePrereq(db);
        Prereq *c;
        if (prereq == null) {
            c = thisItem;
        } else {
            *(RulesElement**)((nint)prereq + 16) = elem;
            *(sbyte*)((nint)prereq + 20) = 0;
            thisItem = CreatePrereqBinary(db, thisItem, prereq, false);
            c = thisItem;
        }
        return c;
    }

    /// <summary>
    /// The element is stored at offset 16, the index at offset 28 and the minimum at offset 32.
    /// </summary>
    internal static unsafe Prereq *CreatePrereqIndexed(RulesDB* db, RulesElement* elem, uint index, uint min) {
        // Kind at 20 stays 0 here, which CheckPrereqLeaf treats as an element test;
        // ParsePrereqTextWithLength sets it to 1 afterwards.
        Prereq *c = AllocatePrereq(db);
        *(RulesElement**)((nint)c + 16) = elem;
        *(int*)((nint)c + 28) = (int)index;
        *(int*)((nint)c + 32) = (int)min;
        Prereq *d = c;
        return d;
    }

    /// <summary>
    /// The whole null-terminated text is parsed with flags 0.
    /// </summary>
    internal static unsafe Prereq *ParsePrereqText(D20Workspace ws, RulesElement* elem, char *text) {
        Prereq *d = ParsePrereqTextWithLength(ws, elem, text, wcslen(text), 0);
        return d;
    }

    /// <summary>
    /// Splits at the first space and ANDs the two halves, but only when each half names a rules
    /// element. For example, "A B" gives AND(A, B); text with no space gives null.
    /// </summary>
    internal static unsafe Prereq *ParsePrereqPair(D20Workspace ws, RulesElement *elem, char *text) {
        char *c = wcschr(text, ' ');
        Prereq *pair;
        if (c == null)
        {
            pair = null;
        }
        else
        {
            // The first half's length is the distance to the space; the second half runs from just
            // after the space to the terminator.
            uint firstLength = (uint)(c - text);
            if (IsPrereqPairFirstValid(ws, text, firstLength) && IsPrereqPairSecondValid(ws, c + 1, wcslen(c + 1)))
            {
                pair = CreatePrereqBinary(ws.db, ParsePrereqTextWithLength(ws, elem, text, firstLength, 0), ParsePrereqTextWithLength(ws, elem, c + 1, wcslen(c + 1), 0), true);
            } else {
                pair = null;
            }
        }
        return pair;
    }

    /// <summary>
    /// Every element of the type read from ws.db at offset 36 whose name begins with str (compared
    /// without case over str's length) becomes a leaf. Matches are ORed in iteration order, and the
    /// result is null when nothing matches.
    /// </summary>
    internal static unsafe Prereq* FindElementsByName(D20Workspace ws, char* str) {
        RulesElement* iter = null;
        Prereq* result = null;
        uint count = wcslen(str);
        while (true)
        {
            iter = ws.IterateRulesElements(iter, (D20Type*)*(int*)((nint)ws.db + 36));
            if (iter == null)
            {
                break;
            }
            if (_wcsnicmp(GetStringPointer((StringTableStr*)((nint)iter + 52)), str, count) != 0)
            {
                continue;
            }
            // Each match is joined as the right child, so three matches a, b and c give OR(OR(a,
            // b), c).
            result = JoinPrereqElement(ws, iter, false, result, 0);
        }
        return result;
    }

    /// <summary>
    /// A null list always passes. A node with a left child is binary and is short-circuited on the
    /// flag at 12: AND stops at the first false and OR stops at the first true.
    /// Leaves go to CheckPrereqLeaf.
    /// </summary>
    internal static unsafe bool CheckPrereqList(D20Workspace ws, CharLevel* level, RulesElement* elem, Prereq* list) {
        if (list == null)
        {
            return true;
        }
        // A node counts as binary only when it has a left child; a node with only a right child is
        // treated as a leaf.
        if (*(Prereq**)((nint)list + 4) != null)
        {
            bool leftResult = CheckPrereqList(ws, level, elem, *(Prereq**)((nint)list + 4));
            if (*(byte*)((nint)list + 12) != 0)
            {
                if (!leftResult)
                    return false;
            }
            else if (leftResult)
                return true;
            return CheckPrereqList(ws, level, elem, *(Prereq**)((nint)list + 8));
        }
        return CheckPrereqLeaf(ws, level, elem, list);
    }

    /// <summary>
    /// Always returns true; the verdict is written to *legal. The element's prerequisite tree is
    /// read from offset 80.
    /// </summary>
    internal static unsafe bool CheckElementLegal(D20Workspace ws, CharLevel* level, RulesElement* elem, bool* legal) {
        *legal = CheckPrereqList(ws, level, elem, *(Prereq**)((nint)elem + 80));
        return true;
    }

    /// <summary>
    /// Evaluates like CheckPrereqList, and may also store a node's text in reason as it unwinds.
    /// </summary>
    internal static unsafe bool CheckPrereqListWithReason(D20Workspace ws, CharLevel* level, RulesElement* elem, Prereq* list, StringTableStr* reason) {
        if (list == null)
            return true;
        bool result;
        if (*(Prereq**)((nint)list + 4) != null) {
            result = CheckPrereqListWithReason(ws, level, elem, *(Prereq**)((nint)list + 4), reason);
            // For AND, the right side is checked only after the left passes. For OR, a passing
            // left side returns at once, before reason is touched on this node.
            if (*(byte*)((nint)list + 12) != 0) {
                if (result)
                    result = CheckPrereqListWithReason(ws, level, elem, *(Prereq**)((nint)list + 8), reason);
            } else {
                if (result)
                    return true;
                result = CheckPrereqListWithReason(ws, level, elem, *(Prereq**)((nint)list + 8), reason);
            }
        } else {
            result = CheckPrereqLeaf(ws, level, elem, list);
        }
        // A failing node whose text is set fills reason only while reason is still empty, so the
        // deepest failing node with text is kept.
        if (!result && GetStringPointer(reason) == null && GetStringPointer((StringTableStr*)list) != null)
        {
            AssignStringRef(reason, (StringTableStr*)list);
        }
        else if (GetStringPointer(reason) != null && *(byte*)((nint)list + 12) == 0)
        {
            AssignStringRef(reason, (StringTableStr*)list);
        }
        return result;
    }

    /// <summary>
    /// Searches parent and, recursively, every child in the list at offset 52, whose entries link
    /// through their first field. The search is depth first and stops at the first match.
    /// </summary>
    internal static unsafe bool HasChildElement(CharElement* parent, RulesElement* child) {
        if (rules_element(parent) == child)
            return true;
        for (CharElement* current = *(CharElement**)((nint)parent + 52); current != null; current = *(CharElement**)current)
        {
            if (HasChildElement(current, child))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Checks the element field at 16 of every node, binary or leaf, with the left subtree searched
    /// before the right.
    /// </summary>
    internal static unsafe bool ContainsPrereqElement(Prereq* p, RulesElement* prereq) {
        if (p == null)
            return false;
        if (*(RulesElement**)((nint)p + 16) == prereq)
            return true;
        if (*(Prereq**)((nint)p + 4) != null && ContainsPrereqElement(*(Prereq**)((nint)p + 4), prereq))
            return true;
        return *(Prereq**)((nint)p + 8) != null && ContainsPrereqElement(*(Prereq**)((nint)p + 8), prereq);
    }

    /// <summary>
    /// ws is not read; the tree is the one at offset 80 of elem.
    /// </summary>
    internal static unsafe bool ElementRequiresPrereq(D20Workspace ws, RulesElement* elem, RulesElement* prereq) {
        return ContainsPrereqElement(*(Prereq**)((nint)elem + 80), prereq);
    }

    /// <summary>
    /// Returns null when parent has no prerequisite tree or no leaf element of that type.
    /// </summary>
    internal static unsafe RulesElement* FindRequiredElementOfType(RulesElement* parent, D20Type* type) {
        RulesElement *c = FindPrereqElementOfType(*(Prereq**)((nint)parent + 80), type);
        return c;
    }

    internal static bool ValidateCredentials(string username, string password) {
        return true;
    }

    internal static bool DenyAccess() {
        return false;
    }

    internal static void SetRights(bool rights) {}

    internal static bool EchoRights(bool rights) {
        return rights;
    }

    /// <summary>
    /// Returns a pointer into _Str at the first match, or null when there is none.
    /// </summary>
    internal static unsafe char* FindSubstring(char* _Str, char* _SubStr)
    {
        char* c = wcsstr(_Str, _SubStr);
        return c;
    }

    internal static unsafe void AddCategoryText(Category* c, StringTableStruct* table, RulesDB* db, char* toadd) {
        ParseCommaList(c, table, db, toadd);
    }

    /// <summary>
    /// Appends the category's text with the flag argument set to false.
    /// </summary>
    internal static unsafe void AppendCategoryResult(Category* c, GrowingString* result)
    {
        AppendCategoryText(c, result, false);
    }

    /// <summary>
    /// The four fields at 512 to 521 are zeroed before the source list is parsed into the category.
    /// </summary>
    internal static unsafe void InitializeCategory(Category* c, StringTableStruct* table, RulesDB* db, char* src) {
        *(int*)((nint)c + 512) = 0;
        *(int*)((nint)c + 516) = 0;
        *(sbyte*)((nint)c + 520) = 0;
        *(sbyte*)((nint)c + 521) = 0;
        ParseCommaList(c, table, db, src);
    }

    internal static unsafe void PrereqBlockNoOp(PrereqBlock* c) { }

    // Prerequisites

    internal static unsafe Prereq* AllocatePrereq(RulesDB* db) {
        // calloc zero-fills the 40 bytes, so a new record has no text, no children, the OR flag,
        // kind 0 and all limits at 0. db is not used, and the result can be null.
        return (Prereq*)calloc(1, 40);
    }

    /// <summary>
    /// LineParse holds nothing and nothing reads it, so there is nothing to fill in.
    /// </summary>
    internal static unsafe void FillLineParse(LineParse* c, char* input, uint len, char sep) {
    }

    /// <summary>
    /// The text is trimmed; ',' joins with AND, then " or " joins with OR, and every node keeps
    /// its text at 0. A leaf is "level n" or "nth level" (flag 2, minimum at 36), an ability score
    /// name and minimum (flag 1, the score at 16, index at 28, minimum at 32), or an element id or
    /// name of any type (flag 0; an unknown one keeps a null element and is never met). Empty text
    /// gives null.
    /// </summary>
    internal static unsafe Prereq* ParsePrereqTextWithLength(D20Workspace ws, RulesElement* elem, char* text, uint len, int flags) {
        // Leading and trailing whitespace is trimmed by moving text and shrinking len; the buffer
        // itself is not changed.
        while (len > 0 && iswspace(*text) != 0)
        {
            text++;
            len--;
        }
        while (len > 0 && iswspace(text[len - 1]) != 0)
            len--;
        if (len == 0)
            return null;
        // The split is at the first comma, and the right side is parsed recursively. Commas
        // therefore bind more loosely than " or ", and a chain nests to the right.
        uint i = 0;
        while (i < len && text[i] != ',')
            i++;
        bool isAnd = i < len;
        uint skip = 1;
        if (!isAnd)
        {
            skip = 4;
            // " or " is searched for only when there is no comma, and case is ignored. With no
            // match the loop stops at len - 3, or at 0 when len is below 4.
            fixed (char* sep = " or ")
            {
                i = 0;
                while (i + 4 <= len && _wcsnicmp(text + i, sep, 4) != 0)
                    i++;
            }
        }
        Prereq* p;
        // Example: "Str 13, Dex 13 or Con 13" splits at the comma into AND(Str 13, OR(Dex 13, Con
        // 13)).
        if (i + skip <= len)
        {
            Prereq* left = ParsePrereqTextWithLength(ws, elem, text, i, flags);
            Prereq* right = ParsePrereqTextWithLength(ws, elem, text + i + skip, len - i - skip, flags);
            // When one side parses to null, as with "A," the other side is returned without a
            // binary node.
            if (left == null || right == null)
                return left == null ? right : left;
            p = CreatePrereqBinary(ws.db, left, right, isAnd);
        }
        else
        {
            p = null;
            // The trimmed text is copied into a string-table entry so that it can be searched as a
            // null-terminated string.
            char* item = GetEntryTextWithLength(ws.table, text, len);
            char* space = FindLastCharNative(item, ' ');
            fixed (char* levelWord = "level ", levelSuffix = " level")
            {
                // "level 5" matches the first form and reads 5 from after "level ". "5th level"
                // matches the second form, and _wtoi stops at 't', giving 5.
                if ((_wcsnicmp(item, levelWord, 6) == 0 && IsWholeNumber(item + 6)) ||
                    (len > 6 && iswdigit(*item) != 0 && _wcsicmp(item + len - 6, levelSuffix) == 0))
                {
                    p = AllocatePrereq(ws.db);
                    *(sbyte*)((nint)p + 20) = 2;
                    *(int*)((nint)p + 36) = _wtoi(iswdigit(*item) != 0 ? item : item + 6);
                }
            }
            // Only the text after the last space is taken as the number. For example, "Strength
            // 13" gives the name length 8 and the minimum 13.
            if (p == null && space != null && IsWholeNumber(space + 1))
            {
                uint nameLength = (uint)(space - item);
                uint index = 0;
                RulesElement* score = null;
                while ((score = ws.IterateRulesElements(score, ws.StockTypeAbilityScore())) != null)
                {
                    char* name = GetStringPointer((StringTableStr*)((nint)score + 52));
                    // The name must match the whole item prefix, case ignored, and end right
                    // there, so a prefix of "Strength" alone does not match "Str".
                    if (name != null && _wcsnicmp(name, item, nameLength) == 0 && name[nameLength] == '\0')
                    {
                        p = CreatePrereqIndexed(ws.db, score, index, (uint)_wtoi(space + 1));
                        *(sbyte*)((nint)p + 20) = 1;
                        break;
                    }
                    // index counts the ability scores seen before the match, so it is the score's
                    // position in iteration order.
                    index++;
                }
            }
            // Anything else becomes an element leaf, even when FindRulesElement finds nothing;
            // such a leaf has a null element.
            if (p == null)
                p = JoinPrereqElement(ws, FindRulesElement(ws, item, null), false, null, 0);
        }
        // Every node, binary or leaf, stores its own trimmed text at offset 0, which
        // CheckPrereqListWithReason can later copy into reason.
        StringTableSetCopy((StringTableStr*)p, text, len, ws.table);
        return p;
    }

    /// <summary>
    /// True only for one or more digits followed directly by the terminator: "12" passes, while
    /// "12a", "" and " 12" fail.
    /// </summary>
    internal static unsafe bool IsWholeNumber(char* text) {
        if (iswdigit(*text) == 0)
            return false;
        while (iswdigit(*text) != 0)
            text++;
        return *text == '\0';
    }

    /// <summary>
    /// The first half of a prerequisite pair must name a rules element (internal-id or name).
    /// </summary>
    internal static unsafe bool IsPrereqPairFirstValid(D20Workspace ws, char* text, uint len) {
        return FindRulesElement(ws, GetEntryTextWithLength(ws.table, text, len), null) != null;
    }

    /// <summary>
    /// The second half of a prerequisite pair must name a rules element too.
    /// </summary>
    internal static unsafe bool IsPrereqPairSecondValid(D20Workspace ws, char* text, uint len) {
        return IsPrereqPairFirstValid(ws, text, len);
    }

    /// <summary>
    /// Makes a plain element leaf and joins it to thisItem (AND when flag is set, else OR); with no
    /// tree the leaf is the tree. index is not used.
    /// </summary>
    internal static unsafe Prereq* JoinPrereqElement(D20Workspace ws, RulesElement* elem, bool flag, Prereq* thisItem, int index) {
        Prereq* leaf = AllocatePrereq(ws.db);
        *(RulesElement**)((nint)leaf + 16) = elem;
        if (thisItem == null)
            return leaf;
        // The existing tree goes left and the new leaf right, so repeated joins lean to the left.
        return CreatePrereqBinary(ws.db, thisItem, leaf, flag);
    }

    /// <summary>
    /// Flag 1: the character's score at the index at 28 reaches the minimum at 32. Flag 2: the
    /// level (the latest one when level is null) reaches the minimum at 36. Otherwise the
    /// character must hold the element at 16. With no character nothing is met.
    /// </summary>
    internal static unsafe bool CheckPrereqLeaf(D20Workspace ws, CharLevel* level, RulesElement* elem, Prereq* leaf) {
        if (ws.character == null)
            return false;
        switch (*(sbyte*)((nint)leaf + 20))
        {
            case 1:
                // The score is looked up by the position stored at 28 and compared as a signed
                // value against the minimum at 32.
                return (int)ws.score_value((uint)*(int*)((nint)leaf + 28)) >= *(int*)((nint)leaf + 32);
            case 2:
                if (level == null)
                    level = ws.LatestLevel();
                // The character's level number is read from offset 12 of the level record; with no
                // level available the test fails.
                return level != null && *(int*)((nint)level + 12) >= *(int*)((nint)leaf + 36);
            default:
                return HasCharLevelFlag(ws.character, *(RulesElement**)((nint)leaf + 16), level);
        }
    }

    /// <summary>
    /// Depth first, left before right: the first leaf element whose type (at 76) is type.
    /// </summary>
    internal static unsafe RulesElement* FindPrereqElementOfType(Prereq* p, D20Type* type) {
        if (p == null)
            return null;
        RulesElement* e = *(RulesElement**)((nint)p + 16);
        // Binary nodes keep a null element from AllocatePrereq, so only leaves can match here.
        if (e != null && *(D20Type**)((nint)e + 76) == type)
            return e;
        e = FindPrereqElementOfType(*(Prereq**)((nint)p + 4), type);
        return e != null ? e : FindPrereqElementOfType(*(Prereq**)((nint)p + 8), type);
    }
}
