using System.Runtime.InteropServices;

namespace std
{
    public struct _Aux_cont { }
    public struct _Container_base_aux { }
    public struct _Iterator_base_aux { }
    public struct du { }
    public struct ea { }
    public struct ek { }
    public struct em { }
    public struct ep { }
    public struct eq { }
    public struct er { }
    public struct es { }
    public struct fu { }
    public struct jf { }
    public struct jg { }
    public struct jh { }
    public struct ji { }
    public struct jj { }
    public struct jk { }
    public struct jl { }
    public struct jm { }
    public struct jn { }
    public struct lv { }
    public struct lw { }
    public struct mb { }
    public struct mc { }
    public struct md { }
    public struct mh { }
    public struct mi { }
    public struct mj { }
    public struct mk { }
    public struct ml { }
    public struct mm { }
    public struct CharacterStatIteratorCore { }
    public struct CharacterStatIteratorRoot { }
    public struct CharacterStatList { }
    public struct CompactTreeBase { }
    public struct ElementBase { }
    public struct ElementLinkIteratorCore { }
    public struct ElementLinkIteratorRoot { }
    public struct ElementLinkList { }
    public struct IteratorBase { }
    public struct KeyOffset { }
    public struct ListBase { }
    public struct ListIteratorCore { }
    public struct ListIteratorRoot { }
    public struct ListNodeAllocator { }
    public struct ListNodePointerAllocator { }
    public struct ListNodeStorage { }
    public struct ListValue { }
    public struct MapBase { }
    public struct MapTree { }
    public struct NodeOffset { }
    public struct SetBase { }
    public struct StatAdditionBase { }
    public struct StatAdditionIteratorCore { }
    public struct StatAdditionIteratorRoot { }
    public struct StatAdditionNodeAllocator { }
    public struct StatAdditionNodePointerAllocator { }
    public struct StatAdditionNodeStorage { }
    public struct StatAdditionValue { }
    public struct StatLinkIteratorCore { }
    public struct StatLinkIteratorRoot { }
    public struct TreeCursor { }
    public struct TreeHandle { }
    public struct TreeIterator { }
    public struct CharacterStatIterator { }
    public struct CharacterStatIteratorBase { }
    public struct ElementLinkIterator { }
    public struct ElementLinkIteratorBase { }
    public struct ListIterator { }
    public struct ListIteratorBase { }
    public struct StatAdditionIterator { }
    public struct StatAdditionIteratorBase { }
    public struct StatLinkIterator { }
    public struct StatLinkIteratorBase { }
    public struct ListAllocator { }
    public struct ListIteratorAuxBase { }
    public struct StatMax { }
    public struct _Fac_node { }
    public struct logic_error { }
    public struct runtime_error { }
    public struct mf { public struct _Node { } }
    public struct mg { public struct _Node { } }
    public struct CompactNodeHost { public struct _Node { } }
    public struct SetNodeHost { public struct _Node { } }
    public struct MapNodeHost { public struct _Node { } }
    public struct StatAdditionNodeHost { public struct _Node { } }
    public struct ListNodeHost { public struct _Node { } }
    public struct ListNodeBase { public struct _Node { } }
    public struct ei { public struct _Node { } }
    public struct ej { public struct _Node { } }
    public struct NodeList { public struct iterator { } public struct const_iterator { } }
    public struct StdList { public struct ListIterator { } public struct ListNodeRef { } }
    public struct StatAdditionList { public struct StatAdditionIteratorBase { } }
    public struct ListContainer { public struct ListIteratorBase { } }
    public struct locale { public struct facet { } }
}
