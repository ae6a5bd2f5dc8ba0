/*
 * Helpers over native memory reached by raw byte offsets: per-character field overrides, rule and
 * stat helpers, a checked list iterator, an interning string table and a small XML reader. The
 * string table is 65536 bucket pointers chosen by a case-insensitive hash, each bucket a binary
 * search tree ordered by a case-insensitive comparison, with each text stored inline after a
 * 28-byte header. The XML reader loads a whole file into a buffer, then ReadTag hands out one Tag
 * at a time until it gives null; tags go back through ReleaseTag and the parser through
 * DestroyXmlParse.
 */
using D20RulesEngine;
using D20XML;
using Microsoft.VisualC;
using std;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;

// Global method-only container class
internal partial class Module1
{
    /// <summary>
    /// Records an override of one text field of an element, kept in a singly linked list headed at
    /// character offset 576; each 16-byte node holds the next link at 0, the element at 4, the
    /// field name at 8 and the value at 12. A node matching both element and field has its value
    /// replaced; otherwise a new node is pushed at the head. False only when malloc fails.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool SetFieldText(D20Workspace ws, RulesElement* elem, StringTableStr* field, StringTableStr* newval)
    {
        RulesElementMod* next = *(RulesElementMod**)((byte*)ws.character + 576);
        while (true)
        {
            if (next == null)
            {
                next = (RulesElementMod*)malloc(16);
                if (next != null)
                {
                    *(RulesElement**)((byte*)next + 4) = elem;
                    AssignStr((StringTableStr*)((byte*)next + 8), field);
                    AssignStr((StringTableStr*)((byte*)next + 12), newval);
                    *(RulesElementMod**)next = *(RulesElementMod**)((byte*)ws.character + 576);
                    *(RulesElementMod**)((byte*)ws.character + 576) = next;
                    return true;
                }
                return false;
            }
            else if (*(RulesElement**)((byte*)next + 4) == elem)
            {
                // Field names are compared with StrEquals, so one element can carry several
                // overrides, one per field.
                if (StrEquals((StringTableStr*)((byte*)next + 8), field))
                    break;
            }
            next = *(RulesElementMod**)next;
        }
        AssignStr((StringTableStr*)((byte*)next + 12), newval);
        return true;
    }

    /// <summary>
    /// Same lookup and insert as SetFieldText, except that an existing override whose value text
    /// starts with character code 49 ('1') is left as it is while still returning true. A newly
    /// created node always takes newval.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool SetFieldTextUnlessFlagged(D20Workspace ws, RulesElement* elem, StringTableStr* field, StringTableStr* newval)
    {
        RulesElementMod* next = *(RulesElementMod**)((byte*)ws.character + 576);
        while (true)
        {
            if (next == null)
            {
                next = (RulesElementMod*)malloc(16);
                if (next != null)
                {
                    *(RulesElement**)((byte*)next + 4) = elem;
                    AssignStr((StringTableStr*)((byte*)next + 8), field);
                    AssignStr((StringTableStr*)((byte*)next + 12), newval);
                    *(RulesElementMod**)next = *(RulesElementMod**)((byte*)ws.character + 576);
                    *(RulesElementMod**)((byte*)ws.character + 576) = next;
                    return true;
                }
                return false;
            }
            else if (*(RulesElement**)((byte*)next + 4) == elem)
            {
                if (StrEquals((StringTableStr*)((byte*)next + 8), field))
                    break;
            }
            next = *(RulesElementMod**)next;
        }
        if (*(ushort*)GetStrText((StringTableStr*)((byte*)next + 12)) == 49)
            return true;
        AssignStr((StringTableStr*)((byte*)next + 12), newval);
        return true;
    }

    /// <summary>
    /// Adds native child elements under me according to the rule kind at offset 4: kinds 3 and 6
    /// add one child, kind 5 adds as many as the count at offset 572, none when that is zero or
    /// negative, and any other kind adds nothing and succeeds. The first failed add returns false
    /// and leaves children already added in place.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool AddRuleChildren(D20Workspace ws, CharElement* me, InternalRule* rule, CharElement*** child)
    {
        switch (*(int*)((byte*)rule + 4))
        {
            case 3:
                {
                    CharElement* added = AddChildElement(ws.character, me, child, (RulestextOption)3);
                    if (added == null)
                        return false;
                    break;
                }

            case 5:
                {
                    for (int i = 0; i < *(int*)((byte*)rule + 572); ++i)
                    {
                        CharElement* added = AddChildElement(ws.character, me, child, (RulestextOption)5);
                        if (added == null)
                            return false;
                    }
                    break;
                }

            case 6:
                {
                    CharElement* added = AddChildElement(ws.character, me, child, (RulestextOption)6);
                    if (added == null)
                        return false;
                    break;
                }
        }
        return true;
    }

