using System.Runtime.InteropServices;

namespace D20RulesEngine
{
    /// <summary>Ability scores: count at 0, 64 base values at 4, 64 name pointers at 260.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 516)]
    public struct AbilityBlock { }

    /// <summary>A set of up to 64 elements with per-entry flags, and an optional number.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 524)]
    public unsafe struct Category
    {
        [FieldOffset(0)] public fixed int mCat[64];
        [FieldOffset(256)] public fixed int mValue[64];
        [FieldOffset(512)] public int mCatLen;
        [FieldOffset(516)] public int mLevelNumber;
        [FieldOffset(520)] public sbyte mValueOp;
        [FieldOffset(521)] public sbyte mValueComparison;
    }

    /// <summary>A category and the five flags that say how elements are matched against it.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 532)]
    public struct CategoryMatch
    {
        [FieldOffset(0)] public Category mValidCat;
        [FieldOffset(524)] public sbyte mHardMatch;
        [FieldOffset(525)] public sbyte mInputMatch;
        [FieldOffset(526)] public sbyte mHasInput;
        [FieldOffset(527)] public sbyte mDefaultDispType;
        [FieldOffset(528)] public sbyte mRealMatch;
    }
    public struct CategoryOpt { }
    public struct CharElemLink { }

    /// <summary>A pending element update, holding the string it refers to.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 4)]
    public struct CharElemUpdateLink
    {
        [FieldOffset(0)] public StringTableStr m_string;
    }

    /// <summary>One rules element held by the character, a node in the character's element tree.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 72)]
    public unsafe struct CharElement
    {
        [FieldOffset(0)] public CharElement* mNextElem;
        [FieldOffset(4)] public CharElement* mCharElemNext;
        [FieldOffset(8)] public int mCheckSum;
        [FieldOffset(12)] public bool mActive;
        [FieldOffset(16)] public int mStatValue;
        [FieldOffset(20)] public sbyte mStatType;
        [FieldOffset(24)] public D20Character* mCharacter;
        [FieldOffset(28)] public CharElement* mNextSelElem;
        [FieldOffset(32)] public CharLevel* mLevelAffect;
        [FieldOffset(36)] public CharLevel* mOwnerLevel;
        [FieldOffset(49)] public sbyte mHasData;
        [FieldOffset(52)] public CharElement* mFirstChild;
        [FieldOffset(60)] public D20Choice* mFirstSelection;
        [FieldOffset(64)] public RulesElement* mRules;
        [FieldOffset(68)] public char* mInputString;
    }

    /// <summary>One level of the character, in the list that starts at the character's first level.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 28)]
    public unsafe struct CharLevel
    {
        [FieldOffset(4)] public CharLevel* mNextLevel;
        [FieldOffset(12)] public int mLevelNum;
        [FieldOffset(20)] public CharElement* mChargenOrigClass;
        [FieldOffset(24)] public CharElement* mLevelElement;
    }

    /// <summary>
    /// One loot entry: base and enchantment elements, item and equip counts, flags, the user's
    /// weight (-1: computed), silver and power-card flags, the augment link and customization.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 96)]
    public unsafe struct CharLoot
    {
        [FieldOffset(0)] public CharLoot* next;
        [FieldOffset(4)] public int id;
        [FieldOffset(8)] public bool houserule;
        [FieldOffset(9)] public bool houseruleEquipped;
        [FieldOffset(10)] public bool isEquipped;
        [FieldOffset(11)] public bool isStored;
        [FieldOffset(12)] public CharElement* base_elem;
        [FieldOffset(16)] public CharElement* enchant_elem;
        [FieldOffset(20)] public int quantity;
        [FieldOffset(24)] public int equip_count;
        [FieldOffset(28)] public CharElement* stanceEnchant_elem;
        [FieldOffset(32)] public CharElement* mCoins;
        [FieldOffset(36)] public CharElement* mValue;
        [FieldOffset(40)] public double weight;
        [FieldOffset(48)] public bool silver;
        [FieldOffset(52)] public int flags;
        [FieldOffset(56)] public bool showPowerCard;
        [FieldOffset(60)] public StringTableStr augment;
        [FieldOffset(64)] public LootCustomization customization;
    }
    public struct CharStatLink { }

