/*
 * Holds the engine's shared vocabulary as public string constants: property names, element kind
 * names, keywords, XML tag and attribute names, key prefixes and placeholder tokens. It has no
 * methods and no state. Callers reach each value as RULE.NAME and compare or build keys against
 * its exact text. Spelling, spacing, underscores and case differ from group to group, so editing
 * one value changes every key that uses it, and a value that looks close to another is still a
 * different key.
 */
using System;
using System.Xml.XPath;
using System.Windows;
using System.IO;
using System.Text.RegularExpressions;

namespace D20RulesEngine
{
	/// <summary>
	/// Every member is const and therefore implicitly static, so the class keeps no instance data
	/// even though it is not declared static. Const values are copied into each referencing
	/// assembly when that assembly is built, so an edited value reaches another assembly only after
	/// it is rebuilt.
	/// </summary>
	public class RULE
	{
#region Public Constants
    /// <summary>
    /// INTERNAL, STATLINK and ABILMOD mix a capitalised word with lowercase ones, so a lookup
    /// against them matches only when case matches, unless the comparing code ignores case.
    /// </summary>
    public const string INTERNAL = "Internal";
    public const string STATLINK = "statlink";
    public const string ABILMOD = "abilmod";
    /// <summary>
    /// LEGAL and ILLEGAL hold unrelated words rather than a base word and its negation, so a test
    /// for one value says nothing about text that equals neither.
    /// </summary>
    public const string LEGAL = "rules-legal";
    public const string ILLEGAL = "houserule";

    /// <summary>
    /// Element kind names are stored in display form with spaces and capitals. ACTION_POINT is
    /// singular "Action Point", while CUR_ACTION_POINTS further down spells "Action Points", so
    /// that value is not CUR_PREDICATE plus this one.
    /// </summary>
    public const string ACTION_POINT = "Action Point";
    public const string PROFICIENCY = "Proficiency";
    public const string PARAGON_PATH = "Paragon Path";
    public const string EPIC_DESTINY = "Epic Destiny";
    public const string PSEUDO_CLASS = "Pseudo Class";
    public const string HYBRID_CLASS = "Hybrid Class";
    public const string ABILITY_INCREASE = "Ability Increase";
    public const string ALIGNMENT = "Alignment";
    public const string GENDER = "Gender";
    public const string STRING = "String";
    public const string GRANTS = "Grants";
    public const string CRITICAL = "Critical";
    public const string CHARACTER_PORTRAIT = "Character Portrait";
    public const string DEFAULT_PORTRAIT = "Default Portrait";
    public const string CHAR_SAVE_FILE = "Character Save File";
    
    // Property names
    public const string DB_INTERNAL_ID = "_INTERNAL_ID";

    /// <summary>
    /// This group shares a leading underscore and upper-case spelling. INTERNAL_ID in the XML tag
    /// block is the lowercase hyphenated "internal-id", and DB_INTERNAL_ID is "_INTERNAL_ID", so
    /// the three are separate keys.
    /// </summary>
    public const string INTERNAL_PREREQS = "_INTERNAL_PREREQS";
    public const string INTERNAL_CATEGORY = "_INTERNAL_CATEGORY";
    public const string INTERNAL_RULES = "_INTERNAL_RULES";

    /// <summary>
    /// Most names here are spaced and capitalised. CS_SHORT_DESCRIPTION, PLATE_TEXT, SUB_FEATURES
    /// and CHILD_FEATURES carry a leading underscore, and their text does not match their constant
    /// names, so search by value as well as by name.
    /// </summary>
    public const string REQUIREMENT = "Requirement";
    public const string PREREQUISITE = "Prerequisite";
    public const string SHORT_DESCRIPTION = "Short Description";
    public const string CS_SHORT_DESCRIPTION = "_CS_ShortDescription";
    public const string FULL_TEXT = "Full Text";
    public const string PLATE_TEXT = "_PlateText";
    public const string URL = "URL";
    public const string ISBETA = "IsBeta";
    public const string RELEASE_DATE = "Release Date";
    public const string SUB_FEATURES = "_PARSED_SUB_FEATURES";
    public const string CHILD_FEATURES = "_PARSED_CHILD_FEATURES";
    public const string RELATED_ITEMS = "_RELATED_ITEMS";        // internal list of related items    
    public const string SPEED = "Speed";
    public const string CHARACTERISTICS = "Characteristics";
    public const string PHYSICAL_QUALITIES = "Physical Qualities";
    public const string PLAYING = "Playing";
    public const string LANGUAGES = "Languages";
    public const string SKILL_BONUSES = "Skill Bonuses";
    public const string MALE_NAMES = "Male Names";
    public const string FEMALE_NAMES = "Female Names";
    public const string NAMES = "Names";
    public const string ADVENTURERS = "Adventurers";

