using System.Runtime.InteropServices;

namespace D20RulesEngine
{
    public struct AbilityBlock { }
    public struct Category { }
    public struct CategoryMatch { }
    public struct CategoryOpt { }
    public struct CharElemLink { }
    public struct CharElemUpdateLink { }
    public struct CharElement { }
    public struct CharLevel { }
    public struct CharLoot { }
    public struct CharStatLink { }
    public struct CharString { }
    public struct D20Character { }
    public struct D20Choice { }
    public struct D20Stat { }
    public struct D20StatAdd { }
    public struct D20Type { }
    public struct InternalRule { }
    public struct LineParse { }
    public struct LootCustomization { }
    public struct PreserveInfo { }
    public struct Prereq { }
    public struct PrereqBlock { }
    public struct RulesDB { }
    public struct RulesElement { }
    public struct RulesElementArray { }
    public struct RulesElementMod { }
    public struct RulesTypeDB { }
    public struct SharedStatAdd { }
    public struct StringTableEntryStruct { }
    public struct StringTableStruct { }
    public struct RulestextOption { }
    public struct keywordSetCompare { }
}