    internal static unsafe char* FindLastChar(char* _Str, [MarshalAs(UnmanagedType.U2)] char _Ch)
    {
        return FindLastCharNative(_Str, _Ch);
    }

    /// <summary>
    /// Puts a StatMax into its empty state: the string handle at 0 cleared, the int at 4 and the
    /// byte at 8 zeroed; the same pointer is returned for chaining.
    /// </summary>
    internal static unsafe StatMax* ResetStatMax(StatMax* stat)
    {
        ConstructStr((StringTableStr*)stat);
        *(int*)((byte*)stat + 4) = 0;
        *(sbyte*)((byte*)stat + 8) = 0;
        return stat;
    }

    /// <summary>
    /// Without a linked stat at offset 52 the result is just the amount at offset 16; with one, it
    /// is the linked stat's computed value, possibly adjusted, times the amount. Example with the
    /// abilmod flag off: amount 2 and linked value 5 give 10. type_max, non_zero and zero are only
    /// passed on to ComputeStatValue.
    /// </summary>
    internal static unsafe int ComputeStatAddValue(D20Workspace ws, CharLevel* level, D20StatAdd* add, StdList* type_max, int* non_zero, int* zero)
    {
        int val = *(int*)((byte*)add + 16);
        if (*(int*)((byte*)add + 52) != 0)
        {
            val = ComputeStatValue(ws, level, (D20Stat*)*(int*)((byte*)add + 52), type_max, non_zero, zero);
            // The abilmod flag turns the linked score into its modifier (ScoreModifier) before
            // halving and the floor of 1; the result is then multiplied by the amount.
            if (*(byte*)((byte*)add + 24) != 0)
            {
                val = ScoreModifier(val);
                // Integer division truncates toward zero: a modifier of 3 becomes 1 and -1 becomes
                // 0, which the floor flag at 25, when set, then raises to 1.
                if (*(byte*)((byte*)add + 26) != 0)
                    val = val / 2;
                // The minimum of 1 applies only when the abilmod flag is set.
                if (*(byte*)((byte*)add + 25) != 0 && val < 1)
                    val = 1;
            }
            val = val * *(int*)((byte*)add + 16);
        }
        return val;
    }

    /// <summary>
    /// A container counts as empty when the int at offset 24 is zero.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsEmptyList(ListContainer* container)
    {
        return *(int*)((byte*)container + 24) == 0;
    }

    /// <summary>
    /// Points the iterator at the first element: the list's sentinel node is at offset 20, and the
    /// link GetNodeLeftPointer gives from it is the head.
    /// </summary>
    internal static unsafe StdList.ListNodeRef* InitFromHead(StdList* list, StdList.ListNodeRef* node)
    {
        ResetNodeWithList(node, *(ListNodeBase._Node**)GetNodeLeftPointer((BonusListNodeHost._Node*)*(ListNodeBase._Node**)((byte*)list + 20)), list);
        return node;
    }

    /// <summary>
    /// Points the iterator at the sentinel itself, the end position that GetIteratorSlot and
    /// IncrementIterator refuse.
    /// </summary>
    internal static unsafe StdList.ListNodeRef* InitFromSentinel(StdList* list, StdList.ListNodeRef* node)
    {
        ResetNodeWithList(node, *(ListNodeBase._Node**)((byte*)list + 20), list);
        return node;
    }

    internal static unsafe StdList.ListNodeRef* ResetNode(StdList.ListNodeRef* node)
    {
        ClearIterator((StdList.ListIterator*)node);
        return node;
    }

    internal static unsafe StatMax** NodeValueSlot(StdList.ListNodeRef* node)
    {
        return GetIteratorSlot((StdList.ListIterator*)node);
    }