    /// <summary>
    /// KEY_ABILITIES and KEY_ABILITY differ only by the trailing s, as do IMPLEMENT and IMPLEMENTS.
    /// Choosing the wrong one yields a key that matches nothing.
    /// </summary>
    public const string KEY_ABILITIES = "Key Abilities";
    public const string HEALING_SURGES = "Healing Surges";
    public const string BUILD_OPTIONS = "Build Options";
    public const string P_CLASS_FEATURES = "_PARSED_CLASS_FEATURE";
    public const string POWER_SOURCE = "Power Source";
    public const string ROLE = "Role";
    public const string CREATING = "Creating";
    public const string CLASS_FEATURES = "Class Features";
    public const string SUPPLEMENTAL = "Supplemental";
    public const string IMPLEMENT = "Implement";
    public const string POWER_NAME = "Power Name";
    public const string IMMORTALITY = "Immortality";
    public const string SECONDARY_ABILITIES = "Secondary Abilities";
    public const string HYBRID_TALENT_OPTIONS = "Hybrid Talent Options";
    /// <summary>
    /// PARENT_CLASS and SUBCLASSES begin with an underscore, like P_CLASS_FEATURES above. The other
    /// entries in this block are plain spaced words.
    /// </summary>
    public const string PARENT_CLASS = "_ParentClass";
    public const string SUBCLASSES = "_Subclasses";
    public const string KEY_ABILITY = "Key Ability";
    public const string IMPLEMENTS = "Implements";
    public const string ARMOR_PROFICIENCIES = "Armor Proficiencies";
    public const string WEAPON_PROFICIENCIES = "Weapon Proficiencies";
    public const string BONUS_TO_DEFENSE = "Bonus to Defense";
    /// <summary>
    /// Both hit point names hold full phrases, so code matching them must supply the whole text,
    /// including the ordinal "1st" and every space.
    /// </summary>
    public const string HP_1ST_LEVEL = "Hit Points at 1st Level";
    public const string HP_PER_LEVEL = "Hit Points per Level Gained";
    public const string TRAINED_SKILLS = "Trained Skills";
    public const string CLASS_SKILLS = "Class Skills";
    public const string KEY_SKILL = "Key Skill";

    public const string COMPONENT_COST = "Component Cost";
    public const string DURATION = "Duration";
    public const string TIME = "Time";
    public const string MARKET_PRICE = "Market Price";

    public const string RACIAL_TRAITS = "Racial Traits";
    public const string SUGGESTED = "Suggested";

    /// <summary>
    /// The six ability names are spelled out in full with a capital first letter. A three-letter
    /// abbreviation equals none of them.
    /// </summary>
    public const string STRENGTH = "Strength";
    public const string CONSTITUTION = "Constitution";
    public const string DEXTERITY = "Dexterity";
    public const string INTELLIGENCE = "Intelligence";
    public const string WISDOM = "Wisdom";
    public const string CHARISMA = "Charisma";

    /// <summary>
    /// AC holds the long form "Armor Class", not the abbreviation its name uses.
    /// </summary>
    public const string AC = "Armor Class";
    public const string FORTITUDE_DEFENSE = "Fortitude Defense";
    public const string REFLEX_DEFENSE = "Reflex Defense";
    public const string WILL_DEFENSE = "Will Defense";

    public const string XP_NEEDED = "XP Needed";
    public const string TRAINED_ONLY = "Trained Only";
    public const string CONTAINER = "Container";