    /// <summary>A string with its own buffer.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 8)]
    public unsafe struct CharString
    {
        [FieldOffset(0)] public StringTableStr mString;
        [FieldOffset(4)] public char* mStrBp;
    }

    /// <summary>The character: levels, elements, ability scores, choices, loot and cached state.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 2976)]
    public unsafe struct D20Character
    {
        /// <summary>The loot list head.</summary>
        [StructLayout(LayoutKind.Explicit, Size = 4)]
        public struct Loot
        {
            [FieldOffset(0)] public CharLoot* head;
        }

        [FieldOffset(0)] public sbyte mCacheCleared;
        [FieldOffset(12)] public CharLevel* mCharLevels;
        [FieldOffset(20)] public CharLevel* mHistoryCutoff;
        [FieldOffset(28)] public CharElement* mCharElemList;
        [FieldOffset(32)] public CharElement* mLevelAffectList;
        [FieldOffset(40)] public int scoreCount;
        [FieldOffset(300)] public fixed int scoreNames[64];
        [FieldOffset(556)] public D20Choice* mChoices;
        [FieldOffset(568)] public Loot loot;
        [FieldOffset(580)] public CharElement* mGrabbagElement;
    }

    /// <summary>One choice the character has to make, in the character's choice list.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 604)]
    public unsafe struct D20Choice
    {
        [FieldOffset(0)] public StringTableStr mDescString;
        [FieldOffset(4)] public D20Choice* next;
        [FieldOffset(8)] public D20Choice* prev;
        [FieldOffset(12)] public CharElement* mOwner;
        [FieldOffset(16)] public bool mOptional;
        [FieldOffset(17)] public sbyte mDefault;
        [FieldOffset(18)] public sbyte mMinValue;
        [FieldOffset(19)] public sbyte mMaxValue;
        [FieldOffset(25)] public sbyte mNumAllowed;
        [FieldOffset(26)] public sbyte mNumSelected;
        [FieldOffset(27)] public sbyte mNumRemaining;
        [FieldOffset(36)] public void* mOptionOffered;
        [FieldOffset(40)] public void* mOptionLegal;
        [FieldOffset(44)] public void* mOptionReasons;
        [FieldOffset(52)] public int mOptionCount;
        [FieldOffset(60)] public CategoryMatch mMatch;
        [FieldOffset(592)] public StringTableStr mResolveString;
        [FieldOffset(596)] public CharElement* mCharElem;
        [FieldOffset(600)] public InternalRule* mInternalRule;
    }

    /// <summary>
    /// One statistic, hung on its name's string-table entry (+20): its additions are rebuilt from
    /// the character's elements each time it is read; ability scores keep their base value.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 92)]
    public unsafe struct D20Stat
    {
        [FieldOffset(0)] public StringTableStr mName;
        [FieldOffset(4)] public D20StatAdd* mAdditions;
        [FieldOffset(8)] public int mBase;
        /// <summary>Set while the stat is being computed at the level of that number (0..30).</summary>
        [FieldOffset(60)] public fixed sbyte mComputing[31];
    }

    /// <summary>
    /// One addition to a stat, made from a statadd rule of a held element or of equipped loot.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 56)]
    public unsafe struct D20StatAdd
    {
        [FieldOffset(0)] public StringTableStr mBonusType;
        [FieldOffset(4)] public StringTableStr mCondition;
        [FieldOffset(8)] public SharedStatAdd* mShared;
        /// <summary>The element that must be held at the level; null for equipped loot.</summary>
        [FieldOffset(12)] public RulesElement* mElement;
        [FieldOffset(16)] public int mValue;
        [FieldOffset(20)] public int mLevel;
        [FieldOffset(24)] public bool mAbilMod;
        [FieldOffset(25)] public bool mMinOne;
        [FieldOffset(26)] public bool mHalf;
        [FieldOffset(28)] public D20StatAdd* mNext;
        [FieldOffset(44)] public CharElement* mSource;
        [FieldOffset(52)] public D20Stat* mLinked;
    }
    public struct D20Type { }

