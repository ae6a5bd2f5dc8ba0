using System.Runtime.InteropServices;

namespace std
{
    /// <summary>
    /// The record a container owns (its first field) and its iterators hold: the container pointer.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 4)]
    public struct _Aux_cont { }
    public struct _Container_base_aux { }
    public struct _Iterator_base_aux { }
    public struct StringValueAllocator { }
    public struct StatAdditionValueAllocator { }
    public struct KeywordSet { }
    public struct CharacterStatValue { }
    public struct ElementLinkValue { }
    public struct StatLinkValue { }
    public struct CharacterStatNodeStorage { }
    public struct ElementLinkNodeStorage { }
    public struct StatLinkNodeStorage { }
    public struct KeywordTreeValue { }
    public struct BonusListValueAllocator { }
    public struct BonusListValue { }
    public struct KeywordTreeNodeStorage { }
    public struct BonusListNodeStorage { }
    public struct KeywordTreeTraits { }
    public struct KeywordTreeNodeAllocator { }
    public struct KeywordTreeNodePointerAllocator { }
    public struct BonusListNodeAllocator { }
    public struct BonusListNodePointerAllocator { }
    public struct CharacterStatIteratorCore { }
    public struct CharacterStatIteratorRoot { }
    /// <summary>
    /// The list of character stats. Its head sentinel node sits at offset 20 and the element count
    /// at offset 24, as in the other list containers.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 28)]
    public unsafe struct CharacterStatList
    {
        [FieldOffset(8)] public CharacterStatNodeAllocator mNodeAllocator;
        [FieldOffset(12)] public CharacterStatNodePointerAllocator mPointerAllocator;
        [FieldOffset(16)] public CharacterStatValueAllocator mValueAllocator;
        [FieldOffset(20)] public CharacterStatNodeHost._Node* m_headnode;
    }
    public struct StatLinkNodeAllocator { }
    public struct ContainerAuxAllocator { }
    public struct ElementLinkIteratorCore { }
    public struct ElementLinkIteratorRoot { }
    /// <summary>
    /// The list of character element links: head sentinel at offset 20, count at offset 24.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 28)]
    public unsafe struct ElementLinkList
    {
        [FieldOffset(8)] public ElementLinkNodeAllocator mNodeAllocator;
        [FieldOffset(12)] public ElementLinkNodePointerAllocator mPointerAllocator;
        [FieldOffset(16)] public ElementLinkValueAllocator mValueAllocator;
        [FieldOffset(20)] public ElementLinkNodeHost._Node* m_headnode;
    }
    public struct CharacterStatNodePointerAllocator { }
    public struct ElementLinkValueAllocator { }
    /// <summary>
    /// The part every list container shares: its head sentinel at offset 20. The head is untyped
    /// here because each list has its own node type.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 28)]
    public unsafe struct ListBase
    {
        [FieldOffset(20)] public void* mHead;
    }
    /// <summary>
    /// The element count of a list, at offset 24 of the list containers.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 4)]
    public struct InnerObj
    {
        [FieldOffset(0)] public uint m_size;
    }
    /// <summary>
    /// The base every container starts with: its record at offset 0 and the record's allocator at 4.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 8)]
    public unsafe struct ListAllocatorHolder
    {
        [FieldOffset(0)] public _Aux_cont* m_ownedaux;
        [FieldOffset(4)] public ContainerAuxAllocator m_alaux;
    }
    public struct StatAdditionAllocatorHolder { }
    public struct ListIteratorCore { }
    public struct ListIteratorRoot { }
    public struct ListNodeAllocator { }
    public struct ListNodePointerAllocator { }
    public struct ListNodeStorage { }
    public struct ListValue { }
    public struct ElementLinkNodeAllocator { }
    /// <summary>
    /// The list of character stat links: head sentinel at offset 20, count at offset 24.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 28)]
    public unsafe struct StatLinkList
    {
        [FieldOffset(16)] public StatLinkValueAllocator mValueAllocator;
        [FieldOffset(20)] public StatLinkNodeHost._Node* m_headnode;
    }
    public struct CharacterStatValueAllocator { }
    public struct CharacterStatNodeAllocator { }
    public struct StatAdditionBase { }
    public struct StatAdditionIteratorCore { }
    public struct StatAdditionIteratorRoot { }
    public struct StatAdditionNodeAllocator { }
    public struct StatAdditionNodePointerAllocator { }
    public struct StatAdditionNodeStorage { }
    public struct StatAdditionValue { }
    public struct StatLinkIteratorCore { }
    public struct StatLinkIteratorRoot { }
    public struct StatLinkNodePointerAllocator { }
    public struct ElementLinkNodePointerAllocator { }
    public struct StatLinkValueAllocator { }
    public struct CharacterStatIterator { }
    /// <summary>
    /// Iterators hold their container link at offset 0 and the current node at offset 4.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 8)]
    public unsafe struct CharacterStatIteratorBase
    {
        [FieldOffset(4)] public CharacterStatNodeHost._Node* m_ptnode;
    }
    public struct ElementLinkIterator { }
    [StructLayout(LayoutKind.Explicit, Size = 8)]
    public unsafe struct ElementLinkIteratorBase
    {
        [FieldOffset(4)] public ElementLinkNodeHost._Node* m_ptnode;
    }
    public struct ListIterator { }
    [StructLayout(LayoutKind.Explicit, Size = 8)]
    public unsafe struct ListIteratorBase
    {
        [FieldOffset(4)] public ListNodeHost._Node* m_ptnode;
    }
    public struct StatAdditionIterator { }
    [StructLayout(LayoutKind.Explicit, Size = 8)]
    public unsafe struct StatAdditionIteratorBase
    {
        [FieldOffset(4)] public StatAdditionNodeHost._Node* m_ptnode;
    }
    public struct StatLinkIterator { }
    [StructLayout(LayoutKind.Explicit, Size = 8)]
    public unsafe struct StatLinkIteratorBase
    {
        [FieldOffset(4)] public StatLinkNodeHost._Node* m_ptnode;
    }
    public struct ListAllocator { }
    public struct ListIteratorAuxBase { }
    /// <summary>
    /// An entry of a bonus list: the name at offset 0, the value at 4 and a flag byte at 8.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 12)]
    public struct StatMax { }
    public struct _Fac_node { }
    public struct logic_error { }
    public struct runtime_error { }
    /// <summary>
    /// Tree node: left 0, parent 4, right 8, key 12, color byte 16, sentinel byte 17.
    /// </summary>
    public struct KeywordTreeNodeHost { [StructLayout(LayoutKind.Explicit, Size = 20)] public struct _Node { } }
    /// <summary>
    /// List node: next 0, previous 4, value 8.
    /// </summary>
    public struct BonusListNodeHost { [StructLayout(LayoutKind.Explicit, Size = 12)] public struct _Node { } }
    /// <summary>
    /// List nodes: the next node (m_left) at offset 0, the previous node (m_right) at offset 4 and
    /// the value at offset 8. The head sentinel links to itself when the list is empty.
    /// </summary>
    public struct StatLinkNodeHost
    {
        [StructLayout(LayoutKind.Explicit, Size = 12)]
        public unsafe struct _Node
        {
            [FieldOffset(0)] public _Node* m_left;
            [FieldOffset(4)] public _Node* m_right;
            [FieldOffset(8)] public D20RulesEngine.CharStatLink* m_value;
        }
    }
    public struct CharacterStatNodeHost
    {
        [StructLayout(LayoutKind.Explicit, Size = 12)]
        public unsafe struct _Node
        {
            [FieldOffset(0)] public _Node* m_left;
            [FieldOffset(4)] public _Node* m_right;
            [FieldOffset(8)] public D20RulesEngine.D20Stat* m_value;
        }
    }
    public struct ElementLinkNodeHost
    {
        [StructLayout(LayoutKind.Explicit, Size = 12)]
        public unsafe struct _Node
        {
            [FieldOffset(0)] public _Node* m_left;
            [FieldOffset(4)] public _Node* m_right;
            [FieldOffset(8)] public D20RulesEngine.CharElemLink* m_value;
        }
    }
    public struct StatAdditionNodeHost
    {
        [StructLayout(LayoutKind.Explicit, Size = 12)]
        public unsafe struct _Node
        {
            [FieldOffset(0)] public _Node* m_left;
            [FieldOffset(4)] public _Node* m_right;
            [FieldOffset(8)] public D20RulesEngine.D20StatAdd* m_value;
        }
    }
    public struct ListNodeHost
    {
        [StructLayout(LayoutKind.Explicit, Size = 12)]
        public unsafe struct _Node
        {
            [FieldOffset(0)] public _Node* m_left;
            [FieldOffset(4)] public _Node* m_right;
            [FieldOffset(8)] public D20RulesEngine.StringTableStr m_value;
        }
    }
    public struct ListNodeBase { public struct _Node { } }
    public struct KeywordTree { public struct iterator { } public struct const_iterator { } }
    public struct StdList
    {
        public struct ListIterator { }
        /// <summary>
        /// An iterator: the container's record at offset 0 and the node at 4.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 8)]
        public struct ListNodeRef { }
    }
    /// <summary>
    /// The list of stat additions: node allocator at 8, pointer allocator at 12, value allocator
    /// at 16, head sentinel at 20 and count at 24.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 28)]
    public unsafe struct StatAdditionList
    {
        [FieldOffset(8)] public StatAdditionNodeAllocator m_alnode;
        [FieldOffset(12)] public StatAdditionNodePointerAllocator m_alptr;
        [FieldOffset(16)] public StatAdditionValueAllocator mValueAllocator;
        [FieldOffset(20)] public StatAdditionNodeHost._Node* m_headnode;
        [FieldOffset(24)] public InnerObj m_innerObj;

        [StructLayout(LayoutKind.Explicit, Size = 8)]
        public unsafe struct StatAdditionIteratorBase
        {
            [FieldOffset(4)] public StatAdditionNodeHost._Node* mNode;
        }
    }
    /// <summary>
    /// The list of strings, laid out like StatAdditionList.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 28)]
    public unsafe struct ListContainer
    {
        [FieldOffset(8)] public ListNodeAllocator m_alnode;
        [FieldOffset(12)] public ListNodePointerAllocator m_alptr;
        [FieldOffset(16)] public StringValueAllocator mValueAllocator;
        [FieldOffset(20)] public ListNodeHost._Node* m_headnode;
        [FieldOffset(24)] public InnerObj m_innerObj;

        [StructLayout(LayoutKind.Explicit, Size = 8)]
        public unsafe struct ListIteratorBase
        {
            [FieldOffset(4)] public ListNodeHost._Node* mNode;
        }
    }
    public struct locale { public struct facet { } }
}