    /// <summary>
    /// Public power names are spaced words. CHILD_POWER through DAMAGE_DIE carry a leading
    /// underscore. ASSOCIATED_FEATS keeps a space after its underscore, giving "_Associated Feats".
    /// </summary>
    public const string ASSOCIATED_POWER_INFO = "Associated Power Info";
    public const string ASSOCIATED_POWERS = "Associated Powers";
    public const string DISPLAY = "Display";
    public const string KEYWORDS = "Keywords";
    public const string ACTION_TYPE = "Action Type";
    public const string ATTACK_TYPE = "Attack Type";
    public const string POWER_TYPE = "Power Type";
    public const string POWER_USAGE = "Power Usage";
    public const string ATTACK = "Attack";
    public const string HIT = "Hit";
    public const string TARGET = "Target";
    public const string TARGETS = "Targets";
    public const string SPECIAL = "Special";
    public const string PRIMARY_ATTACK = "Primary Attack";
    public const string PRIMARY_TARGET = "Primary Target";
    public const string ATTACK_BONUS = "Attack Bonus";
    public const string CHILD_POWER = "_ChildPower";
    public const string PARENT_POWER = "_ParentPower";
    public const string SKILL_POWER = "_SkillPower";
    public const string THEME_POWER = "_ThemePower";
    public const string DISPLAY_POWERS = "_DisplayPowers";
    public const string PREPARED = "_Prepared";
    public const string AUGMENT_VERSIONS = "_AugmentVersions";
    public const string ASSOCIATED_FEATS = "_Associated Feats";
    public const string DAMAGE_DIE = "_DamageDie";

    /// <summary>
    /// ITEM_SET is spaced, while ITEM_SET_ID is underscored throughout with a leading underscore.
    /// BENEFITS here and BENEFIT further down differ only by the final s.
    /// </summary>
    public const string ITEM_SET = "Item Set";
    public const string ITEM_SET_ID = "_Item_Set_ID";
    public const string ITEM_SET_BENEFIT = "Item Set Benefit";
    public const string BENEFITS = "Benefits";
    public const string SET_ITEMS = "Set Items";
    public const string LORE = "Lore";

    public const string PIECE_COUNT = "Piece Count";
    public const string WEIGHT = "Weight";
    public const string WEIGHT_DISCOUNT = "Weight Discount";

    public const string GOLD = "Gold";
    public const string SILVER = "Silver";
    public const string COPPER = "Copper";
    public const string ITEM_SLOT = "Item Slot";
    public const string ADDITIONAL_SLOT = "Additional Slot";
    public const string ALTERNATE_SLOT = "_AlternateSlot";  // the other slot when double-enchanting (e.g. left hand and right hand gloves)
    public const string COMPONENT = "Component";
    public const string GRANTED_POWERS = "Granted Powers";
    public const string IS_ENCHANT = "_IsEnchant";
    public const string RELATED_ELEMENT = "_RelatedElement";

    public const string MONEY = "Money";
    public const string CARRIED_MONEY = "Carried Money";
    public const string STORED_MONEY = "Stored Money";
    public const string RESIDUUM = "Residuum";

    // internal attribute names for special item data elements
    public const string MAIN_HAND_WEAPON = "_INTERNAL_MainHandWeapon";      // data tag designating the primary weapon when a one-handed weapon is used two-handed
    public const string VERSATILE_TWO_HANDED = "_INTERNAL_VersatileUsedTwoHanded";  // data tag designating that a weapon is versatile (one-or-two-handed) and is being used two-handed
    public const string EQUIPPED_SYMBOL = "_INTERNAL_EquippedSymbol";               // data tag encoding the character used to indicate the item as equipped  

    /// <summary>
    /// CHECK, HEAVY and LIGHT are single common words. A Contains test for HEAVY matches any text
    /// holding "Heavy", whereas an equality test matches only the bare word.
    /// </summary>
    public const string ARMOR_BONUS = "Armor Bonus";
    public const string MIN_ENH_BONUS = "Minimum Enhancement Bonus";
    public const string CHECK = "Check";
    public const string HEAVY = "Heavy";
    public const string LIGHT = "Light";
    public const string ARMOR_TYPE = "Armor Type";
    public const string ARMOR_CATEGORY = "Armor Category";
    public const string ARMOR_PENALTY = "Armor Penalty";