    /// <summary>One internal rule of a rules element (grant, select, modify, replace, ...).</summary>
    [StructLayout(LayoutKind.Explicit, Size = 1736)]
    public struct InternalRule
    {
        [FieldOffset(12)] public StringTableStr mPrimaryName;
        [FieldOffset(20)] public CategoryMatch mCategoryMatch;
        [FieldOffset(552)] public StringTableStr mMatchString;
        [FieldOffset(608)] public StringTableStr mTypeString;
        [FieldOffset(1724)] public StringTableStr mSecondaryName;
        [FieldOffset(1729)] public byte mDefaultIt;
    }
    public struct LineParse { }

    /// <summary>The custom part of a loot entry: strings at 0, 20 and 28 and three plain values.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 32)]
    public struct LootCustomization
    {
        [FieldOffset(4)] public int rate;
        [FieldOffset(8)] public int reqAlign;
        [FieldOffset(24)] public int expReward;
    }

    /// <summary>An element's level mask and those of its first six children, saved for a rebuild.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 28)]
    public unsafe struct PreserveInfo
    {
        [FieldOffset(0)] public int mLevelMask;
        [FieldOffset(4)] public fixed int mChildLevelMasks[6];
    }

    /// <summary>A prerequisite tree node: two branches with an and/or flag, or one element.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    public unsafe struct Prereq
    {
        [FieldOffset(4)] public Prereq* left;
        [FieldOffset(8)] public Prereq* right;
        [FieldOffset(16)] public RulesElement* element;
    }
    public struct PrereqBlock { }

    /// <summary>The rules database: type databases and the catalog of stock types.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 232)]
    public unsafe struct RulesDB
    {
        [FieldOffset(24)] public fixed int mRulesCatalog[52];
        [FieldOffset(28)] public D20Type* type_Message;
        [FieldOffset(68)] public D20Type* type_Class;
        [FieldOffset(72)] public D20Type* type_Subclass;
        [FieldOffset(176)] public D20Type* type_MagicItem;
        [FieldOffset(196)] public D20Type* type_Companion;
        [FieldOffset(208)] public D20Type* type_Summon;
        [FieldOffset(212)] public D20Type* type_WeaponFormPower;
        [FieldOffset(220)] public D20Type* type_AttunedShield;
        [FieldOffset(224)] public D20Type* type_GraftedWeaponPower;
        [FieldOffset(228)] public D20Type* type_GraftedShieldPower;
    }

    /// <summary>One rules element (race, class, feat, power, item, ...) as loaded from the database.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 644)]
    public unsafe struct RulesElement
    {
        /// <summary>The element's general texts; only the name is used.</summary>
        [StructLayout(LayoutKind.Explicit, Size = 4)]
        public struct General
        {
            [FieldOffset(0)] public StringTableStr name;
        }

        [FieldOffset(52)] public General general;
        [FieldOffset(56)] public StringTableStr internalId;
        [FieldOffset(64)] public StringTableStr alias;
        [FieldOffset(76)] public D20Type* type;
        [FieldOffset(48)] public int mLevelMask;
        [FieldOffset(640)] public byte restrict;
    }
    public struct RulesElementArray { }

    /// <summary>One entry of the character's list of element modifications.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    public struct RulesElementMod { }
    public struct RulesTypeDB { }

    /// <summary>
    /// A rule's stat addition (InternalRule +556): the stat name at 0, the linked stat, the abilmod
    /// flag at 8, the value at 16, the bonus type, and the requires, wearing and not-wearing
    /// conditions.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    public struct SharedStatAdd
    {
        [FieldOffset(4)] public StringTableStr m_appliesto;
        [FieldOffset(12)] public StringTableStr m_description;
        [FieldOffset(20)] public StringTableStr m_bonustype;
        [FieldOffset(28)] public StringTableStr m_requires;
        [FieldOffset(32)] public StringTableStr m_wearing;
        [FieldOffset(36)] public StringTableStr m_notwearing;
    }
    public struct StringTableEntryStruct { }

    /// <summary>The string table: 65536 bucket pointers.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 262144)]
    public struct StringTableStruct { }
    public enum RulestextOption { RULESTEXT_RIGHTNOW, RULESTEXT_APPLYLATER }
    public struct keywordSetCompare { }
}