    /// <summary>
    /// Calls the invalid-parameter handler when the left iterator has no container or the two
    /// belong to different containers, then compares only the node pointers at offset 4.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsSameIterator(StdList.ListIterator* it, StdList.ListIterator* _Right)
    {
        if (!HasContainer((_Iterator_base_aux*)it) || !SameContainer((_Iterator_base_aux*)it, (_Iterator_base_aux*)_Right))
            _invalid_parameter_noinfo();
        return *(int*)((byte*)it + 4) == *(int*)((byte*)_Right + 4);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsNotSameIterator(StdList.ListIterator* it, StdList.ListIterator* _Right) { return !(IsSameIterator(it, _Right)); }

    internal static unsafe StdList.ListNodeRef* ResetNodeWithList(StdList.ListNodeRef* node, ListNodeBase._Node* _Pnode, StdList* _Plist)
    {
        InitIterator((StdList.ListIterator*)node, _Pnode, _Plist);
        return node;
    }

    internal static unsafe StdList.ListNodeRef* MoveNextNode(StdList.ListNodeRef* node)
    {
        IncrementIterator((StdList.ListIterator*)node);
        return node;
    }

    internal static unsafe StdList.ListIterator* ClearIterator(StdList.ListIterator* it)
    {
        ClearBase((ListIteratorBase*)it);
        *(int*)((byte*)it + 4) = 0;
        return it;
    }

    /// <summary>
    /// Two checks guard the access: the iterator must be bound to a container, and it must not sit
    /// on that container's sentinel at offset 20. The returned slot is the node's value field.
    /// </summary>
    internal static unsafe StatMax** GetIteratorSlot(StdList.ListIterator* it)
    {
        if (!HasContainer((_Iterator_base_aux*)it))
            _invalid_parameter_noinfo();
        if (*(int*)((byte*)it + 4) == *(int*)((byte*)GetContainer((_Iterator_base_aux*)it) + 20))
            _invalid_parameter_noinfo();
        return NodeValueAddress(*(ListNodeBase._Node**)((byte*)it + 4));
    }

    internal static unsafe ListIteratorBase* ClearBase(ListIteratorBase* it)
    {
        ClearAuxBase((ListIteratorAuxBase*)it);
        return it;
    }

    internal static unsafe ListIteratorAuxBase* ClearAuxBase(ListIteratorAuxBase* it)
    {
        ConstructIteratorBase((_Iterator_base_aux*)it);
        return it;
    }

    /// <summary>
    /// A node's value field is at offset 8; this is the address GetIteratorSlot hands out.
    /// </summary>
    internal static unsafe StatMax** NodeValueAddress(ListNodeBase._Node* _Pnode)
    {
        return (StatMax**)((byte*)_Pnode + 8);
    }

    internal static unsafe StdList.ListIterator* InitIterator(StdList.ListIterator* it, ListNodeBase._Node* _Pnode, StdList* _Plist)
    {
        // The base is cleared before the new node and container are set, so an iterator can be
        // reused; a null list goes to the invalid-parameter handler before AdoptContainer.
        ClearBase((ListIteratorBase*)it);
        *(ListNodeBase._Node**)((byte*)it + 4) = _Pnode;
        if (_Plist == null)
            _invalid_parameter_noinfo();
        AdoptContainer((_Iterator_base_aux*)it, (_Container_base_aux*)_Plist);
        return it;
    }

    /// <summary>
    /// Steps through the same link that InitFromHead follows from the sentinel; a step from the
    /// sentinel is refused, so a walk compares against the InitFromSentinel iterator before each
    /// step.
    /// </summary>
    internal static unsafe StdList.ListIterator* IncrementIterator(StdList.ListIterator* it)
    {
        if (!HasContainer((_Iterator_base_aux*)it))
            _invalid_parameter_noinfo();
        if (*(int*)((byte*)it + 4) == *(int*)((byte*)GetContainer((_Iterator_base_aux*)it) + 20))
            _invalid_parameter_noinfo();
        *(ListNodeBase._Node**)((byte*)it + 4) = *(ListNodeBase._Node**)GetNodeLeftPointer((BonusListNodeHost._Node*)*(ListNodeBase._Node**)((byte*)it + 4));
        return it;
    }

    internal static unsafe ListNodeBase._Node* GetIteratorNode(StdList.ListIterator* it)
    {
        return *(ListNodeBase._Node**)((byte*)it + 4);
    }

    internal static unsafe uint GetMaxSize(StdList* list)
    {
        return MaxAllocationCount((ListAllocator*)((byte*)list + 16));
    }

    internal static unsafe void ConstructElement(ListAllocator* alloc, StatMax** _Ptr, StatMax** _Val)
    {
        ConstructStatMaxPointer(_Ptr, _Val);
    }

    internal static unsafe uint MaxAllocationCount(ListAllocator* alloc)
    {
        // Fixed cap of 1073741823 elements.
        return 1073741823u;
    }

    internal static unsafe void ConstructStatMaxPointer(StatMax** _Ptr, StatMax** _Val)
    {
        // Constructs one pointer in place in the storage at _Ptr and copies the pointer value into
        // it; the StatMax it points to is shared, not duplicated.
        StatMax** temp = (StatMax**)@new(4, _Ptr);
        if (temp != null)
            *temp = *_Val;
    }

    /// <summary>
    /// The module's own table, which no workspace frees, in which a StringTableStr built from a
    /// managed string is interned.
    /// </summary>
    internal static unsafe StringTableStruct* ManagedStringTable = CreateStringTable();

    /// <summary>
    /// Allocates 262144 bytes, that is 65536 four-byte bucket pointers matching the 0 to 65535
    /// range of HashString, and zeroes each so every bucket starts empty; a failed malloc gives
    /// null.
    /// </summary>
    internal static unsafe StringTableStruct* CreateStringTable()
    {
        StringTableStruct* result = (StringTableStruct*)malloc(262144);
        if (result != null)
        {
            for (uint i = 0; i < 0x10000; ++i)
                ((int*)result)[i] = 0;
        }
        return result;
    }

    /// <summary>
    /// Frees a bucket tree in post-order, the left child at 0 and the right at 4 before the node
    /// itself, so no child is reached through freed memory; recursion depth equals the tree height.
    /// </summary>
    internal static unsafe void FreeEntryTree(StringTableEntryStruct* entry)
    {
        if (*(StringTableEntryStruct**)entry != null)
            FreeEntryTree(*(StringTableEntryStruct**)entry);
        if (*(StringTableEntryStruct**)((byte*)entry + 4) != null)
            FreeEntryTree(*(StringTableEntryStruct**)((byte*)entry + 4));
        free(entry);
    }

    /// <summary>
    /// A null table is ignored; text pointers taken from this table are invalid once it is freed.
    /// </summary>
    internal static unsafe void FreeStringTable(StringTableStruct* table)
    {
        if (table != null)
        {
            for (uint i = 0; i < 65536; ++i)
            {
                StringTableEntryStruct* entry = ((StringTableEntryStruct**)table)[i];
                if (entry != null)
                    FreeEntryTree(entry);
            }
            free(table);
        }
    }

    /// <summary>
    /// Keeps every node and its text but zeroes the ints at 8, 12 and 16 of each, so the strings
    /// stay interned while those per-entry values restart at zero.
    /// </summary>
    internal static unsafe void ClearEntryTree(StringTableEntryStruct* entry)
    {
        if (*(StringTableEntryStruct**)entry != null)
            ClearEntryTree(*(StringTableEntryStruct**)entry);
        if (*(StringTableEntryStruct**)((byte*)entry + 4) != null)
            ClearEntryTree(*(StringTableEntryStruct**)((byte*)entry + 4));
        *(int*)((byte*)entry + 8) = 0;
        *(int*)((byte*)entry + 16) = 0;
        *(int*)((byte*)entry + 12) = 0;
    }

    /// <summary>
    /// Unlike FreeStringTable this frees nothing; buckets and trees stay in place.
    /// </summary>
    internal static unsafe void ClearStringTable(StringTableStruct* table)
    {
        if (table != null)
        {
            for (uint i = 0; i < 65536; ++i)
            {
                StringTableEntryStruct* entry = ((StringTableEntryStruct**)table)[i];
                if (entry != null)
                    ClearEntryTree(entry);
            }
        }
    }

    /// <summary>
    /// Orders a counted string against an entry's stored text ignoring case: first by _wcsnicmp
    /// over length characters, then, when those agree, by length. Example: searching "str" (length
    /// 3) against "Strength" ties on three characters, and 3 &lt; 8 gives -1, sending the search to
    /// the left child.
    /// </summary>
    internal static unsafe int CompareEntryString(char* @string, StringTableEntryStruct* entry, uint length)
    {
        int result;
        uint entryLength;

        var comp = _wcsnicmp(@string, (char*)((byte*)entry + 28), length);
        if (comp != 0)
            result = comp;
        else
        {
            entryLength = wcslen((char*)((byte*)entry + 28));
            if (length > entryLength)
                result = 1;
            else if (length < entryLength)
                result = -1;
            else
                result = 0;
        }
        return result;
    }

    /// <summary>
    /// Multiply-by-33 hash starting at 5381 over lower-cased characters, so strings differing only
    /// in case land in the same bucket, as the case-insensitive comparison needs. Example: "A"
    /// lowers to 97, 5381 * 33 + 97 = 177670, and 177670 % 65536 = 46598.
    /// </summary>
    internal static unsafe uint HashString(char* @string, uint length)
    {
        uint hash = 5381;

        while (length-- > 0)
        {
            int lowered = towlower(*(ushort*)@string);
            @string++;
            hash = (hash << 5) + hash + (uint)lowered;
        }
        return hash % 0x10000;
    }

    /// <summary>
    /// Looks the string up in its bucket's tree and, unless search_only, inserts it where the
    /// search ended. slot always points at the link that would hold the node, first the bucket
    /// pointer and then a child field, so insertion is one store. On a case-insensitive match the
    /// stored entry is returned, keeping the spelling interned first.
    /// </summary>
    internal static unsafe StringTableEntryStruct* FindOrAddEntry(StringTableStruct* table, char* str, uint len, [MarshalAs(UnmanagedType.U1)] bool search_only)
    {
        // U+2019 is rewritten to an apostrophe (0x27) in the caller's own buffer before hashing,
        // so both spellings share one entry and the caller sees its text changed.
        for (uint i = 0; i < len; ++i)
        {
            if (*(ushort*)(&str[i]) == 0x2019)
                *(short*)(&str[i]) = 0x27;
        }

        uint entryHash = HashString(str, len);
        StringTableEntryStruct** slot = (StringTableEntryStruct**)((byte*)table + entryHash * 4);
        int diffCalc;

        while (*slot != null)
        {
            diffCalc = CompareEntryString(str, *slot, len);
            if (diffCalc == 0)
                return *slot;

            if (diffCalc < 0)
                slot = (StringTableEntryStruct**)*slot;
            else
                slot = (StringTableEntryStruct**)((byte*)*slot + 4);
        }
        if (search_only)
            return null;
        *slot = CreateEntry(table, str, len);
        return *slot;
    }

    internal static unsafe StringTableEntryStruct* FindOrAddEntryWithLength(StringTableStruct* table, char* str, uint len)
    {
        return FindOrAddEntry(table, str, len, false);
    }

    internal static unsafe StringTableEntryStruct* FindEntry(StringTableStruct* table, char* str, uint len)
    {
        return FindOrAddEntry(table, str, len, true);
    }

    internal static unsafe StringTableEntryStruct* FindOrAddEntryByString(StringTableStruct* table, char* str)
    {
        return FindOrAddEntryWithLength(table, str, wcslen(str));
    }

    /// <summary>
    /// Interns the text when it is new and returns the table's own copy at entry offset 28, valid
    /// until the table is freed; null only when allocation fails.
    /// </summary>
    internal static unsafe char* GetEntryText(StringTableStruct* table, char* str)
    {
        char* result;
        StringTableEntryStruct* searchResult;

        searchResult = FindOrAddEntryByString(table, str);
        if (searchResult != null)
            result = (char*)((byte*)searchResult + 28);
        else
            result = null;
        return result;
    }

    internal static unsafe char* GetEntryTextWithLength(StringTableStruct* table, char* str, uint len)
    {
        char* result;
        StringTableEntryStruct* searchResult;

        searchResult = FindOrAddEntryWithLength(table, str, len);
        if (searchResult != null)
            result = (char*)((byte*)searchResult + 28);
        else
            result = null;
        return result;
    }

    /// <summary>
    /// Example size: a 5-character string needs 28 + 6 * 2 = 40 bytes.
    /// </summary>
    internal static unsafe StringTableEntryStruct* CreateEntry(StringTableStruct* table, char* str, uint len)
    {
        // Both children, and the slots at 8 to 24, start null; the text follows at 28 with its
        // terminator.
        StringTableEntryStruct* entry = (StringTableEntryStruct*)malloc(28 + (len + 1) * 2);
        if (entry != null)
        {
            memset(entry, 0, 28);
            char* text = (char*)((byte*)entry + 28);
            // Only len characters are copied, so the source needs no terminator.
            for (uint i = 0; i < len; ++i)
                text[i] = str[i];
            text[len] = (char)0;
        }
        return entry;
    }

    internal static unsafe StringTableEntryStruct* GetTableEntry(StringTableStr* c)
    {
        return GetStringTableEntry(c);
    }

    /// <summary>
    /// Puts a handle into the cleared state through ClearStringRef, the same call ReleaseString and
    /// StringTableSetClean make.
    /// </summary>
    internal static unsafe StringTableStr* ConstructStr(StringTableStr* c)
    {
        return ClearStringRef(c);
    }

    internal static unsafe StringTableStr* ConstructStr(StringTableStr* c, StringTableStr* source)
    {
        return AssignStringRef(c, source);
    }

    internal static unsafe void ReleaseString(StringTableStr* c)
    {
        // The text belongs to the table, so only the handle is dropped.
        ClearStringRef(c);
    }

    /// <summary>
    /// AssignStr, StrCopy, CopyTableString and the StringTableSet assign and copy helpers all
    /// forward to AssignStringRef, and the text getters to GetStringPointer, so each group behaves
    /// alike.
    /// </summary>
    internal static unsafe StringTableStr* AssignStr(StringTableStr* c, StringTableStr* source)
    {
        return AssignStringRef(c, source);
    }

    internal static unsafe StringTableStr* StrCopy(StringTableStr* c, StringTableStr* source)
    {
        return AssignStringRef(c, source);
    }

    internal static unsafe StringTableStr* CopyTableString(StringTableStr* c, StringTableStr* source)
    {
        return AssignStringRef(c, source);
    }

    internal static unsafe char* StrChars(StringTableStr* c)
    {
        return GetStringPointer(c);
    }

    internal static unsafe char* GetStrText(StringTableStr* c)
    {
        return GetStringPointer(c);
    }

    internal static unsafe char* GetText(StringTableStr* c)
    {
        return GetStringPointer(c);
    }

    internal static unsafe string StrToString(StringTableStr* c)
    {
        return GetStringValue(c);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool StrEquals(StringTableStr* c, StringTableStr* source)
    {
        return StringRefsEqual(c, source);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool StringsEqual(StringTableStr* c, StringTableStr* source)
    {
        return StringRefsEqual(c, source);
    }

    internal static unsafe StringTableStr* StringTableSetAssign(StringTableStr* c, StringTableStr* source)
    {
        return AssignStringRef(c, source);
    }

    internal static unsafe void StringTableSetClean(StringTableStr* c)
    {
        ClearStringRef(c);
    }

    internal static unsafe StringTableStr* StringTableSetCopy(StringTableStr* c, StringTableStr* source)
    {
        return AssignStringRef(c, source);
    }

    internal static unsafe StringTableStr* StringTableSetCopy(StringTableStr* c, char* str, StringTableStruct* table)
    {
        return AssignStringRef(c, str, table);
    }

    internal static unsafe StringTableStr* StringTableSetCopy(StringTableStr* c, char* str, uint len, StringTableStruct* table)
    {
        return AssignStringRef(c, str, len, table);
    }

    internal static unsafe char* StringTableSetGet(StringTableStr* c)
    {
        return GetStringPointer(c);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool StringTableSetIsEqual(StringTableStr* c, StringTableStr* source)
    {
        return StringRefsEqual(c, source);
    }

    internal static unsafe string StringTableSetToString(StringTableStr* c)
    {
        return GetStringValue(c);
    }







    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool GrowingStringAddChar(GrowingString* str, [MarshalAs(UnmanagedType.U2)] char ch)
    {
        // The length in chars is at offset 8, the capacity at 12 and the growth step at 16; a full
        // buffer grows by one step, and a failed growth leaves the text as it was.
        if (*(uint*)((byte*)str + 8) >= *(uint*)((byte*)str + 12))
        {
            // Example: length 16, capacity 16 and step 16 grow the buffer to 32 characters, 64
            // bytes, as realloc takes bytes and each char is two.
            uint capacity = *(uint*)((byte*)str + 12) + *(uint*)((byte*)str + 16);
            char* grown = (char*)realloc(str->buf, capacity * 2);
            if (grown == null)
                return false;
            str->buf = grown;
            *(uint*)((byte*)str + 12) = capacity;
        }
        // No terminator is written; the length at offset 8 delimits the text.
        str->buf[*(uint*)((byte*)str + 8)] = ch;
        ++*(uint*)((byte*)str + 8);
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool AppendChar(GrowingString* str, [MarshalAs(UnmanagedType.U2)] char ch)
    {
        return GrowingStringAddChar(str, ch);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool AppendText(GrowingString* str, char* text)
    {
        return AppendString(str, text);
    }

    /// <summary>
    /// Appends the decimal text from int.ToString, pinned so that AppendString receives a char
    /// pointer.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool AppendNumber(GrowingString* str, int number)
    {
        fixed (char* text = number.ToString())
            return AppendString(str, text);
    }

    /// <summary>
    /// Appends rule at the tail of a singly linked rule list, next link at offset 0 of each rule,
    /// whose head is at offset 96 of the class data for the element at level offset 20. The walk is
    /// linear in the list length, and the rule's own link is cleared first so it ends the list.
    /// Always returns true.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool AddRuleToLevel(CharLevel* level, InternalRule* rule)
    {
        InternalRule* next;
        InternalRule* prev = null;

        next = *(InternalRule**)((byte*)GetClassData(*(RulesElement**)((byte*)level + 20)) + 96);
        while (next != null)
        {
            prev = next;
            next = *(InternalRule**)next;
        }
        *(InternalRule**)rule = null;
        if (prev == null)
            *(InternalRule**)((byte*)GetClassData(*(RulesElement**)((byte*)level + 20)) + 96) = rule;
        else
            *(InternalRule**)prev = rule;
        return true;
    }

    /// <summary>
    /// The read position never drops below zero.
    /// </summary>
    internal static unsafe void UnreadChar(XMLParse* parse)
    {
        if (*(uint*)((byte*)parse + 528) > 0)
            --*(int*)((byte*)parse + 528);
    }

    /// <summary>
    /// Zeroes all five 4-byte fields of the 20-byte Tag that ParseTag allocates: name, attributes,
    /// text, end flag and empty flag.
    /// </summary>
    internal static unsafe Tag* ResetTag(Tag* tag)
    {
        *(int*)tag = 0;
        *(int*)((byte*)tag + 4) = 0;
        *(int*)((byte*)tag + 8) = 0;
        *(int*)((byte*)tag + 12) = 0;
        *(int*)((byte*)tag + 16) = 0;
        return tag;
    }

    /// <summary>
    /// DestroyTag always frees the contents; the tag itself is deleted only when bit 0 of flags is
    /// set, otherwise the caller keeps the storage.
    /// </summary>
    internal static unsafe void* ReleaseTag(Tag* tag, uint flags)
    {
        DestroyTag(tag);
        if ((flags & 1) > 0)
            delete(tag);
        return tag;
    }

    /// <summary>
    /// Returns the first character that is not white space, already consumed; at the end of the
    /// buffer that is '\0', which iswspace does not count as space.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U2)]
    internal static unsafe char SkipWhitespace(XMLParse* parse)
    {
        char result = ReadChar(parse);
        while (iswspace(result) != 0)
            result = ReadChar(parse);
        return result;
    }

    /// <summary>
    /// Each 12-byte attribute node holds the next link at 0, the name at 4 and the value at 8; the
    /// link is read before the node is freed.
    /// </summary>
    internal static unsafe void FreeAttributeList(TagAttribute* list)
    {
        while (list != null)
        {
            TagAttribute* next = *(TagAttribute**)list;
            if (*(void**)((byte*)list + 4) != null)
                free(*(void**)((byte*)list + 4));
            if (*(void**)((byte*)list + 8) != null)
                free(*(void**)((byte*)list + 8));
            free((void*)list);
            list = next;
        }
    }

    /// <summary>
    /// Both pointers are set to null after freeing, so a second call frees nothing.
    /// </summary>
    internal static unsafe void ResetTagState(char** tag, TagAttribute** attr_list)
    {
        if (*tag != null)
            free(*tag);
        *tag = null;
        FreeAttributeList(*attr_list);
        *attr_list = null;
    }

    /// <summary>
    /// Sets the file name at 0 and the line counter at 4 to 1, and clears offsets 8, 524 and 528;
    /// the buffer and its length at 532 are left for OpenXmlParse to fill.
    /// </summary>
    internal static unsafe XMLParse* InitXmlParser(XMLParse* parse, char* fname)
    {
        *(char**)parse = fname;
        *(int*)((byte*)parse + 4) = 1;
        *(int*)((byte*)parse + 8) = 0;
        *(int*)((byte*)parse + 524) = 0;
        *(int*)((byte*)parse + 528) = 0;
        return parse;
    }

    /// <summary>
    /// Callers loop on this until null; each tag returned is theirs to release.
    /// </summary>
    internal static unsafe Tag* ReadTag(XMLParse* parse)
    {
        Tag* result;

        result = null;
        if (FindNextTag(parse))
            result = ParseTag(parse);
        return result;
    }

    /// <summary>
    /// Reads the whole file, as UTF-8, into the buffer at 524 and reads it from offset 0 up to
    /// the length at 532; a file that does not exist gives null.
    /// </summary>
    internal static unsafe XMLParse* OpenXmlParse(char* fname)
    {
        string path = new string(fname);
        if (!System.IO.File.Exists(path))
            return null;
        // The position at 528 and the length at 532 count UTF-16 characters of the decoded text,
        // not bytes of the file.
        string text = System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8);
        XMLParse* parse = InitXmlParser((XMLParse*)@new(536u), fname);
        *(char**)((byte*)parse + 524) = StrdupManaged(text);
        *(int*)((byte*)parse + 532) = text.Length;
        return parse;
    }

    /// <summary>
    /// Gives the character at the read position and steps past it, counting lines at 4; at the
    /// end of the buffer it gives '\0' and stays there.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U2)]
    internal static unsafe char ReadChar(XMLParse* parse)
    {
        int pos = *(int*)((byte*)parse + 528);
        if (pos >= *(int*)((byte*)parse + 532))
            return '\0';
        char result = (*(char**)((byte*)parse + 524))[pos];
        *(int*)((byte*)parse + 528) = pos + 1;
        // Only a newline advances the line counter, and UnreadChar does not move it back.
        if (result == '\n')
            ++*(int*)((byte*)parse + 4);
        return result;
    }

    /// <summary>
    /// Reads past the next '<' that opens a tag, skipping declarations and comments ("<?" and
    /// "<!", up to the next '>'); false when no tag is left.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool FindNextTag(XMLParse* parse)
    {
        for (;;)
        {
            // Example: with "<?xml version='1.0'?>" then "<a>", the first pass reads '<' and '?'
            // and skips to '>', and the second reads '<' and 'a', unreads the 'a' and returns
            // true.
            char c = ReadChar(parse);
            while (c != '\0' && c != '<')
                c = ReadChar(parse);
            c = ReadChar(parse);
            // A '<' as the last character of the buffer also ends the search.
            if (c == '\0')
                return false;
            if (c != '?' && c != '!')
            {
                // ParseTag reads the tag from its first character.
                UnreadChar(parse);
                return true;
            }
            while (c != '\0' && c != '>')
                c = ReadChar(parse);
        }
    }

    /// <summary>
    /// Copies the buffer text from start to end into a new string for free, turning the five
    /// XML entities back into their characters.
    /// </summary>
    internal static unsafe char* CopyXmlText(XMLParse* parse, int start, int end)
    {
        string text = new string(*(char**)((byte*)parse + 524), start, end - start);
        // &amp; is replaced last so decoded text is not decoded again: "&amp;lt;" becomes "&lt;",
        // not "<". Numeric character references stay as written.
        text = text.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&amp;", "&");
        return StrdupManaged(text);
    }

    /// <summary>
    /// Reads a tag after its '<': the name at 0, the attributes at 4 in the file's order, and the
    /// text up to the next tag at 8 (null when there is only white space); 12 marks an end tag
    /// ("</name>") and 16 an empty one ("<name/>"). The '<' of the next tag is left unread.
    /// </summary>
    internal static unsafe Tag* ParseTag(XMLParse* parse)
    {
        // Example: "<b x='1'>hi </b>" gives name "b", one attribute x with value "1", and text
        // "hi" with the trailing space trimmed, stopping before the '<' of "</b>".
        Tag* tag = ResetTag((Tag*)@new(20u));
        TagAttribute** last = (TagAttribute**)((byte*)tag + 4);
        char c = ReadChar(parse);
        if (c == '/')
        {
            *(int*)((byte*)tag + 12) = 1;
            c = ReadChar(parse);
        }
        // The name starts at the character just read, one before the read position.
        int start = *(int*)((byte*)parse + 528) - 1;
        // The name ends before the character that stopped the scan; at the end of the buffer
        // nothing was consumed, so the position itself is the end.
        while (c != '\0' && c != '>' && c != '/' && iswspace(c) == 0)
            c = ReadChar(parse);
        *(char**)tag = CopyXmlText(parse, start, *(int*)((byte*)parse + 528) - (c != '\0' ? 1 : 0));
        if (iswspace(c) != 0)
            c = SkipWhitespace(parse);
        // Each attribute is name="value" or name='value'.
        while (c != '\0' && c != '>' && c != '/')
        {
            start = *(int*)((byte*)parse + 528) - 1;
            while (c != '\0' && c != '=')
                c = ReadChar(parse);
            TagAttribute* attr = (TagAttribute*)malloc(12u);
            *(TagAttribute**)attr = null;
            *(char**)((byte*)attr + 4) = CopyXmlText(parse, start, *(int*)((byte*)parse + 528) - (c != '\0' ? 1 : 0));
            // The character after '=' is taken as the quote, and the value runs to the next copy
            // of that same character.
            char quote = ReadChar(parse);
            start = *(int*)((byte*)parse + 528);
            c = ReadChar(parse);
            while (c != '\0' && c != quote)
                c = ReadChar(parse);
            *(char**)((byte*)attr + 8) = CopyXmlText(parse, start, *(int*)((byte*)parse + 528) - (c != '\0' ? 1 : 0));
            *last = attr;
            // last moves to the new node's next link at offset 0, which keeps attributes in file
            // order.
            last = (TagAttribute**)attr;
            c = SkipWhitespace(parse);
        }
        if (c == '/')
        {
            *(int*)((byte*)tag + 16) = 1;
            c = ReadChar(parse);
        }
        c = SkipWhitespace(parse);
        // start backs up over the first non-space character after '>' so the text includes it.
        start = *(int*)((byte*)parse + 528) - (c != '\0' ? 1 : 0);
        while (c != '\0' && c != '<')
            c = ReadChar(parse);
        if (c == '<')
            UnreadChar(parse);
        int end = *(int*)((byte*)parse + 528);
        // Trailing white space is trimmed; if nothing remains, the text field stays null from
        // ResetTag.
        while (end > start && iswspace((*(char**)((byte*)parse + 524))[end - 1]) != 0)
            --end;
        if (end > start)
            *(char**)((byte*)tag + 8) = CopyXmlText(parse, start, end);
        return tag;
    }

    /// <summary>
    /// Frees the name, the attributes and the text; ReleaseTag frees the tag itself.
    /// </summary>
    internal static unsafe void DestroyTag(Tag* tag)
    {
        ResetTagState((char**)tag, (TagAttribute**)((byte*)tag + 4));
        if (*(char**)((byte*)tag + 8) != null)
            free(*(char**)((byte*)tag + 8));
        *(char**)((byte*)tag + 8) = null;
    }

    /// <summary>
    /// The same multiply-by-33 hash from 5381 as HashString, but case-sensitive and over the full
    /// 32 bits without reduction. An empty input gives 5381.
    /// </summary>
    internal static unsafe uint GenerateHash(char* str, uint len)
    {
        uint hash_val = 5381;
        while (len-- > 0)
        {
            int str_val = *(ushort*)str;
            str++;
            hash_val = (hash_val << 5) + hash_val + (uint)str_val;
        }
        return hash_val;
    }

    /// <summary>
    /// Hashes the decoded text of the whole file, from the fresh position 0 to its length, then
    /// frees the parser; a missing file gives 0.
    /// </summary>
    internal static unsafe uint FileHash(char* filename)
    {
        XMLParse* parse = OpenXmlParse(filename);
        uint result;
        if (parse == null)
            result = 0;
        else
        {
            uint hash = GenerateHash(*(char**)((byte*)parse + 524) + *(int*)((byte*)parse + 528), (uint)(*(int*)((byte*)parse + 532) - *(int*)((byte*)parse + 528)));
            DestroyXmlParse(parse, 1u);
            result = hash;
        }
        return result;
    }
}