    public const string GROUP = "Group";
    public const string RANGE = "Range";
    public const string DAMAGE = "Damage";
    public const string PROFICIENCY_BONUS = "Proficiency Bonus";
    public const string WEAPON_CATEGORY = "Weapon Category";
    public const string HANDS_REQUIRED = "Hands Required";
    public const string PROPERTIES = "Properties";
    public const string ADDITIONAL_PROFS = "Additional Proficiencies";
    public const string LARGE = "Large";
    public const string BASE_DAMAGE = "Base Damage";
    /// <summary>
    /// INCLUDE_IMPROVISED and SECONDARY_END start with an underscore, unlike the spaced weapon
    /// names around them. WEAPON_GROUP "Weapon Group" and GROUP "Group" are separate keys.
    /// </summary>
    public const string INCLUDE_IMPROVISED = "_IncludeImprovised";
    public const string WEAPON_GROUP = "Weapon Group";
    public const string SECONDARY_END = "_Secondary End";

    public const string MAGIC_ITEM_TYPE = "Magic Item Type";
    public const string ENHANCEMENT = "Enhancement";
    public const string PROPERTY = "Property";
    public const string UNIQUE = "Unique";
    /// <summary>
    /// MONSTER and RARITY carry a leading underscore, while the magic item names before them do
    /// not.
    /// </summary>
    public const string MONSTER = "_Monster";
    public const string RARITY = "_Rarity";

    /// <summary>
    /// INTERNAL_ONLY is "InternalOnly", with no space or underscore. It equals neither INTERNAL nor
    /// any "_INTERNAL_" name.
    /// </summary>
    public const string INTERNAL_ONLY = "InternalOnly";
    public const string CANNOT_BE_BOUGHT = "_CannotBeBought";

    /// <summary>
    /// WEAPON_EQUIV and ENCHANT_EQUIV have no leading underscore, but IMPLEMENT_EQUIV does.
    /// DRAGONSHARD_AUGMENT and DRAGONSHARD_AUGMENTS differ only by the final s. DOMAIN and DOMAINS
    /// below follow the same pattern.
    /// </summary>
    public const string WEAPON_EQUIV = "WeaponEquiv";
    public const string ENCHANT_EQUIV = "EnchantEquiv";
    public const string DRAGONSHARD_AUGMENT = "Dragonshard Augment";
    public const string DRAGONSHARD_AUGMENTS = "Dragonshard Augments";
    public const string IMPLEMENT_EQUIV = "_ImplementEquiv";
    public const string BACKGROUND = "Background";
    public const string CAMPAIGN = "Campaign";
    public const string BENEFIT = "Benefit";
    public const string COMMON_KNOWLEDGE = "Common Knowledge";
    public const string REGION_NAME = "Region Name";
    public const string ASSOCIATED_SKILLS = "Associated Skills";
    public const string ASSOCIATED_LANGUAGES = "Associated Languages";
    public const string DOMAIN = "Domain";
    public const string DOMAINS = "Domains";
    public const string EFFECT = "Effect";
    public const string TRIGGER = "Trigger";
    public const string BACKGROUND_CHOICE = "Background Choice";
    public const string IS_BENEFIT = "_IsBenefit";

    /// <summary>
    /// HALF_LEVEL is upper case with a hyphen, unlike LEVEL "Level", so neither matches the other
    /// by equality.
    /// </summary>
    public const string HALF_LEVEL = "HALF-LEVEL";

    public const string AVERAGE_WEIGHT = "Average Weight";
    public const string AVERAGE_HEIGHT = "Average Height";
    public const string SIZE = "Size";
    public const string VISION = "Vision";

    /// <summary>
    /// "$$CLASS" is not a substring of "$$MULTICLASS", because there the "$$" is followed by
    /// "MULTI". Replacing every CLASSNAMEVAR occurrence in a text therefore leaves
    /// MULTICLASSNAMEVAR tokens intact, whichever of the two is replaced first.
    /// </summary>
    public const string CLASSNAMEVAR         = "$$CLASS";
    public const string MULTICLASSNAMEVAR    = "$$MULTICLASS";

    // keywords
    public const string LEVEL = "Level";
    /// <summary>
    /// Keyword case varies: LEVEL, CATEGORY and ABILITY_SCORE are capitalised, while SCORE, NAME,
    /// NUMBER, TYPE, LEGALITY and ABILITY are lowercase. ABILITY_SCORES and ABILITYSCORES differ
    /// only by the space.
    /// </summary>
    public const string SCORE = "score";
    public const string NAME = "name";
    public const string NUMBER = "number";
    public const string TYPE = "type";
    public const string CATEGORY = "Category";
    public const string LEGALITY = "legality";
    public const string RULES_ELEMENT = "RulesElement";
    public const string ABILITY = "ability";
    public const string ABILITY_SCORE = "Ability Score";
    public const string ABILITY_SCORES = "Ability Scores";
    public const string ABILITYSCORES = "AbilityScores";
    public const string STAT = "Stat";
    public const string RULES_ELEMENT_TALLY = "RulesElementTally";
    public const string D20CHARACTER = "D20Character";
    public const string D20RULES = "D20Rules";
    

    // XML tags
    public const string GAME_SYSTEM = "game-system";
    /// <summary>
    /// Tag values are mostly lowercase and hyphenated when they have several words, as in
    /// "internal-id". USAGE and FIELD are capitalised exceptions.
    /// </summary>
    public const string ALIAS = "alias";
    public const string OPTIONAL = "optional";
    public const string MULTICLASS = "multiclass";
    public const string POWERSWAP = "powerswap";
    public const string RETRAIN = "retrain";
    public const string BONUSTYPE = "bonustype";
    public const string USAGE = "Usage";
    public const string FIELD = "Field";
    public const string NOTE = "note";
    public const string VALUE = "value";
    public const string RULES = "rules";
    public const string INTERNAL_ID = "internal-id";
   
    /// <summary>
    /// SHORT_DESC "short-desc" is distinct from SHORT_DESCRIPTION and CS_SHORT_DESCRIPTION. PREREQS
    /// "Prereqs" is distinct from PREREQUISITE and INTERNAL_PREREQS.
    /// </summary>
    public const string SHORT_DESC = "short-desc";
    public const string PREREQS = "Prereqs";

    public const string FLAVOR_TEXT = "Flavor";
    public const string SOURCE = "source";
    public const string AUTHOR = "author";
    public const string PRINT_PREREQS = "print-prereqs";
    public const string SPECIFIC = "specific";
    public const string PAGE_NUMBER = "page-number";
    /// <summary>
    /// DB_REVISION_DATE "_REVISION_DATE" and REVISION_DATE "revision-date" differ in case,
    /// separator and leading underscore.
    /// </summary>
    public const string DB_REVISION_DATE = "_REVISION_DATE";
    public const string REVISION_DATE = "revision-date";
    public const string DESCRIPTION = "Description";
    public const string CONDITION = "condition";
    public const string CONDITIONAL = "conditional";
    public const string REQUIRES = "requires";
    public const string WEARING = "wearing";
    /// <summary>
    /// "not-wearing" contains and ends with "wearing", so a Contains or EndsWith test for WEARING
    /// also matches NOT_WEARING. Only an equality test tells them apart.
    /// </summary>
    public const string NOT_WEARING = "not-wearing";
    public const string REPLACES = "replaces";

    /// <summary>
    /// LOOT, COUNT and EQUIP_COUNT follow the lowercase hyphenated tag style. GRANTER_NAME does
    /// too, but USEREDIT is camel case.
    /// </summary>
    public const string LOOT = "loot";
    public const string COUNT = "count";
    public const string EQUIP_COUNT = "equip-count";

    public const string USEREDIT = "UserEdit";
    public const string GRANTER_NAME = "granter-name";

    // constants
    public const string MULTICLASS_SNIPPET = "multiclass multiclass";

    /// <summary>
    /// ID holds only the three-character prefix "ID_", not a complete key. A StartsWith test
    /// against it matches every text that begins "ID_".
    /// </summary>
    public const string ID = "ID_";
    public const string TIER = "Tier";
    public const string FEAT = "Feat";
    public const string FEATS = "Feats";
    public const string POWER = "Power";
    public const string POWERS = "Powers";
    public const string SKILL = "Skill";
    public const string SKILL_USAGE = "Skill Usage";
    public const string SKILLS = "Skills";
    public const string SKILL_TRAINING = "Skill Training";
    public const string CLASS_BUILD = "Build";
    public const string CLASS_FEATURE = "Class Feature";
    /// <summary>
    /// The four COUNTS_AS values are camel case with no spaces, unlike the spaced element names
    /// around them.
    /// </summary>
    public const string COUNTS_AS_CLASS = "CountsAsClass";
    public const string COUNTS_AS_RACE = "CountsAsRace";
    public const string COUNTS_AS_PACT = "CountsAsPact";
    public const string COUNTS_AS_FEATURE = "CountsAsFeature";
    public const string RACE = "Race";
    public const string RACIAL_TRAIT = "Racial Trait";
    public const string RACE_ABILITY_BONUS = "Race Ability Bonus";
    public const string LANGUAGE = "Language";
    public const string DEITY = "Deity";
    public const string RITUAL = "Ritual";
    public const string RITUAL_SCROLL = "Ritual Scroll";
    public const string MAGIC_ITEM = "Magic Item";
    public const string EQUIPMENT = "Equipment";
    public const string INFORMATION = "Information";
    public const string FOCUS = "Focus";
    public const string COMPANION = "Companion";
    public const string FAMILIAR = "Familiar";
    public const string GOD_FRAGMENT = "God Fragment";
    public const string ARMOR = "Armor";
    public const string SHIELD = "Shield";
    public const string GEAR = "Gear";
    public const string WEAPON = "Weapon";
    public const string RING = "Ring";
    /// <summary>
    /// RING_SLOTS and RING differ by a whole word, so a prefix test on "Ring" matches both.
    /// </summary>
    public const string RING_SLOTS = "Ring Slots";
    public const string CLASS = "Class";
    public const string CONSTANT_BENEFITS = "Constant Benefits";
    public const string SECONDARY_SPEED = "Secondary Speed";
    public const string SENSES = "Senses";
    public const string CHARGE = "Charge";
    public const string COMBAT_ADVANTAGE = "Combat Advantage";
    public const string OPPORTUNITY_ATTACKS = "Opportunity Attacks";
    public const string QUIRKS = "Quirks";
    public const string COMPANION_POWER = "Companion Power";
    public const string FREE_RITUALS = "Free Rituals";

    /// <summary>
    /// CUR_PREDICATE is the shared prefix, and all nine CUR_ values below begin with "CUR_", so a
    /// prefix test on it matches each of them. Their suffixes are mixed: "Action Points" keeps its
    /// space, while "HitPoints" and "TempHP" do not.
    /// </summary>
    public const string CUR_PREDICATE = "CUR_";
    public const string CUR_ACTION_POINTS = "CUR_Action Points";
    public const string CUR_MILESTONES = "CUR_Milestones";
    public const string CUR_HP = "CUR_HitPoints";
    public const string CUR_TEMP_HP = "CUR_TempHP";
    public const string CUR_SURGES = "CUR_Surges";
    public const string CUR_SECWIND = "CUR_SecWind";
    /// <summary>
    /// The three death-save names differ only in their final digit. For example, "CUR_DeathSave"
    /// followed by 2 gives exactly CUR_DEATHSAVE2.
    /// </summary>
    public const string CUR_DEATHSAVE1 = "CUR_DeathSave1";
    public const string CUR_DEATHSAVE2 = "CUR_DeathSave2";
    public const string CUR_DEATHSAVE3 = "CUR_DeathSave3";

    /// <summary>
    /// USAGE_PREDICATE and USER_NOTE_PREDICATE end with an underscore, like CUR_PREDICATE. They
    /// part at their third letter, so neither is a prefix of the other. LAYOUT_DATA has no trailing
    /// underscore.
    /// </summary>
    public const string USAGE_PREDICATE = "USAGE_";
    public const string LAYOUT_DATA = "LAYOUT_DATA";
    public const string USER_NOTE_PREDICATE = "USER_NOTE_";
    /// <summary>
    /// EMPTY_TEXT_STRING holds twelve visible characters, so string.IsNullOrEmpty returns false for
    /// it, and it never equals string.Empty.
    /// </summary>
    public const string EMPTY_TEXT_STRING = "EMPTY_STRING";
    #endregion
  }
}
