using D20RulesEngine;

internal unsafe partial class Module1
{
    /// <summary>
    /// True when any of the three strings at +28, +32 and +36 has text; a null string counts as
    /// empty.
    /// </summary>
    internal static bool HasAnyText(SharedStatAdd* stat)
    {
        if ((GetText(((StringTableStr*)(((sbyte*)(stat)) + 28))) == null) || ((ushort*)(GetText(((StringTableStr*)(((sbyte*)(stat)) + 28)))))[0] == 0)
        {
            if ((GetText(((StringTableStr*)(((sbyte*)(stat)) + 32))) == null) || ((ushort*)(GetText(((StringTableStr*)(((sbyte*)(stat)) + 32)))))[0] == 0)
            {
                if ((GetText(((StringTableStr*)(((sbyte*)(stat)) + 36))) == null) || ((ushort*)(GetText(((StringTableStr*)(((sbyte*)(stat)) + 36)))))[0] == 0)
                {
                    return false;
                }
            }
        }
        return true;
    }

    internal static int GetSelectedIndex(D20Choice* choice)
    {
        return ((int*)(((sbyte*)(choice)) + 28))[0];
    }

    internal static void AdjustSelectedIndex(D20Choice* choice, int offset)
    {
        ((int*)(((sbyte*)(choice)) + 28))[0] = (((int*)(((sbyte*)(choice)) + 28))[0] + offset);
    }

    /// <summary>
    /// Category layout: element pointers at +0, per-entry flags at +256, entry count at +512, a
    /// number at +516, and two bools at +520 and +521. Flag bit 2 prefixes an entry with '!', and
    /// flag bit 1 joins it to the next entry with '|' instead of ','. useNames picks the text at
    /// element offset 52 rather than 56. Example: entries A (flag 1) and B, number 3, +521 set
    /// gives "A|B,3-3".
    /// </summary>
    internal static void AppendCategoryText(Category* category, GrowingString* result, bool useNames)
    {
        uint i;
        int entry;
        for (i = 0; (i < (uint)((int*)(((sbyte*)(category)) + 512))[0]); i = (i + 1))
        {
            if ((((int*)(((sbyte*)(category)) + 256))[i] & 2) != 0)
            {
                AppendChar(result, '!');
            }
            StringTableStr* text;
            if (useNames)
            {
                entry = (((int*)(((sbyte*)(category)) + 0))[i] + 52);
            }
            else
            {
                entry = (((int*)(((sbyte*)(category)) + 0))[i] + 56);
            }
            text = (StringTableStr*)entry;
            AppendText(result, GetText(text));
            // No separator goes after the last entry; the flag of the last entry is never used for
            // one.
            if ((i + 1) < (uint)((int*)(((sbyte*)(category)) + 512))[0])
            {
                if ((((int*)(((sbyte*)(category)) + 256))[i] & 1) != 0)
                {
                    AppendChar(result, '|');
                }
                else
                {
                    AppendChar(result, ',');
                }
            }
        }
        if (((int*)(((sbyte*)(category)) + 516))[0] != 0)
        {
            // The comma before the number is written only when entries precede it, so a
            // number-only category prints just "3".
            if ((uint)((int*)(((sbyte*)(category)) + 512))[0] > 0)
            {
                AppendChar(result, ',');
            }
            AppendNumber(result, ((int*)(((sbyte*)(category)) + 516))[0]);
            if (((bool*)(((sbyte*)(category)) + 520))[0])
            {
                AppendChar(result, '+');
            }
            if (((bool*)(((sbyte*)(category)) + 521))[0])
            {
                AppendChar(result, '-');
                AppendNumber(result, ((int*)(((sbyte*)(category)) + 516))[0]);
            }
        }
    }

    /// <summary>
    /// An element whose type equals the one stored at db+40 is not added as an entry. Its name text
    /// is parsed as a number into the count field at +516, and a later one overwrites an earlier
    /// one.
    /// </summary>
    internal static void AddElementToCategory(Category* category, RulesDB* db, RulesElement* elem, int flags)
    {
        if (((int*)(((sbyte*)(elem)) + 76))[0] == ((int*)(((sbyte*)(db)) + 40))[0])
        {
            ((int*)(((sbyte*)(category)) + 516))[0] = _wtoi(GetText(((StringTableStr*)(((sbyte*)(elem)) + 52))));
        }
        else
        {
            uint i;
            for (i = 0; (i < (uint)((int*)(((sbyte*)(category)) + 512))[0]); i = (i + 1))
            {
                // Duplicate elements are ignored, and the flags of the first insertion are kept.
                if ((((int*)(((sbyte*)(category)) + 0))[i] == ((int)(elem))))
                {
                    return;
                }
            }
            // The pointer array holds 256 / sizeof(int) = 64 entries, matching the flags array
            // that starts at +256. Further elements are silently dropped.
            if ((uint)((int*)(((sbyte*)(category)) + 512))[0] >= (256 / sizeof(int)))
            {
                return;
            }
            ((int*)(((sbyte*)(category)) + 0))[((int*)(((sbyte*)(category)) + 512))[0]] = ((int)(elem));
            ((int*)(((sbyte*)(category)) + 256))[((int*)(((sbyte*)(category)) + 512))[0]] = flags;
            ((int*)(((sbyte*)(category)) + 512))[0] = (((int*)(((sbyte*)(category)) + 512))[0] + 1);
        }
    }

    /// <summary>
    /// Splits src on commas and hands each item to AddCategoryItem with leading and trailing
    /// whitespace removed; 44 is ','. For example " a , b" yields "a" and "b". A trailing comma
    /// adds no empty item, but ",," passes an empty range.
    /// </summary>
    internal static void ParseCommaList(Category* category, StringTableStruct* table, RulesDB* db, char* src)
    {
        char* end;
        char* start;
        if ((src == null))
        {
            return;
        }
        while (true)
        {
            while (iswspace(((ushort)(src[0]))) != 0)
            {
                src = src + 1;
            }
            if ((((ushort)(src[0])) == 0))
            {
                break;
            }
            start = src;
            // The item ends at a comma or at the end of the string. end stays on the comma so it
            // is excluded from the item.
            while ((((ushort)(src[0])) != 0) && (((ushort)(src[0])) != 44))
            {
                src = src + 1;
            }
            end = src;
            if ((((ushort)(src[0])) == 44))
            {
                src = src + 1;
            }
            // Trims trailing whitespace, but never past start, so an all-blank item gives start ==
            // end.
            while ((end > start) && (iswspace(((ushort)(end[-1]))) != 0))
            {
                end = end - 1;
            }
            AddCategoryItem(category, table, db, start, end);
        }
    }

    internal static bool ContainsExactName(Category* category, char* name)
    {
        uint i;
        for (i = 0; (i < (uint)((int*)(((sbyte*)(category)) + 512))[0]); i = (i + 1))
        {
            if ((_wcsicmp(name, GetText(((StringTableStr*)((((int*)(((sbyte*)(category)) + 0))[i]) + 52)))) == 0))
            {
                return true;
            }
        }
        return false;
    }

    internal static bool ContainsNameFragment(Category* category, char* name)
    {
        uint i;
        for (i = 0; (i < (uint)((int*)(((sbyte*)(category)) + 512))[0]); i = (i + 1))
        {
            if ((stristr(GetText(((StringTableStr*)((((int*)(((sbyte*)(category)) + 0))[i]) + 52))), name) != null))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns true if any comma-separated item of hasList occurs inside list, ignoring case. Only
    /// leading whitespace of each item is skipped; trailing spaces before a comma stay part of the
    /// search text. An empty or all-blank hasList returns false.
    /// </summary>
    internal static bool ContainsAnyListItem(char* list, char* hasList)
    {
        char* comma;
        bool found;
        while (true)
        {
            while (iswspace(((ushort)(hasList[0]))) != 0)
            {
                hasList = hasList + 1;
            }
            if (((ushort)(hasList[0])) == 0)
            {
                break;
            }
            comma = wcschr(hasList, ',');
            if ((comma == null))
            {
                return stristr(list, hasList) != null;
            }
            // Ends the current item in place so stristr sees only that item. hasList must
            // therefore be writable. The comma is put back before any return, so the caller's
            // string comes back unchanged.
            comma[0] = '\0';
            found = stristr(list, hasList) != null;
            comma[0] = ',';
            if (found)
            {
                return true;
            }
            hasList = comma + 1;
        }
        return false;
    }

    internal static bool IsInCategory(RulesElement* elem, RulesElement* category)
    {
        uint i;
        if (((int)(elem) == ((int)(category))))
        {
            return true;
        }
        for (i = 0; (i < (uint)((int*)(((sbyte*)(elem)) + 628))[0]); i = (i + 1))
        {
            if ((((int*)(((sbyte*)(elem)) + 116))[i] == ((int)(category))))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The cheap type and pointer checks run first. The parent's rules element must be of the type
    /// stored at db+40, and the level must carry the flag for the element at character +2200.
    /// </summary>
    internal static bool IsLevelFeatureMatch(D20Workspace ws, CharElement* parent, CharLevel* level, RulesElement* elem, CategoryMatch* match)
    {
        RulesElement* parentElem;
        if (((int*)(((sbyte*)(elem)) + 76))[0] != ((int*)(((sbyte*)(ws.db)) + 44))[0])
        {
            return false;
        }
        if ((((int*)(((sbyte*)(ws.character)) + 2200))[0] == 0))
        {
            return false;
        }
        if (((parent == null) || (rules_element(parent) == null)))
        {
            return false;
        }
        parentElem = rules_element(parent);
        return (((int*)(((sbyte*)(parentElem)) + 76))[0] == ((int*)(((sbyte*)(ws.db)) + 40))[0])
            && HasCharLevelFlag(ws.character, (RulesElement*)((int*)(((sbyte*)(ws.character)) + 2200))[0], level)
            && IsFeatureAvailable(ws, elem)
            && MatchesCategory(match);
    }

    /// <summary>
    /// Requires both character fields at +2212 and +2216. The parent's rules element must be
    /// exactly the one at +2216.
    /// </summary>
    internal static bool IsSubFeatureMatch(D20Workspace ws, CharElement* parent, CharLevel* level, RulesElement* elem, CategoryMatch* match)
    {
        RulesElement* parentElem;
        if (((int*)(((sbyte*)(elem)) + 76))[0] != ((int*)(((sbyte*)(ws.db)) + 44))[0])
        {
            return false;
        }
        if (((((int*)(((sbyte*)(ws.character)) + 2212))[0] == 0) || (((int*)(((sbyte*)(ws.character)) + 2216))[0] == 0)))
        {
            return false;
        }
        if ((parent == null))
        {
            return false;
        }
        parentElem = rules_element(parent);
        return (((int)(parentElem)) == ((int*)(((sbyte*)(ws.character)) + 2216))[0])
            && HasCharLevelFlag(ws.character, (RulesElement*)((int*)(((sbyte*)(ws.character)) + 2212))[0], level)
            && IsFeatureAvailable(ws, elem);
    }

    internal static bool IsSpecialRulesElement(D20Workspace ws, RulesElement* elem)
    {
        if ((((int*)(((sbyte*)(elem)) + 76))[0] == ((int*)(((sbyte*)(ws.db)) + 76))[0]) || (((int*)(((sbyte*)(elem)) + 76))[0] == ((int*)(((sbyte*)(ws.db)) + 80))[0]))
        {
            if (((bool*)(((sbyte*)(elem)) + 45))[0])
            {
                return true;
            }
        }
        return false;
    }

    internal static bool IsActiveElement(D20Workspace ws, RulesElement* elem)
    {
        if (((bool*)(((sbyte*)(elem)) + 44))[0])
        {
            return true;
        }
        if (((bool*)(((sbyte*)(elem)) + 45))[0] && (((int*)(elem))[0] == ((int*)(((sbyte*)(ws.db)) + 12))[0]))
        {
            return true;
        }
        return false;
    }

    internal static bool MatchesElementName(D20Workspace ws, RulesElement* elem)
    {
        return MatchesName(ws, elem, GetText(((StringTableStr*)(((sbyte*)(elem)) + 52))));
    }

    /// <summary>
    /// Shifts stored selections by offset when they fall in the inclusive range start..end, for
    /// choices over this type database only. Example: start 3, end 5, offset -1 moves 4 to 3 and
    /// leaves 6 as it is. An unselected -1 is untouched whenever start is 0 or more.
    /// </summary>
    internal static void ShiftChoiceValues(D20Workspace ws, RulesTypeDB* db, int start, int end, int offset)
    {
        D20Choice* choice;
        for (choice = (D20Choice*)((int*)(((sbyte*)(ws.character)) + 556))[0]; choice != null; choice = (D20Choice*)((int*)(((sbyte*)(choice)) + 4))[0])
        {
            if (!(((int*)(((sbyte*)(choice)) + 20))[0] == ((int)(db))))
            {
                continue;
            }
            if (((GetSelectedIndex(choice) >= start) 
                        && (GetSelectedIndex(choice) <= end)))
            {
                AdjustSelectedIndex(choice, offset);
            }
        }
    }

    internal static void FreeRuleRecord(InternalRule* rule)
    {
        free(rule);
    }

    /// <summary>
    /// The element owns the buffers at +104 and +108; they are freed before the element memory they
    /// are read from.
    /// </summary>
    internal static void FreeRulesElement(RulesElement* elem)
    {
        if (((int*)(((sbyte*)(elem)) + 104))[0] != 0)
        {
            free(((void*)(((int*)(((sbyte*)(elem)) + 104))[0])));
        }
        if (((int*)(((sbyte*)(elem)) + 108))[0] != 0)
        {
            free(((void*)(((int*)(((sbyte*)(elem)) + 108))[0])));
        }
        FreeElementData(elem);
        free(elem);
    }

    /// <summary>
    /// Post-order: both children are read and freed before the node itself, since their pointers
    /// live inside it.
    /// </summary>
    internal static void FreeTypeTree(D20Type* type)
    {
        if (type == null)
        {
            return;
        }
        FreeTypeTree(((D20Type*)(((int*)(type))[0])));
        FreeTypeTree(((D20Type*)(((int*)(((sbyte*)(type)) + 4))[0])));
        free(type);
    }

    internal static void* ReleaseBlock(PrereqBlock* block, uint flags)
    {
        PrereqBlockNoOp(block);
        if (((flags & 1) != 0))
        {
            delete(block);
        }
        return block;
    }

    internal static void ResetTypeDatabase(RulesTypeDB* db)
    {
        uint i;
        for (i = 0; (i < (uint)((int*)(((sbyte*)(db)) + 16))[0]); i = (i + 1))
        {
            // A rebuild finds again at which levels the character holds each element.
            ((RulesElement**)((int*)(((sbyte*)(db)) + 8))[0])[i]->mLevelMask = 0;
        }
    }

    /// <summary>
    /// Resets each type database in the list, plus the separate one at +12 when present.
    /// </summary>
    internal static void ResetAllTypeDatabases(RulesDB* db)
    {
        RulesTypeDB* typeDb;
        for (typeDb = (RulesTypeDB*)((int*)(((sbyte*)(db)) + 8))[0]; typeDb != null; typeDb = (RulesTypeDB*)((int*)(typeDb))[0])
        {
            ResetTypeDatabase(typeDb);
        }
        if (((int*)(((sbyte*)(db)) + 12))[0] != 0)
        {
            ResetTypeDatabase(((RulesTypeDB*)(((int*)(((sbyte*)(db)) + 12))[0])));
        }
    }

    internal static InternalRule* CreateRuleRecord(D20Workspace ws)
    {
        // Zero-filled so every pointer and count starts empty; the field at +4 is then set to 9.
        InternalRule* rule = ((InternalRule*)(malloc(1736)));
        if ((rule != null))
        {
            memset(rule, 0, 1736);
            ((int*)(((sbyte*)(rule)) + 4))[0] = 9;
        }
        return rule;
    }

    internal static D20Type* FindTypeByName(D20Workspace ws, char* type)
    {
        return FindTypeByNameLength(ws, type, wcslen(type));
    }

    /// <summary>
    /// Pushes the element onto the front of the table entry's chain. The old head must be saved
    /// into the element before the entry is overwritten, or the rest of the chain is lost.
    /// </summary>
    internal static void LinkElementToTable(D20Workspace ws, RulesElement* elem)
    {
        StringTableEntryStruct* entry;
        entry = GetTableEntry(((StringTableStr*)(((sbyte*)(elem)) + 52)));
        ((int*)(((sbyte*)(elem)) + 8))[0] = ((int*)(((sbyte*)(entry)) + 8))[0];
        ((int*)(((sbyte*)(entry)) + 8))[0] = ((int)(elem));
    }

    internal static bool IsTableValid(StringTableStruct* table, RulesDB* db)
    {
        return true;
    }

    internal static long GetCurrentTime(long* timer)
    {
        long now = _time64(timer);
        return now;
    }

    /// <summary>
    /// Matches either name field (+52 or +56) and only elements that pass HasCharLevelFlag. A null
    /// type matches any type. Returns the first match in list order.
    /// </summary>
    internal static CharElement* FindCharElementByName(D20Character* character, StringTableStruct* table, StringTableStr* table_name, D20Type* type)
    {
        if ((GetText(table_name) == null))
        {
            return null;
        }
        RulesElement* rulesElem;
        for (CharElement* chelem = (CharElement*)((int*)(((sbyte*)(character)) + 28))[0]; chelem != null; chelem = (CharElement*)((int*)(((sbyte*)(chelem)) + 4))[0])
        {
            rulesElem = rules_element(chelem);
            if (!((rulesElem != null) && HasCharLevelFlag(character, rulesElem, null)))
            {
                continue;
            }
            if (StringsEqual(((StringTableStr*)(((sbyte*)(rulesElem)) + 52)), table_name) || StringsEqual(((StringTableStr*)(((sbyte*)(rulesElem)) + 56)), table_name))
            {
                if (((type == null) || (((int*)(((sbyte*)(rulesElem)) + 76))[0] == ((int)(type)))))
                {
                    return chelem;
                }
            }
        }
        return null;
    }

    internal static RulesElementMod* FindElementModifier(D20Character* character, RulesElement* elem, StringTableStr* field)
    {
        if (character != null)
        {
            RulesElementMod* mod;
            for (mod = (RulesElementMod*)((int*)(((sbyte*)(character)) + 576))[0]; mod != null; mod = (RulesElementMod*)((int*)(mod))[0])
            {
                if ((((int*)(((sbyte*)(mod)) + 4))[0] == ((int)(elem))) 
                            && StringsEqual(((StringTableStr*)(((sbyte*)(mod)) + 8)), field))
                {
                    return mod;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Letters and apostrophes (39) make up one word, but a word must start with a letter. A
    /// non-letter start counts as a one-character token so callers still advance. Example: "can't
    /// go" gives 5. An empty string gives 0.
    /// </summary>
    internal static uint GetIdentifierLength(char* start)
    {
        char* end;
        if ((((ushort)(start[0])) == 0))
        {
            return 0;
        }
        if ((iswalpha(((ushort)(start[0]))) == 0))
        {
            return 1;
        }
        for (end = start; ((((ushort)(end[0])) != 0) 
                        && (iswalpha(((ushort)(end[0]))) != 0)) 
                        || (((ushort)(end[0])) == 39); end = end + 1)
        {
        }
        return ((uint)(end - start));
    }

    /// <summary>
    /// The length is compared first so a name that is only a prefix of start cannot match. The
    /// comparison ignores case. Returns -1 when nothing matches.
    /// </summary>
    internal static int FindAbilityIndex(AbilityBlock* abilities, char* start, uint len)
    {
        uint i;
        for (i = 0; (i < (uint)((int*)(abilities))[0]); i = (i + 1))
        {
            if ((wcslen((char*)((int*)(((sbyte*)(abilities)) + 260))[i]) == len) 
                        && (_wcsnicmp((char*)((int*)(((sbyte*)(abilities)) + 260))[i], start, len) == 0))
            {
                return ((int)(i));
            }
        }
        return -1;
    }

    internal static void UpdateChoiceElement(D20Choice* choice, D20Workspace ws, RulesElement* elem)
    {
        if (((bool*)(((sbyte*)(choice)) + 24))[0])
        {
            SetChoiceElement(choice, ws, elem);
            SetCharRulesElement((CharElement*)((int*)(((sbyte*)(choice)) + 596))[0], GetChoiceElement(choice));
        }
        else
        {
            if ((elem == null))
            {
                UpdateChoiceElement(choice, ws, -1);
            }
            else
            {
                UpdateChoiceElement(choice, ws, ((int*)(((sbyte*)(elem)) + 4))[0]);
            }
        }
    }

    /// <summary>
    /// -1 marks no selection. It and the element must be set before ResetChoice and RefreshChoice
    /// read them.
    /// </summary>
    internal static void InitializeChoice(D20Choice* choice, D20Workspace ws, RulesElement* elem)
    {
        ((int*)(((sbyte*)(choice)) + 28))[0] = -1;
        ((int*)(((sbyte*)(choice)) + 32))[0] = ((int)(elem));
        ResetChoice(choice);
        RefreshChoice(choice, ws);
    }

    internal static string StripTitlePrefix(string originalTitle)
    {
        return originalTitle.Substring(5);
    }

    internal static void AddUserEditNotes(D20Workspace ws)
    {
        string text = null;
        string value;
        string statName = null;
        uint levelNumber;
        CharLevel* level;
        uint index;
        string comment = null;
        value = null;
        // Walks levels from 1 and stops at the first missing level, so later levels after a gap
        // are not read.
        for (levelNumber = 1; (levelNumber <= 30); levelNumber = (levelNumber + 1))
        {
            level = ws.GetLevel(levelNumber);
            if ((level == null))
            {
                break;
            }
            for (index = 0; (index < ws.UserEditCount(level)); index = (index + 1))
            {
                comment = ws.GetUserEditComment(level, index);
                if (string.IsNullOrEmpty(comment))
                {
                    comment = "<unlabeled>";
                }
                text = "UserEdit";
                if (ws.GetStatUserEdit(level, index, ref value, ref statName))
                {
                    text = "";
                    // Values without a sign get '+', so "2" and "Strength" become "+2 Strength".
                    if ((value[0] != '+') && (value[0] != '-'))
                    {
                        text = "+";
                    }
                    text = ((text) + ((value) + " " + (statName)));
                }
                ws.characterNotes.Add(new CharacterNote("Stat Notes", text, comment));
            }
        }
    }

    internal static void AddHouseRuleNotes(D20Workspace ws)
    {
        CharElement* chelem = null;
        RulesElement* rulesElem;
        while (true)
        {
            chelem = ws.IterateCharElements(chelem, (D20Type*)0);
            if ((chelem == null))
            {
                break;
            }
            rulesElem = ws.CharToRulesElement(chelem);
            if ((rulesElem == null))
            {
                continue;
            }
            if (!ws.RulesElementCustom(rulesElem))
            {
                continue;
            }
            ws.characterNotes.Add(new CharacterNote("House Rules", ws.RulesElementName(rulesElem), ws.RulesElementDescription(rulesElem)));
        }
    }

    internal static void AddItemNotes(D20Workspace ws)
    {
        string note = null;
        CharLoot* loot = null;
        while (true)
        {
            loot = ws.IterateCharLoot(loot);
            if ((loot == null))
            {
                break;
            }
            // Items with a count below 1 are left out even if they have a note.
            if ((ws.CharLootCount(loot) < 1))
            {
                continue;
            }
            note = ws.CharLootNote(loot);
            if (string.IsNullOrEmpty(note))
            {
                continue;
            }
            ws.characterNotes.Add(new CharacterNote("Item Notes", ws.CharLootName(loot), note));
        }
    }

    internal static bool IsChannelDivinity(string text)
    {
        return text.ToLower().Contains("channel divinity");
    }

    internal static D20Choice* FindChoiceByName(D20Character* character, StringTableStruct* table, StringTableStr* name)
    {
        for (D20Choice* choice = (D20Choice*)((int*)(((sbyte*)(character)) + 556))[0]; choice != null; choice = (D20Choice*)((int*)(((sbyte*)(choice)) + 4))[0])
        {
            if (StringsEqual((StringTableStr*)(((int*)(((sbyte*)(choice)) + 600))[0] + 12), name))
            {
                return choice;
            }
        }
        return null;
    }

    /// <summary>
    /// A zero bound means unbounded, so min 0 and max 0 allow levels 1 to 30. Both bounds are
    /// inclusive.
    /// </summary>
    internal static bool IsLevelInRange(int minLevel, int maxLevel, int actualLevel)
    {
        if ((minLevel == 0))
        {
            minLevel = 1;
        }
        if ((maxLevel == 0))
        {
            maxLevel = 30;
        }
        return ((actualLevel >= minLevel) && (actualLevel <= maxLevel));
    }

    /// <summary>
    /// Accepts "Type" or "Type:Category". Example: "Feat:Combat" with len 11 gives a type length of
    /// 4 and a category of 6 characters. A colon at or beyond len is treated as absent. Fails if
    /// the category text or the type is not found.
    /// </summary>
    internal static bool TryParseTypeWithCategory(D20Workspace ws, char* str, uint len, D20Type** type, char** category)
    {
        char* colon;
        uint typeLen;
        category[0] = null;
        colon = wcschr(str, ':');
        if ((colon != null))
        {
            typeLen = ((uint)(colon - str));
            if ((typeLen < len))
            {
                category[0] = GetEntryTextWithLength(ws.table, colon + 1, ((len - typeLen) - 1));
                if (category[0] == null)
                {
                    return false;
                }
                len = typeLen;
            }
        }
        type[0] = FindTypeByNameLength(ws, str, len);
        if (type[0] == null)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Strings go through CopyTableString while plain fields are copied one by one. dest is
    /// returned so calls can be chained.
    /// </summary>
    internal static SharedStatAdd* CopyStatAddition(SharedStatAdd* dest, SharedStatAdd* src)
    {
        CopyTableString(((StringTableStr*)(dest)), ((StringTableStr*)(src)));
        CopyTableString(((StringTableStr*)(((sbyte*)(dest)) + 4)), ((StringTableStr*)(((sbyte*)(src)) + 4)));
        ((bool*)(((sbyte*)(dest)) + 8))[0] = ((bool*)(((sbyte*)(src)) + 8))[0];
        ((bool*)(((sbyte*)(dest)) + 9))[0] = ((bool*)(((sbyte*)(src)) + 9))[0];
        ((bool*)(((sbyte*)(dest)) + 10))[0] = ((bool*)(((sbyte*)(src)) + 10))[0];
        CopyTableString(((StringTableStr*)(((sbyte*)(dest)) + 12)), ((StringTableStr*)(((sbyte*)(src)) + 12)));
        ((int*)(((sbyte*)(dest)) + 16))[0] = ((int*)(((sbyte*)(src)) + 16))[0];
        CopyTableString(((StringTableStr*)(((sbyte*)(dest)) + 20)), ((StringTableStr*)(((sbyte*)(src)) + 20)));
        ((bool*)(((sbyte*)(dest)) + 24))[0] = ((bool*)(((sbyte*)(src)) + 24))[0];
        ((bool*)(((sbyte*)(dest)) + 25))[0] = ((bool*)(((sbyte*)(src)) + 25))[0];
        ((bool*)(((sbyte*)(dest)) + 26))[0] = ((bool*)(((sbyte*)(src)) + 26))[0];
        CopyTableString(((StringTableStr*)(((sbyte*)(dest)) + 28)), ((StringTableStr*)(((sbyte*)(src)) + 28)));
        CopyTableString(((StringTableStr*)(((sbyte*)(dest)) + 32)), ((StringTableStr*)(((sbyte*)(src)) + 32)));
        CopyTableString(((StringTableStr*)(((sbyte*)(dest)) + 36)), ((StringTableStr*)(((sbyte*)(src)) + 36)));
        return dest;
    }

    /// <summary>
    /// The parent is nuked before its children. Children with no rules element are skipped together
    /// with their whole subtree.
    /// </summary>
    internal static void NukeElementTree(D20Character* character, CharElement* chelem, CharElement* nuker)
    {
        CharElement* child;
        NukeElement(character, chelem, nuker);
        for (child = (CharElement*)((int*)(((sbyte*)(chelem)) + 52))[0]; child != null; child = (CharElement*)((int*)(child))[0])
        {
            if ((rules_element(child) == null))
            {
                continue;
            }
            NukeElementTree(character, child, nuker);
        }
    }

    internal static bool ApplyCharacterElement(D20Workspace ws, CharElement* chelem)
    {
        PrepareElement(ws, chelem);
        return ApplyElementAtLevel(ws, chelem, (CharLevel*)((int*)(((sbyte*)(chelem)) + 36))[0], true);
    }

    internal static bool ApplyLevelToElement(D20Workspace ws, CharElement* chelem, CharLevel* level, InternalRule* rule)
    {
        int levelNumber;
        CharLevel* target;
        // The element is deferred when the rule's minimum level is above this level. It is
        // attached to the later level and prepended, and true is returned without applying it. If
        // that level does not exist yet, the element stays unplaced and true is still returned.
        if ((((uint)(((int*)(((sbyte*)(rule)) + 596))[0])) > ((uint)(((int*)(((sbyte*)(level)) + 12))[0]))))
        {
            levelNumber = ((int*)(((sbyte*)(rule)) + 596))[0];
            target = FindCharLevelByNumber(ws.character, levelNumber);
            if ((target != null))
            {
                ((int*)(((sbyte*)(chelem)) + 36))[0] = ((int)(target));
                PrependCharElement(ws, chelem);
            }
            return true;
        }
        ((int*)(((sbyte*)(chelem)) + 36))[0] = ((int)(level));
        return ApplyCharacterElement(ws, chelem);
    }

    internal static void SetElementLevel(D20Workspace ws, CharElement* chelem, CharLevel* level, InternalRule* rule)
    {
        // Moves the element to a later level when the rule's minimum level (+596) is above the
        // given level, or when the rule asks for the latest level (+1730). In that case the latest
        // level is capped by +600 when +600 is nonzero, but never goes below the minimum. Example:
        // min 3, cap 10, latest 12 gives level 10. If that level does not exist, the given level
        // is kept.
        if ((((uint)(((int*)(((sbyte*)(rule)) + 596))[0])) > ((uint)(((int*)(((sbyte*)(level)) + 12))[0]))) || ((bool*)(((sbyte*)(rule)) + 1730))[0])
        {
            int levelNumber;
            CharLevel* target;
            int latest;
            levelNumber = ((int*)(((sbyte*)(rule)) + 596))[0];
            if (((bool*)(((sbyte*)(rule)) + 1730))[0])
            {
                latest = ((int*)(((sbyte*)(ws.LatestLevel())) + 12))[0];
                if ((((int*)(((sbyte*)(rule)) + 600))[0] != 0) && (latest > ((int*)(((sbyte*)(rule)) + 600))[0]))
                {
                    latest = ((int*)(((sbyte*)(rule)) + 600))[0];
                }
                if ((latest > levelNumber))
                {
                    levelNumber = latest;
                }
            }
            target = FindCharLevelByNumber(ws.character, levelNumber);
            if ((target != null))
            {
                level = target;
            }
        }
        ((int*)(((sbyte*)(chelem)) + 36))[0] = ((int)(level));
    }

    /// <summary>
    /// Only skeleton adds fill in level bounds and the rules element. A failed stat condition still
    /// counts as success; the element is added but not applied.
    /// </summary>
    internal static bool TryAddSkeletonElement(D20Workspace ws, CharElement* me, RulesElement* elem, CharElement*** child, CharLevel* level, InternalRule* rule, bool skeleton)
    {
        CharElement* added = AddChildElement(ws.character, me, child, RulestextOption.RULESTEXT_RIGHTNOW);
        if ((added == null))
        {
            return false;
        }
        if (skeleton)
        {
            ((int*)(((sbyte*)(added)) + 40))[0] = ((int*)(((sbyte*)(rule)) + 596))[0];
            ((int*)(((sbyte*)(added)) + 44))[0] = ((int*)(((sbyte*)(rule)) + 600))[0];
            SetCharRulesElement(added, elem);
            if (MeetsStatCondition(((SharedStatAdd*)(((sbyte*)(rule)) + 556)), ws, me, level))
            {
                if (!ApplyLevelToElement(ws, added, level, rule))
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Follows the chain of replacement choices: each choice that replaces orig's element and has a
    /// selection is followed in turn. The last one in the chain is returned, or orig if none
    /// replaces it.
    /// </summary>
    internal static D20Choice* FindReplacementChoice(D20Workspace ws, D20Choice* orig)
    {
        CharElement* origElem = (CharElement*)((int*)(((sbyte*)(orig)) + 596))[0];
        RulesElement* selected;
        D20Choice* choice = null;
        CharElement* replaced;
        while (true)
        {
            choice = ws.IterateReplaceChoices(choice);
            if ((choice == null))
            {
                break;
            }
            replaced = (CharElement*)((int*)(((sbyte*)(choice)) + 56))[0];
            selected = GetChoiceElement(choice);
            if ((origElem == replaced) && (selected != null))
            {
                return FindReplacementChoice(ws, choice);
            }
        }
        return orig;
    }

    internal static bool TryAddChoiceElement(D20Workspace ws, CharElement* elem, CharLevel* level, CharElement*** child, InternalRule* rule, bool skeleton)
    {
        D20Choice* memory;
        D20Choice* choice;
        bool constructed;
        CharElement* added = AddChildElement(ws.character, elem, child, RulestextOption.RULESTEXT_APPLYLATER);
        if ((added == null))
        {
            return false;
        }
        if (!skeleton)
        {
            return true;
        }
        ((int*)(((sbyte*)(added)) + 40))[0] = ((int*)(((sbyte*)(rule)) + 596))[0];
        ((int*)(((sbyte*)(added)) + 44))[0] = ((int*)(((sbyte*)(rule)) + 600))[0];
        // A choice already attached at +60 is reused; only a missing one is created.
        if ((((int*)(((sbyte*)(added)) + 60))[0] == 0))
        {
            memory = (D20Choice*)@new(604);
            constructed = false;
            // If InitD20Choice throws, constructed stays false and the raw block is released, so a
            // partly built choice is never stored.
            try
            {
                if ((memory != null))
                {
                    bool flagged;
                    // The choice is flagged when either rule bool at +1704 or at +1728 is set.
                    if ((!((bool*)(((sbyte*)(rule)) + 1704))[0]) && (!((bool*)(((sbyte*)(rule)) + 1728))[0]))
                    {
                        flagged = false;
                    }
                    else
                    {
                        flagged = true;
                    }
                    choice = InitD20Choice(memory, ws.character, added, elem, rule, flagged);
                    InitializeChoice(choice, ws, null);
                }
                else
                {
                    choice = null;
                }
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    delete(memory);
                }
            }
            ((int*)(((sbyte*)(added)) + 60))[0] = ((int)(choice));
            if ((choice == null))
            {
                return false;
            }
        }
        // Named choices not yet tied to this character are only moved to their minimum level and
        // not applied here. Returning true keeps them as pending.
        if (HasPrimaryName(rule) && !IsChoiceForCharacter((D20Choice*)((int*)(((sbyte*)(added)) + 60))[0], ws.character))
        {
            if ((((uint)(((int*)(((sbyte*)(rule)) + 596))[0])) > ((uint)(((int*)(((sbyte*)(level)) + 12))[0]))))
            {
                level = FindCharLevelByNumber(ws.character, ((int*)(((sbyte*)(rule)) + 596))[0]);
                if ((level != null))
                {
                    ((int*)(((sbyte*)(added)) + 36))[0] = ((int)(level));
                }
            }
            return true;
        }
        return ApplyLevelToElement(ws, added, level, rule);
    }

    // Rules database: element lookup, categories

    internal static RulesElement* FindRulesElement(D20Workspace ws, char* name, D20Type* type)
    {
        if (name == null)
        {
            return null;
        }
        StringTableStr key;
        AssignStringRef(&key, name, ws.table);
        return FindElementInDatabase(ws.db, &key, type);
    }

    internal static D20Type* FindTypeByNameLength(D20Workspace ws, char* type, uint len)
    {
        return FindTypeInTree(ws.db, type, len, false);
    }

    /// <summary>
    /// A custom element of that name and type is reused; a new one goes at the end of the type's
    /// element database, flagged custom (+45), with the description and an URL specific.
    /// </summary>
    internal static RulesElement* FindRulesElementCustom(D20Workspace ws, char* name, D20Type* type, char* desc, char* url)
    {
        RulesElement* elem;
        StringTableStr key;
        AssignStringRef(&key, name, ws.table);
        for (elem = (RulesElement*)((int*)(((sbyte*)(GetTableEntry(&key))) + 8))[0]; elem != null; elem = (RulesElement*)((int*)(((sbyte*)(elem)) + 8))[0])
        {
            if (((bool*)(((sbyte*)(elem)) + 45))[0] && ((int*)(((sbyte*)(elem)) + 76))[0] == ((int)(type)))
            {
                return elem;
            }
        }
        elem = CreateRulesElement(ws.table, ws.db, (RulesTypeDB*)((int*)(((sbyte*)(type)) + 16))[0], type, name);
        ((bool*)(((sbyte*)(elem)) + 45))[0] = true;
        AssignStringRef(((StringTableStr*)(((sbyte*)(elem)) + 68)), desc, ws.table);
        if (url != null)
        {
            fixed (char* field = RULE.URL)
            {
                AddSpecific(ws.table, elem, field, url);
            }
        }
        return elem;
    }

    /// <summary>
    /// Frees every type database, the type tree, and the database itself.
    /// </summary>
    internal static void DatabaseDelete(D20Workspace ws, RulesDB* db)
    {
        RulesTypeDB* next;
        for (RulesTypeDB* typeDb = (RulesTypeDB*)((int*)(((sbyte*)(db)) + 8))[0]; typeDb != null; typeDb = next)
        {
            next = (RulesTypeDB*)((int*)(typeDb))[0];
            FreeTypeDatabase(typeDb);
        }
        FreeTypeTree((D20Type*)((int*)(((sbyte*)(db)) + 16))[0]);
        free(db);
    }

    /// <summary>
    /// Frees the database's elements, their array, its type's name and the database.
    /// </summary>
    internal static void FreeTypeDatabase(RulesTypeDB* typeDb)
    {
        for (int i = 0; (i < ((int*)(((sbyte*)(typeDb)) + 16))[0]); i = (i + 1))
        {
            FreeRulesElement(((RulesElement**)((int*)(((sbyte*)(typeDb)) + 8))[0])[i]);
        }
        free(((void*)(((int*)(((sbyte*)(typeDb)) + 8))[0])));
        if (((int*)(((sbyte*)(typeDb)) + 4))[0] != 0)
        {
            free(((void*)(((int*)(((sbyte*)(((int*)(((sbyte*)(typeDb)) + 4))[0])) + 8))[0])));
        }
        free(typeDb);
    }

    internal static string DescriptionText(D20Workspace ws, char* text)
    {
        return text == null ? "" : new string(text);
    }

    /// <summary>
    /// An element is internal when one of its sources is the source named Internal.
    /// </summary>
    internal static bool IsInternalRulesElement(RulesElement* elem)
    {
        for (int i = 0; (i < ((int*)(((sbyte*)(elem)) + 40))[0]); i = (i + 1))
        {
            if (GetStringValue((StringTableStr*)(((int*)(((sbyte*)(elem)) + 12))[i] + 52)) == RULE.INTERNAL)
            {
                return true;
            }
        }
        return false;
    }

    internal static bool RulesElementIsAParagonPath(RulesDB* db, RulesElement* elem)
    {
        return ((int*)(((sbyte*)(elem)) + 76))[0] == ((int*)(((sbyte*)(db)) + 124))[0];
    }

    internal static bool RulesElementIsAEpicDestiny(RulesDB* db, RulesElement* elem)
    {
        return ((int*)(((sbyte*)(elem)) + 76))[0] == ((int*)(((sbyte*)(db)) + 128))[0];
    }

    /// <summary>
    /// An element the campaign restricts (+640) is never usable. Otherwise, with all content
    /// allowed or no entitlements set, every element is; with entitlements, an element needs one
    /// of its sources among them, and an element without sources passes.
    /// </summary>
    internal static bool IsElementUsable(D20Workspace ws, RulesElement* elem)
    {
        if ((elem == null) || ((bool*)(((sbyte*)(elem)) + 640))[0])
        {
            return false;
        }
        if (ws.UseAllContent || (ws.entitlements == null) || (((int*)(((sbyte*)(elem)) + 40))[0] == 0))
        {
            return true;
        }
        for (int i = 0; (i < ((int*)(((sbyte*)(elem)) + 40))[0]); i = (i + 1))
        {
            for (RulesElement** source = ws.entitlements; source[0] != null; source = source + 1)
            {
                if (((int)(source[0])) == ((int*)(((sbyte*)(elem)) + 12))[i])
                {
                    return true;
                }
            }
        }
        return false;
    }

    internal static StringTableStr* GetElementName(StringTableStr* c, D20Workspace ws, RulesElement* elem)
    {
        return AssignStringRef(c, ((StringTableStr*)(((sbyte*)(elem)) + 52)));
    }

    /// <summary>
    /// The name matches the element's name, internal id or alias, ignoring case.
    /// </summary>
    internal static bool MatchesName(D20Workspace ws, RulesElement* elem, char* name)
    {
        if (name == null)
        {
            return false;
        }
        for (int offset = 52; (offset <= 64); offset = (offset + 4))
        {
            if ((offset != 60) && (GetText(((StringTableStr*)(((sbyte*)(elem)) + offset))) != null) && (_wcsicmp(name, GetText(((StringTableStr*)(((sbyte*)(elem)) + offset)))) == 0))
            {
                return true;
            }
        }
        return false;
    }

    internal static void FreePrereqTree(Prereq* prereq)
    {
        if (prereq != null)
        {
            FreePrereqTree((Prereq*)((int*)(((sbyte*)(prereq)) + 4))[0]);
            FreePrereqTree((Prereq*)((int*)(((sbyte*)(prereq)) + 8))[0]);
            free(prereq);
        }
    }

    /// <summary>
    /// Frees the element's internal rules and its parsed prerequisites; the element itself stays.
    /// </summary>
    internal static void FreeElementData(RulesElement* elem)
    {
        InternalRule* rule = (InternalRule*)((int*)(((sbyte*)(elem)) + 96))[0];
        while (rule != null)
        {
            InternalRule* next = (InternalRule*)((int*)(rule))[0];
            FreeRuleRecord(rule);
            rule = next;
        }
        ((int*)(((sbyte*)(elem)) + 96))[0] = 0;
        FreePrereqTree((Prereq*)((int*)(((sbyte*)(elem)) + 80))[0]);
        ((int*)(((sbyte*)(elem)) + 80))[0] = 0;
    }

    /// <summary>
    /// Takes the element out of the chain of its name's table entry, so look-ups by name no longer
    /// find it.
    /// </summary>
    internal static void UnlinkRuleElement(D20Workspace ws, RulesElement* elem)
    {
        int* link = (int*)(((sbyte*)(GetTableEntry(((StringTableStr*)(((sbyte*)(elem)) + 52))))) + 8);
        while (link[0] != 0)
        {
            if (link[0] == ((int)(elem)))
            {
                link[0] = ((int*)(((sbyte*)(elem)) + 8))[0];
                return;
            }
            link = (int*)(((sbyte*)(link[0])) + 8);
        }
    }

    internal static void NukeElement(D20Character* character, CharElement* chelem, CharElement* nuker)
    {
        // A lost element stops counting from the nuker's level on: it is not active, and its level
        // bits from that level are cleared. It stays listed for the levels before.
        chelem->mActive = false;
        if ((chelem->mRules != null) && (nuker != null) && (nuker->mOwnerLevel != null))
        {
            for (int level = nuker->mOwnerLevel->mLevelNum; (level < 32); level = (level + 1))
            {
                ClearRulesElementLevelFlag(chelem->mRules, (uint)level);
            }
        }
    }

    /// <summary>
    /// One item of a category list: a leading '!' sets flag 2, and parts joined by '|' are added
    /// with flag 1 on all but the last. Each part is an element's name, id or alias; a text that
    /// names no element becomes an element of type Category (db+52).
    /// </summary>
    internal static void AddCategoryItem(Category* category, StringTableStruct* table, RulesDB* db, char* start, char* end)
    {
        int flags = 0;
        if ((start < end) && (((ushort)(start[0])) == 33))
        {
            flags = 2;
            start = start + 1;
        }
        while (start < end)
        {
            char* bar = start;
            while ((bar < end) && (((ushort)(bar[0])) != 124))
            {
                bar = bar + 1;
            }
            char* last = bar;
            while ((last > start) && (iswspace(((ushort)(last[-1]))) != 0))
            {
                last = last - 1;
            }
            while ((start < last) && (iswspace(((ushort)(start[0]))) != 0))
            {
                start = start + 1;
            }
            if (start < last)
            {
                StringTableStr key;
                AssignStringRef(&key, start, ((uint)(last - start)), table);
                RulesElement* elem = FindElementInDatabase(db, &key, null);
                if (elem == null)
                {
                    D20Type* type = (D20Type*)((int*)(((sbyte*)(db)) + 52))[0];
                    elem = CreateRulesElement(table, db, (RulesTypeDB*)((int*)(((sbyte*)(type)) + 16))[0], type, GetText(&key));
                    AssignStringRef(((StringTableStr*)(((sbyte*)(elem)) + 56)), &key);
                }
                AddElementToCategory(category, db, elem, (bar < end) ? (flags | 1) : flags);
            }
            start = bar + 1;
        }
    }

    /// <summary>
    /// A match with no category and no number accepts everything; otherwise it holds only once
    /// its category has been found real.
    /// </summary>
    internal static bool MatchesCategory(CategoryMatch* match)
    {
        return ((match->mValidCat.mCatLen == 0) && (match->mValidCat.mLevelNumber == 0)) || (match->mRealMatch != 0);
    }

    /// <summary>
    /// Parses a category list into the match; the match is real when the list names anything.
    /// </summary>
    internal static void InitializeCategoryMatch(CategoryMatch* match, StringTableStruct* table, RulesDB* db, char* text)
    {
        ResetCategoryMatch(match);
        InitializeCategory(&match->mValidCat, table, db, text);
        match->mRealMatch = (sbyte)(((match->mValidCat.mCatLen != 0) || (match->mValidCat.mLevelNumber != 0)) ? 1 : 0);
    }

    // Character, ability scores, levels and history

    internal static D20Character* CharacterCreate(D20Workspace ws)
    {
        // The ability names are those of the database's Ability Score elements, in load order, and
        // the first level and the grab-bag element exist from the start.
        D20Character* character = (D20Character*)calloc(1, 2976);
        if (character == null)
        {
            return null;
        }
        int count = 0;
        for (RulesElement* score = ws.IterateRulesElements(null, ws.StockTypeAbilityScore()); (score != null) && (count < 64); score = ws.IterateRulesElements(score, ws.StockTypeAbilityScore()))
        {
            ((int*)(((sbyte*)(character)) + 300))[count] = ((int)(GetText(((StringTableStr*)(((sbyte*)(score)) + 52)))));
            count = count + 1;
        }
        ((int*)(((sbyte*)(character)) + 40))[0] = count;
        character->mGrabbagElement = CreatePrivateElement(ws, character);
        character->mCharLevels = CreateCharLevel(ws, character, 1, ws.FindRulesElement("1", ws.StockTypeLevel()));
        return character;
    }

    internal static void CharacterDelete(D20Workspace ws, D20Character* character)
    {
        if (character == null)
        {
            return;
        }
        CharLevel* level = character->mCharLevels;
        while (level != null)
        {
            CharLevel* next = level->mNextLevel;
            DestroyCharLevel(level, 1u);
            level = next;
        }
        FreeRulesElement(rules_element(character->mGrabbagElement));
        DestroyCharElement(character->mGrabbagElement, 1u);
        while (character->loot.head != null)
        {
            DeleteLootElement(character, character->loot.head);
        }
        // The workspace's character owns the text strings in the table; a preserved one holds its
        // own.
        if (character == ws.character)
        {
            PreserveCharStrings(ws);
        }
        CharString** strings = (CharString**)((int*)(((sbyte*)(character)) + 16))[0];
        for (int i = 0; (i < ((int*)(((sbyte*)(character)) + 24))[0]); i = (i + 1))
        {
            DisposeCharString(strings[i]);
        }
        free(strings);
        FreeElementModifiers(character);
        free(character);
    }

    internal static void FreeElementModifiers(D20Character* character)
    {
        while (((int*)(((sbyte*)(character)) + 576))[0] != 0)
        {
            RulesElementMod* mod = (RulesElementMod*)((int*)(((sbyte*)(character)) + 576))[0];
            ((int*)(((sbyte*)(character)) + 576))[0] = ((int*)(mod))[0];
            free(mod);
        }
    }

    /// <summary>
    /// An element with a rules element of its own (no type, no rules yet), for the edits of a level
    /// and for the grab bag; the character frees both.
    /// </summary>
    internal static CharElement* CreatePrivateElement(D20Workspace ws, D20Character* character)
    {
        RulesElement* own = (RulesElement*)calloc(1, 644);
        return InitCharElement((CharElement*)calloc(1, 72), character, own, null);
    }

    /// <summary>
    /// A level of the given number: its own element at +20 and the database Level element at +24.
    /// </summary>
    internal static CharLevel* CreateCharLevel(D20Workspace ws, D20Character* character, int number, RulesElement* levelElem)
    {
        CharLevel* level = (CharLevel*)calloc(1, 28);
        level->mLevelNum = number;
        level->mChargenOrigClass = CreatePrivateElement(ws, character);
        level->mLevelElement = InitCharElement((CharElement*)calloc(1, 72), character, levelElem, level);
        return level;
    }

    internal static void UnlinkChoice(D20Character* character, D20Choice* choice)
    {
        if (choice->prev != null)
        {
            choice->prev->next = choice->next;
        }
        else if (character->mChoices == choice)
        {
            character->mChoices = choice->next;
        }
        if (choice->next != null)
        {
            choice->next->prev = choice->prev;
        }
    }

    internal static void DestroyChildren(CharElement* chelem)
    {
        while (chelem->mFirstChild != null)
        {
            CharElement* child = chelem->mFirstChild;
            chelem->mFirstChild = child->mNextElem;
            DestroyCharElement(child, 1u);
        }
    }

    internal static void DestructCharElement(CharElement* c)
    {
        // Children first; a choice slot's choice leaves the character's choice list with it.
        DestroyChildren(c);
        if (c->mFirstSelection != null)
        {
            UnlinkChoice(c->mCharacter, c->mFirstSelection);
            DisposeD20Choice(c->mFirstSelection, 1u);
            c->mFirstSelection = null;
        }
        free(c->mInputString);
        c->mInputString = null;
    }

    internal static void DestructCharLevel(CharLevel* c)
    {
        // The level's own rules element (+20) belongs to the character; the database element at
        // +24 does not.
        FreeRulesElement(rules_element(c->mChargenOrigClass));
        DestroyCharElement(c->mChargenOrigClass, 1u);
        DestroyCharElement(c->mLevelElement, 1u);
    }

    internal static int AbilityModifier(int value)
    {
        return GetAbilityModifier(value);
    }

    /// <summary>
    /// The point-buy rule: a spread is legal while blank (a score still 0) or when it spends
    /// exactly the standard 22 points.
    /// </summary>
    internal static bool AbilityScoreLegal(AbilityBlock* abilities)
    {
        return IsStandardAbilitySpread(abilities);
    }

    internal static int AbilityScorePointValue(AbilityBlock* abilities)
    {
        return ComputeAbilityScoreTotal(abilities);
    }

    internal static bool AbilityScoresBlank(AbilityBlock* abilities)
    {
        return HasZeroAbility(abilities);
    }

    /// <summary>
    /// 8 costs nothing, each point up to 13 costs 1, up to 16 costs 2, then 17 costs 3 and 18
    /// costs 4 more; a score outside 8..18 cannot be bought (-1). Five 10s and an 8 cost 10, which
    /// ComputeAbilityScoreTotal counts as 0 points spent.
    /// </summary>
    internal static int GetAbilityPointCost(int score)
    {
        if ((score < 8) || (score > 18))
        {
            return -1;
        }
        if (score <= 13)
        {
            return score - 8;
        }
        if (score <= 16)
        {
            return 5 + ((score - 13) * 2);
        }
        return (score == 17) ? 14 : 18;
    }

    /// <summary>
    /// The score's stat (made on first use) takes the base value; false when no stat can be made.
    /// </summary>
    internal static bool SetCharScore(D20Character* character, StringTableStruct* table, char* name, int value)
    {
        if (name == null)
        {
            return false;
        }
        StringTableStr key;
        AssignStringRef(&key, name, table);
        D20Stat* stat = MakeStat(&key);
        if (stat == null)
        {
            return false;
        }
        ((int*)(((sbyte*)(stat)) + 8))[0] = value;
        return true;
    }

    /// <summary>
    /// Puts each base score (+44) into its stat again once the rebuild is done.
    /// </summary>
    internal static void InitAbilityScores(D20Character* character, D20Workspace ws)
    {
        for (int i = 0; (i < ((int*)(((sbyte*)(character)) + 40))[0]); i = (i + 1))
        {
            SetCharScore(character, ws.table, (char*)((int*)(((sbyte*)(character)) + 300))[i], ((int*)(((sbyte*)(character)) + 44))[i]);
        }
    }

    internal static RulesElement* rules_element(CharElement* chelem)
    {
        return chelem == null ? null : chelem->mRules;
    }

    internal static RulesElement* GetClassData(RulesElement* classElem)
    {
        // The slot a level keeps at +20 holds its CharElement; the rules element behind it is the
        // level's own.
        return rules_element((CharElement*)classElem);
    }

    internal static CharElement* AddChildElement(D20Character* character, CharElement* parent, CharElement*** child, RulestextOption option)
    {
        // child points at the link where the next child goes. A child left there by an earlier
        // rebuild is reused, so applying the same rules again adds nothing twice.
        CharElement* c = **child;
        if (c == null)
        {
            c = InitCharElement((CharElement*)calloc(1, 72), character, null, null);
            ((byte*)(c))[48] = 1;
            ((int*)(((sbyte*)(c)) + 56))[0] = ((int)(parent));
            **child = c;
        }
        *child = &c->mNextElem;
        return c;
    }

    internal static void SetCharRulesElement(CharElement* chelem, RulesElement* elem)
    {
        // A new element drops what the old one added under it.
        if (chelem->mRules == elem)
        {
            return;
        }
        DestroyChildren(chelem);
        chelem->mRules = elem;
    }

    internal static CharElement* ElementWithRules(CharElement* elem)
    {
        // The element itself when it stands for a rules element, as a loot entry's enchantment
        // must be written.
        return (elem != null) && (elem->mRules != null) ? elem : null;
    }

    /// <summary>
    /// Counts the text strings of an entry tree; with an array, also moves them into it, taking
    /// them off their entries.
    /// </summary>
    internal static int CollectCharStrings(StringTableEntryStruct* entry, CharString** strings, int count)
    {
        if (entry == null)
        {
            return count;
        }
        count = CollectCharStrings(*(StringTableEntryStruct**)entry, strings, count);
        count = CollectCharStrings(*(StringTableEntryStruct**)((byte*)entry + 4), strings, count);
        if (((int*)(entry))[6] != 0)
        {
            if (strings != null)
            {
                strings[count] = (CharString*)((int*)(entry))[6];
                ((int*)(entry))[6] = 0;
            }
            count = count + 1;
        }
        return count;
    }

    internal static void PreserveCharStrings(D20Workspace ws)
    {
        // The character's text strings live in the workspace's string table; they go with the
        // preserved character, as an array at +16 with its count at +24.
        int count = 0;
        for (uint pass = 0; (pass < 2); pass = (pass + 1))
        {
            for (uint i = 0; (i < 65536); i = (i + 1))
            {
                count = CollectCharStrings(((StringTableEntryStruct**)ws.table)[i], (pass == 0) ? null : (CharString**)((int*)(((sbyte*)(ws.character)) + 16))[0], count);
            }
            if (pass == 0)
            {
                ((int*)(((sbyte*)(ws.character)) + 16))[0] = ((int)(calloc((uint)count + 1, 4)));
                count = 0;
            }
        }
        ((int*)(((sbyte*)(ws.character)) + 24))[0] = count;
    }

    internal static void RestoreCharStrings(D20Workspace ws)
    {
        // Hangs the preserved text strings back on their entries.
        CharString** strings = (CharString**)((int*)(((sbyte*)(ws.character)) + 16))[0];
        for (int i = 0; (i < ((int*)(((sbyte*)(ws.character)) + 24))[0]); i = (i + 1))
        {
            ((int*)GetStringTableEntry(&strings[i]->mString))[6] = ((int)(strings[i]));
        }
        free(strings);
        ((int*)(((sbyte*)(ws.character)) + 16))[0] = 0;
        ((int*)(((sbyte*)(ws.character)) + 24))[0] = 0;
    }

    internal static void RemoveFromElementTree(CharElement* list, CharElement* lose)
    {
        // Takes lose out of the tree under list.
        if (list == null)
        {
            return;
        }
        for (CharElement** link = &list->mFirstChild; *link != null; link = &(*link)->mNextElem)
        {
            if (*link == lose)
            {
                *link = lose->mNextElem;
                lose->mNextElem = null;
                return;
            }
            RemoveFromElementTree(*link, lose);
        }
    }

    // Rules application, choices and Update

    /// <summary>
    /// The slot of a made choice that shows and gives up this element (ChooseToLose), or null.
    /// </summary>
    internal static CharElement* FindLosingChoiceSlot(D20Workspace ws, CharElement* chelem)
    {
        for (D20Choice* choice = ws.character->mChoices; choice != null; choice = choice->next)
        {
            if ((((int*)(((sbyte*)(choice)) + 56))[0] == ((int)(chelem))) && (GetChoiceElement(choice) != null) && ChoiceVisible(choice, ws))
            {
                return choice->mCharElem;
            }
        }
        return null;
    }

    internal static void ClearActiveFlags(CharElement* chelem)
    {
        if (chelem == null)
        {
            return;
        }
        chelem->mActive = false;
        for (CharElement* child = chelem->mFirstChild; child != null; child = child->mNextElem)
        {
            ClearActiveFlags(child);
        }
    }

    /// <summary>
    /// The element matches a category when it is in one entry of every group (entries joined by
    /// flag 1), a flag-2 entry counting when the element is not in it. A number in the category
    /// picks the Level element of that number.
    /// </summary>
    internal static bool ElementMatchesCategory(D20Workspace ws, RulesElement* elem, CategoryMatch* match)
    {
        Category* category = &match->mValidCat;
        if ((category->mLevelNumber != 0) && (((int*)(((sbyte*)(elem)) + 76))[0] == ((int*)(((sbyte*)(ws.db)) + 40))[0]))
        {
            return _wtoi(GetText(((StringTableStr*)(((sbyte*)(elem)) + 52)))) == category->mLevelNumber;
        }
        int i = 0;
        while (i < category->mCatLen)
        {
            bool any = false;
            bool joined;
            do
            {
                any = any || (IsInCategory(elem, (RulesElement*)category->mCat[i]) != ((category->mValue[i] & 2) != 0));
                joined = (category->mValue[i] & 1) != 0;
                i = i + 1;
            }
            while (joined && (i < category->mCatLen));
            if (!any)
            {
                return false;
            }
        }
        return true;
    }

    internal static bool AddCharRulesElement(D20Workspace ws, CharElement* chelem, CharLevel* level, bool strict)
    {
        // The strict passes apply the element's rules; an element whose prerequisites fail waits
        // for the non-strict sweep, which only keeps the element and its children in step.
        if ((chelem == null) || (rules_element(chelem) == null))
        {
            return true;
        }
        chelem->mOwnerLevel = level;
        PrepareElement(ws, chelem);
        if (!chelem->mActive || (strict && (((byte*)(chelem))[48] == 0)))
        {
            return true;
        }
        return ApplyElementAtLevel(ws, chelem, level, strict);
    }

    internal static void PrepareElement(D20Workspace ws, CharElement* chelem)
    {
        // An element is active in this rebuild unless a made choice loses it; an active element
        // joins the character's element list once for its rules element, and its legality is its
        // prerequisites at its level.
        bool legal = true;
        RulesElement* elem = rules_element(chelem);
        CharElement* nuker = FindLosingChoiceSlot(ws, chelem);
        chelem->mActive = (elem != null) && (nuker == null);
        if (nuker != null)
        {
            NukeElementTree(ws.character, chelem, nuker);
        }
        if (!chelem->mActive)
        {
            return;
        }
        CheckElementLegal(ws, chelem->mOwnerLevel, elem, &legal);
        ((bool*)(((sbyte*)(chelem)) + 48))[0] = legal;
        // The rules elements of a level's edits and of the grab bag have no type and are not listed.
        if (((int*)(((sbyte*)(elem)) + 76))[0] == 0)
        {
            return;
        }
        if (ContainsCharElement(ws.character, chelem))
        {
            return;
        }
        CharElement** link = &ws.character->mCharElemList;
        while (*link != null)
        {
            link = &(*link)->mCharElemNext;
        }
        *link = chelem;
        chelem->mCharElemNext = null;
    }

    internal static bool ApplyElementAtLevel(D20Workspace ws, CharElement* chelem, CharLevel* level, bool apply)
    {
        // Walks the element's rules with a cursor over its children, so each rule finds the child
        // it made before. A Level element's rules belong to its own level: chosen elsewhere, it
        // only marks the level that AddLevelSpecials adds.
        RulesElement* elem = rules_element(chelem);
        if ((elem == null) || !chelem->mActive)
        {
            return true;
        }
        if ((((int*)(((sbyte*)(elem)) + 76))[0] == ((int*)(((sbyte*)(ws.db)) + 40))[0]) && ((chelem->mOwnerLevel == null) || (chelem->mOwnerLevel->mLevelElement != chelem)))
        {
            return true;
        }
        CharElement** cursor = &chelem->mFirstChild;
        for (InternalRule* rule = (InternalRule*)((int*)(((sbyte*)(elem)) + 96))[0]; rule != null; rule = (InternalRule*)((int*)(rule))[0])
        {
            if (!apply && (((int*)(((sbyte*)(rule)) + 4))[0] != 4))
            {
                if (!AddRuleChildren(ws, chelem, rule, &cursor))
                {
                    return false;
                }
                continue;
            }
            switch (((int*)(((sbyte*)(rule)) + 4))[0])
            {
                case 3:
                    if (!TryAddSkeletonElement(ws, chelem, FindRulesElement(ws, GetText(((StringTableStr*)(((sbyte*)(rule)) + 12))), (D20Type*)((int*)(((sbyte*)(rule)) + 16))[0]), &cursor, level, rule, true))
                    {
                        return false;
                    }
                    break;
                case 4:
                    // A drop takes the held element away from this level on; it acts in the non-strict
                    // sweep too, since the sweep re-adds the elements held at earlier levels.
                    CharElement* dropped = ws.RulesToCharElement(FindRulesElement(ws, GetText(((StringTableStr*)(((sbyte*)(rule)) + 12))), (D20Type*)((int*)(((sbyte*)(rule)) + 16))[0]));
                    if ((dropped != null))
                    {
                        NukeElementTree(ws.character, dropped, chelem);
                    }
                    break;
                case 5:
                case 6:
                    int count = (((int*)(((sbyte*)(rule)) + 4))[0] == 6) ? 1 : ((int*)(((sbyte*)(rule)) + 572))[0];
                    for (int i = 0; (i < count); i = (i + 1))
                    {
                        if (!TryAddChoiceElement(ws, chelem, level, &cursor, rule, true))
                        {
                            return false;
                        }
                    }
                    break;
                case 8:
                    RulesElement* target = FindRulesElement(ws, GetText(((StringTableStr*)(((sbyte*)(rule)) + 12))), (D20Type*)((int*)(((sbyte*)(rule)) + 16))[0]);
                    if ((target != null) && (GetText(((StringTableStr*)(((sbyte*)(rule)) + 1712))) != null))
                    {
                        SetFieldText(ws, target, ((StringTableStr*)(((sbyte*)(rule)) + 1712)), ((StringTableStr*)(((sbyte*)(rule)) + 604)));
                    }
                    break;
            }
        }
        return true;
    }

    internal static bool AddLevelSpecials(D20Workspace ws, CharLevel* level)
    {
        // Elements put off to this level are applied now, and the next level is added when the
        // character holds the Level element that follows this one, and removed when it does not.
        D20Character* character = ws.character;
        CharElement* due = null;
        CharElement** link = &character->mLevelAffectList;
        while (*link != null)
        {
            CharElement* walk = *link;
            if (walk->mOwnerLevel == level)
            {
                *link = walk->mCharElemNext;
                walk->mCharElemNext = due;
                due = walk;
            }
            else
            {
                link = &walk->mCharElemNext;
            }
        }
        while (due != null)
        {
            CharElement* walk = due;
            due = walk->mCharElemNext;
            walk->mCharElemNext = null;
            if (!ApplyCharacterElement(ws, walk))
            {
                return false;
            }
        }
        RulesElement* next = ws.FindRulesElement((level->mLevelNum + 1).ToString(), ws.StockTypeLevel());
        bool held = (next != null) && (ws.RulesToCharElement(next) != null);
        if ((level->mNextLevel == null) && held)
        {
            level->mNextLevel = CreateCharLevel(ws, character, level->mLevelNum + 1, next);
        }
        else if ((level->mNextLevel != null) && !held)
        {
            // Without the next Level element the levels after this one go, with any history
            // cutoff among them; elements put off to them stay unplaced.
            for (CharElement* walk = character->mLevelAffectList; walk != null; walk = walk->mCharElemNext)
            {
                walk->mOwnerLevel = null;
            }
            character->mLevelAffectList = null;
            character->mHistoryCutoff = null;
            while (level->mNextLevel != null)
            {
                CharLevel* gone = level->mNextLevel;
                level->mNextLevel = gone->mNextLevel;
                DestroyCharLevel(gone, 1u);
            }
        }
        return true;
    }

    internal static void CharacterClearLimits(D20Character* character)
    {
        // The class elements that InitCategoryOpt records are found again in each rebuild.
        ((int*)(((sbyte*)(character)) + 2200))[0] = 0;
        ((int*)(((sbyte*)(character)) + 2212))[0] = 0;
        ((int*)(((sbyte*)(character)) + 2216))[0] = 0;
    }

    internal static void CharacterClearElements(D20Character* character)
    {
        // The element lists and the modify rules' values are rebuilt from the levels, so they
        // start empty and no element is active until the rebuild reaches it again.
        character->mCharElemList = null;
        character->mLevelAffectList = null;
        FreeElementModifiers(character);
        ClearActiveFlags(character->mGrabbagElement);
        for (CharLevel* level = character->mCharLevels; level != null; level = level->mNextLevel)
        {
            ClearActiveFlags(level->mChargenOrigClass);
            ClearActiveFlags(level->mLevelElement);
        }
    }

    internal static void InitCharProf(D20Character* character)
    {
        // Proficiencies are the Proficiency elements the character holds, read from its element
        // list, so there is no set of its own to reset.
    }

    internal static void InitCharResistances(D20Character* character)
    {
        // Resistances are stat additions of the held elements, computed when read.
    }

    internal static void InitCharImmune(D20Character* character)
    {
        // Immunities are stat additions of the held elements, computed when read.
    }

    internal static void InitCategoryOpt(CategoryOpt* opt, D20Workspace ws, CharLevel* level)
    {
        // Records the character's class (at character +2200) for the level-feature matches.
        CharElement* classElem = ws.IterateCharElements(null, ws.StockTypeClass(), level);
        ((int*)(((sbyte*)(ws.character)) + 2200))[0] = ((int)(rules_element(classElem)));
    }

    internal static bool RetrainChoices(D20Workspace ws)
    {
        // A retraining choice whose element is no longer legal gives it up.
        for (D20Choice* choice = ws.character->mChoices; choice != null; choice = choice->next)
        {
            if (((bool*)(((sbyte*)(choice->mInternalRule)) + 1704))[0] && ChoiceVisible(choice, ws) && (GetChoiceElement(choice) != null))
            {
                RefreshChoice(choice, ws);
                if (!IsChoiceValid(choice, ws))
                {
                    UpdateChoiceElement(choice, ws, -1);
                }
            }
        }
        return true;
    }

    internal static bool IsFeatureAvailable(D20Workspace ws, RulesElement* elem)
    {
        return IsElementUsable(ws, elem) && !IsInternalRulesElement(elem);
    }

    internal static bool DoesClassAssignDeity(D20Workspace ws, RulesElement* classElem)
    {
        // A class assigns a deity when one of its rules selects one.
        for (InternalRule* rule = (InternalRule*)((int*)(((sbyte*)(classElem)) + 96))[0]; rule != null; rule = (InternalRule*)((int*)(rule))[0])
        {
            if ((((int*)(((sbyte*)(rule)) + 4))[0] == 5) && (((int*)(((sbyte*)(rule)) + 16))[0] == ((int)(ws.StockTypeDeity()))))
            {
                return true;
            }
        }
        return false;
    }

    internal static bool ChoiceVisible(D20Choice* choice, D20Workspace ws)
    {
        // A choice shows while the element whose rule opened it is active.
        return (choice->mOwner != null) && choice->mOwner->mActive;
    }

    internal static void UpdateChoiceElement(D20Choice* choice, D20Workspace ws, int index)
    {
        RulesTypeDB* typeDb = (RulesTypeDB*)((int*)(((sbyte*)(choice)) + 20))[0];
        if ((index < -1) || (typeDb == null) || (index >= ((int*)(((sbyte*)(typeDb)) + 16))[0]))
        {
            index = -1;
        }
        ((int*)(((sbyte*)(choice)) + 28))[0] = index;
        SetCharRulesElement(choice->mCharElem, GetChoiceElement(choice));
        MarkCharacterDirty(ws.character);
    }

    internal static void UpdateChoiceElement(D20Choice* choice, D20Workspace ws, string name)
    {
        // A name that is no element of the choice's type is chosen as a custom element.
        RulesElement* elem = ws.FindRulesElement(name, (D20Type*)((int*)(((sbyte*)(choice->mInternalRule)) + 16))[0]);
        if ((elem == null) && !string.IsNullOrEmpty(name))
        {
            ChooseCustomElement(choice, ws, name, null);
            return;
        }
        UpdateChoiceElement(choice, ws, elem);
    }

    internal static void SetChoiceElement(D20Choice* choice, D20Workspace ws, RulesElement* elem)
    {
        ((int*)(((sbyte*)(choice)) + 32))[0] = ((int)(elem));
    }

    internal static RulesElement* GetChoiceElement(D20Choice* choice)
    {
        // An existing-element choice holds its element; the others hold an index into the type's
        // element database (-1 for none).
        if (((bool*)(((sbyte*)(choice)) + 24))[0])
        {
            return (RulesElement*)((int*)(((sbyte*)(choice)) + 32))[0];
        }
        int index = ((int*)(((sbyte*)(choice)) + 28))[0];
        RulesTypeDB* typeDb = (RulesTypeDB*)((int*)(((sbyte*)(choice)) + 20))[0];
        if ((typeDb == null) || (index < 0) || (index >= ((int*)(((sbyte*)(typeDb)) + 16))[0]))
        {
            return null;
        }
        return ((RulesElement**)((int*)(((sbyte*)(typeDb)) + 8))[0])[index];
    }

    internal static RulesElement* GetChosenElement(D20Choice* choice)
    {
        // The element the choice's slot holds in the character.
        return rules_element(choice->mCharElem);
    }

    internal static D20Choice* FindCharacterChoice(D20Choice* c, D20Character* character)
    {
        for (D20Choice* walk = character->mChoices; walk != null; walk = walk->next)
        {
            if (walk == c)
            {
                return c;
            }
        }
        return null;
    }

    internal static CharLevel* GetChoiceLevel(D20Choice* choice)
    {
        return choice->mCharElem == null ? null : choice->mCharElem->mOwnerLevel;
    }

    internal static void ResetChoice(D20Choice* choice)
    {
        // The options come from the element database of the rule's type and match the rule's
        // category; nothing is lost yet.
        InternalRule* rule = choice->mInternalRule;
        D20Type* type = (D20Type*)((int*)(((sbyte*)(rule)) + 16))[0];
        ((int*)(((sbyte*)(choice)) + 20))[0] = (type == null) ? 0 : ((int*)(((sbyte*)(type)) + 16))[0];
        ((bool*)(((sbyte*)(choice)) + 24))[0] = false;
        ((int*)(((sbyte*)(choice)) + 48))[0] = 0;
        ((int*)(((sbyte*)(choice)) + 56))[0] = 0;
        CopyCategoryMatch(&choice->mMatch, &rule->mCategoryMatch);
        AssignStringRef(&choice->mResolveString, &rule->mMatchString);
    }

    internal static void RefreshChoice(D20Choice* choice, D20Workspace ws)
    {
        // For each element of the type: whether it is offered (+36), whether it is legal (+40) and
        // why not (+44); +52 holds how many elements the flags cover.
        RulesTypeDB* typeDb = (RulesTypeDB*)((int*)(((sbyte*)(choice)) + 20))[0];
        if (typeDb == null)
        {
            return;
        }
        int count = ((int*)(((sbyte*)(typeDb)) + 16))[0];
        ReleaseChoiceResources(choice);
        choice->mOptionOffered = calloc((uint)count + 1, 1);
        choice->mOptionLegal = calloc((uint)count + 1, 1);
        choice->mOptionReasons = calloc((uint)count + 1, 4);
        choice->mOptionCount = count;
        RulesElement* chosen = GetChoiceElement(choice);
        for (int i = 0; (i < count); i = (i + 1))
        {
            RulesElement* elem = ((RulesElement**)((int*)(((sbyte*)(typeDb)) + 8))[0])[i];
            StringTableStr* reason = (StringTableStr*)choice->mOptionReasons + i;
            bool offered = IsFeatureAvailable(ws, elem) && ElementMatchesCategory(ws, elem, &choice->mMatch);
            bool legal = offered && CheckPrereqListWithReason(ws, GetChoiceLevel(choice), elem, (Prereq*)((int*)(((sbyte*)(elem)) + 80))[0], reason);
            if (!offered)
            {
                AssignStringRef(reason, "Not an option of this choice", ws.table);
            }
            else if (legal && (elem != chosen) && (ws.RulesToCharElement(elem) != null))
            {
                legal = false;
                AssignStringRef(reason, "Already chosen", ws.table);
            }
            ((bool*)(choice->mOptionOffered))[i] = offered;
            ((bool*)(choice->mOptionLegal))[i] = legal;
        }
    }

    internal static bool ValidateChoice(D20Choice* choice, D20Workspace ws, bool strict)
    {
        // Without a selection a choice passes when it is optional, or, strictly, when nothing can
        // be chosen for it.
        if (!strict)
        {
            return choice->mOptional;
        }
        RefreshChoice(choice, ws);
        for (int i = 0; (i < choice->mOptionCount); i = (i + 1))
        {
            if (IsChoiceLegal(choice, (uint)i))
            {
                return false;
            }
        }
        return true;
    }

    internal static bool AutoCompleteChoice(D20Choice* choice, D20Workspace ws)
    {
        // Takes the first legal option.
        RefreshChoice(choice, ws);
        for (int i = 0; (i < choice->mOptionCount); i = (i + 1))
        {
            if (IsChoiceLegal(choice, (uint)i))
            {
                UpdateChoiceElement(choice, ws, i);
                return true;
            }
        }
        return false;
    }

    internal static bool PerPageAutoCompleteChoice(D20Choice* choice, D20Workspace ws)
    {
        // Fills this choice and every other open choice of its type that shows.
        bool done = false;
        for (D20Choice* walk = ws.character->mChoices; walk != null; walk = walk->next)
        {
            if (((walk == choice) || ((((int*)(((sbyte*)(walk)) + 20))[0] == ((int*)(((sbyte*)(choice)) + 20))[0]) && ChoiceVisible(walk, ws))) && (GetChoiceElement(walk) == null))
            {
                done = AutoCompleteChoice(walk, ws) || done;
            }
        }
        return done;
    }

    internal static bool IsChoiceSelected(D20Choice* choice, uint index)
    {
        RulesElement* elem = GetChoiceElement(choice);
        return (elem != null) && (((uint)((int*)(((sbyte*)(elem)) + 4))[0]) == index);
    }

    internal static bool IsChoiceLegal(D20Choice* choice, uint index)
    {
        return (choice->mOptionLegal != null) && (index < (uint)choice->mOptionCount) && ((bool*)(choice->mOptionLegal))[index];
    }

    internal static char* GetIllegalExplanation(D20Choice* choice, D20Workspace ws, uint index)
    {
        char* text = null;
        if ((choice->mOptionReasons != null) && (index < (uint)choice->mOptionCount))
        {
            text = GetText((StringTableStr*)choice->mOptionReasons + index);
        }
        return (text != null) ? text : InternString(ws.table, "");
    }

    internal static bool IsChoiceValid(D20Choice* choice, D20Workspace ws)
    {
        // A made choice is valid when its element is legal for it; an open one when it is optional.
        RulesElement* elem = GetChoiceElement(choice);
        if (elem == null)
        {
            return choice->mOptional;
        }
        return ((bool*)(((sbyte*)(choice)) + 24))[0] || IsChoiceLegal(choice, (uint)((int*)(((sbyte*)(elem)) + 4))[0]);
    }

    internal static bool IsChoiceMade(D20Choice* choice, D20Character* character)
    {
        return GetChoiceElement(choice) != null;
    }

    internal static bool IsChoiceUserEdit(D20Choice* choice, D20Workspace ws)
    {
        // A user edit's choice is opened by a level's own element or the grab bag.
        if (choice->mOwner == ws.character->mGrabbagElement)
        {
            return true;
        }
        for (CharLevel* level = ws.character->mCharLevels; level != null; level = level->mNextLevel)
        {
            if (choice->mOwner == level->mChargenOrigClass)
            {
                return true;
            }
        }
        return false;
    }

    internal static bool RemoveUserEdit(D20Choice* choice, D20Workspace ws)
    {
        // Takes the choice back out: no element and nothing lost.
        LoseChoiceElement(choice, ws, null);
        UpdateChoiceElement(choice, ws, -1);
        return true;
    }

    internal static RulesElement* ChooseCustomElement(D20Choice* choice, D20Workspace ws, string name, string url)
    {
        RulesElement* elem;
        fixed (char* text = name)
        fixed (char* link = url)
        {
            elem = FindRulesElementCustom(ws, text, (D20Type*)((int*)(((sbyte*)(choice->mInternalRule)) + 16))[0], null, link);
        }
        UpdateChoiceElement(choice, ws, elem);
        return elem;
    }

    internal static void LoseChoiceElement(D20Choice* choice, D20Workspace ws, RulesElement* elem)
    {
        // The element the choice gives up (+56) is the character's element for elem; +48 counts it.
        CharElement* lost = (elem == null) ? null : ws.RulesToCharElement(elem);
        ((int*)(((sbyte*)(choice)) + 56))[0] = ((int)(lost));
        ((int*)(((sbyte*)(choice)) + 48))[0] = (lost != null) ? 1 : 0;
        MarkCharacterDirty(ws.character);
    }

    // Character statistics

    /// <summary>
    /// A stat lives on the string-table entry of its name: the entry's +20 holds its D20Stat.
    /// </summary>
    internal static StringTableEntryStruct* FindStatEntry(StringTableStr* name)
    {
        return GetTableEntry(name);
    }

    /// <summary>
    /// The stat of that name, made (with no base and no additions) when its entry has none yet.
    /// </summary>
    internal static D20Stat* MakeStat(StringTableStr* name)
    {
        D20Stat** slot = (D20Stat**)(((sbyte*)(FindStatEntry(name))) + 20);
        if (slot[0] == null)
        {
            D20Stat* stat = (D20Stat*)malloc(92);
            if (stat == null)
            {
                return null;
            }
            AssignStringRef(((StringTableStr*)(stat)), name);
            ((int*)(((sbyte*)(stat)) + 4))[0] = 0;
            ((int*)(((sbyte*)(stat)) + 8))[0] = 0;
            ClearStatBuffer(stat);
            slot[0] = stat;
        }
        return slot[0];
    }

    internal static void FreeStatAdditions(D20Stat* stat)
    {
        while (((int*)(((sbyte*)(stat)) + 4))[0] != 0)
        {
            D20StatAdd* add = (D20StatAdd*)((int*)(((sbyte*)(stat)) + 4))[0];
            ((int*)(((sbyte*)(stat)) + 4))[0] = ((int*)(((sbyte*)(add)) + 28))[0];
            free(add);
        }
    }

    /// <summary>
    /// Appends an addition for each statadd rule (kind 0) of elem that names the stat. A linked
    /// addition with no value of its own counts its linked stat once. held is the element that must
    /// be held for the addition to apply (null for equipped loot); a Level element's additions
    /// apply from its own level on, as its other rules do.
    /// </summary>
    internal static D20StatAdd** AddElementStatAdditions(D20Workspace ws, D20Stat* stat, CharElement* source, RulesElement* elem, RulesElement* held, D20StatAdd** last)
    {
        int levelMin = 0;
        // A Level element, and a level's own element of user edits (no type), count from their
        // level on.
        if ((((int*)(((sbyte*)(elem)) + 76))[0] == ((int*)(((sbyte*)(ws.db)) + 40))[0]) || (((int*)(((sbyte*)(elem)) + 76))[0] == 0))
        {
            levelMin = 32;
            for (CharLevel* level = ws.character->mCharLevels; level != null; level = level->mNextLevel)
            {
                if ((rules_element(level->mLevelElement) == elem) || (rules_element(level->mChargenOrigClass) == elem))
                {
                    levelMin = level->mLevelNum;
                }
            }
        }
        for (InternalRule* rule = (InternalRule*)((int*)(((sbyte*)(elem)) + 96))[0]; rule != null; rule = (InternalRule*)((int*)(rule))[0])
        {
            if ((((int*)(((sbyte*)(rule)) + 4))[0] != 0) || !StrEquals(((StringTableStr*)(((sbyte*)(rule)) + 556)), ((StringTableStr*)(stat))))
            {
                continue;
            }
            D20StatAdd* add = (D20StatAdd*)calloc(1, 56);
            if (add == null)
            {
                break;
            }
            AssignStringRef(((StringTableStr*)(add)), ((StringTableStr*)(((sbyte*)(rule)) + 576)));
            AssignStringRef(((StringTableStr*)(((sbyte*)(add)) + 4)), ((StringTableStr*)(((sbyte*)(rule)) + 584)));
            ((int*)(((sbyte*)(add)) + 8))[0] = ((int)(((sbyte*)(rule)) + 556));
            ((int*)(((sbyte*)(add)) + 12))[0] = ((int)(held));
            ((int*)(((sbyte*)(add)) + 16))[0] = ((int*)(((sbyte*)(rule)) + 572))[0];
            ((int*)(((sbyte*)(add)) + 20))[0] = (((int*)(((sbyte*)(rule)) + 596))[0] > levelMin) ? ((int*)(((sbyte*)(rule)) + 596))[0] : levelMin;
            ((bool*)(((sbyte*)(add)) + 24))[0] = ((bool*)(((sbyte*)(rule)) + 564))[0];
            ((int*)(((sbyte*)(add)) + 44))[0] = ((int)(source));
            if (HasText(((StringTableStr*)(((sbyte*)(rule)) + 560))))
            {
                ((int*)(((sbyte*)(add)) + 52))[0] = ((int)(MakeStat(((StringTableStr*)(((sbyte*)(rule)) + 560)))));
                if (!HasText(((StringTableStr*)(((sbyte*)(rule)) + 604))))
                {
                    ((int*)(((sbyte*)(add)) + 16))[0] = 1;
                }
            }
            last[0] = add;
            last = (D20StatAdd**)(((sbyte*)(add)) + 28);
        }
        return last;
    }

    internal static bool HasText(StringTableStr* str)
    {
        return (GetText(str) != null) && (((ushort*)(GetText(str)))[0] != 0);
    }

    /// <summary>
    /// Rebuilds the stat's additions from the elements the character holds (its element list, one
    /// entry a rules element), from each level's user edits and from the base and enchantment of
    /// each equipped loot item.
    /// </summary>
    internal static void BuildStatAdditions(D20Workspace ws, D20Stat* stat)
    {
        FreeStatAdditions(stat);
        if (ws.character == null)
        {
            return;
        }
        D20StatAdd** last = (D20StatAdd**)(((sbyte*)(stat)) + 4);
        for (CharElement* chelem = ws.character->mCharElemList; chelem != null; chelem = chelem->mCharElemNext)
        {
            if (rules_element(chelem) != null)
            {
                last = AddElementStatAdditions(ws, stat, chelem, rules_element(chelem), rules_element(chelem), last);
            }
        }
        for (CharLevel* level = ws.character->mCharLevels; level != null; level = level->mNextLevel)
        {
            last = AddElementStatAdditions(ws, stat, level->mChargenOrigClass, rules_element(level->mChargenOrigClass), null, last);
        }
        for (CharLoot* loot = ws.character->loot.head; loot != null; loot = loot->next)
        {
            if (loot->isEquipped && (rules_element(loot->base_elem) != null))
            {
                last = AddElementStatAdditions(ws, stat, loot->base_elem, rules_element(loot->base_elem), null, last);
            }
            if (loot->isEquipped && (rules_element(loot->enchant_elem) != null))
            {
                last = AddElementStatAdditions(ws, stat, loot->enchant_elem, rules_element(loot->enchant_elem), null, last);
            }
        }
    }

    internal static int GetCharStatValue(D20Workspace ws, CharLevel* level, D20Stat* stat, std.StdList* type_max, int* non_zero, int* zero)
    {
        return ComputeStatValue(ws, level, stat, type_max, non_zero, zero);
    }

    /// <summary>
    /// The stat's base plus the additions that apply at the level (the latest one when null),
    /// rebuilt from the character as it is now. Untyped additions all add; of the additions of one
    /// bonus type only the highest counts. A stat met again while it is computed at that level (a
    /// statlink loop) gives its base. non_zero and zero, when given, count the additions that
    /// applied with a value and without one; type_max is only passed on to linked stats.
    /// </summary>
    internal static int ComputeStatValue(D20Workspace ws, CharLevel* level, D20Stat* stat, std.StdList* type_max, int* non_zero, int* zero)
    {
        if ((level == null) && (ws.character != null))
        {
            level = ws.LatestLevel();
        }
        int index = (level == null) ? 0 : ((level->mLevelNum > 30) ? 30 : level->mLevelNum);
        int total = ((int*)(((sbyte*)(stat)) + 8))[0];
        if (((sbyte*)(((sbyte*)(stat)) + 60))[index] != 0)
        {
            return total;
        }
        // The additions are rebuilt unless a computation at another level is reading them.
        bool busy = false;
        for (int k = 0; (k < 31); k = (k + 1))
        {
            busy = busy || (((sbyte*)(((sbyte*)(stat)) + 60))[k] != 0);
        }
        ((sbyte*)(((sbyte*)(stat)) + 60))[index] = 1;
        if (!busy)
        {
            BuildStatAdditions(ws, stat);
        }
        int count = 0;
        D20StatAdd* add;
        for (add = (D20StatAdd*)((int*)(((sbyte*)(stat)) + 4))[0]; add != null; add = (D20StatAdd*)((int*)(((sbyte*)(add)) + 28))[0])
        {
            count = count + 1;
        }
        int* values = stackalloc int[count + 1];
        bool* applies = stackalloc bool[count + 1];
        int i = 0;
        for (add = (D20StatAdd*)((int*)(((sbyte*)(stat)) + 4))[0]; add != null; add = (D20StatAdd*)((int*)(((sbyte*)(add)) + 28))[0])
        {
            applies[i] = CharStatAddApplies(ws, level, add);
            values[i] = applies[i] ? ComputeStatAddValue(ws, level, add, type_max, non_zero, zero) : 0;
            i = i + 1;
        }
        i = 0;
        for (add = (D20StatAdd*)((int*)(((sbyte*)(stat)) + 4))[0]; add != null; add = (D20StatAdd*)((int*)(((sbyte*)(add)) + 28))[0])
        {
            bool counts = applies[i];
            int j = 0;
            for (D20StatAdd* other = (D20StatAdd*)((int*)(((sbyte*)(stat)) + 4))[0]; counts && HasText(((StringTableStr*)(add))) && (other != null); other = (D20StatAdd*)((int*)(((sbyte*)(other)) + 28))[0])
            {
                if ((j != i) && applies[j] && StrEquals(((StringTableStr*)(other)), ((StringTableStr*)(add))) && ((values[j] > values[i]) || ((values[j] == values[i]) && (j < i))))
                {
                    counts = false;
                }
                j = j + 1;
            }
            if (counts)
            {
                total = total + values[i];
                if ((non_zero != null) && (values[i] != 0))
                {
                    non_zero[0] = non_zero[0] + 1;
                }
                if ((zero != null) && (values[i] == 0))
                {
                    zero[0] = zero[0] + 1;
                }
            }
            i = i + 1;
        }
        ((sbyte*)(((sbyte*)(stat)) + 60))[index] = 0;
        return total;
    }

    /// <summary>
    /// What an abilmod addition takes from the ability score it links: the score's modifier.
    /// </summary>
    internal static int ScoreModifier(int value)
    {
        return AbilityModifier(value);
    }

    /// <summary>
    /// An addition applies at a level (the latest one when null) when its element is held there,
    /// the level reaches its minimum level and its conditions hold.
    /// </summary>
    internal static bool CharStatAddApplies(D20Workspace ws, CharLevel* level, D20StatAdd* add)
    {
        if ((level == null) && (ws.character != null))
        {
            level = ws.LatestLevel();
        }
        if (level == null)
        {
            return false;
        }
        if ((((int*)(((sbyte*)(add)) + 12))[0] != 0) && !HasCharLevelFlag(ws.character, (RulesElement*)((int*)(((sbyte*)(add)) + 12))[0], level))
        {
            return false;
        }
        if (((int*)(((sbyte*)(add)) + 20))[0] > level->mLevelNum)
        {
            return false;
        }
        return (((int*)(((sbyte*)(add)) + 8))[0] == 0) || MeetsStatCondition((SharedStatAdd*)((int*)(((sbyte*)(add)) + 8))[0], ws, (CharElement*)((int*)(((sbyte*)(add)) + 44))[0], level);
    }

    /// <summary>
    /// requires (+28) is read as prerequisite text (elements, "Strength 13", "level 2", joined by
    /// ',' and " or ") and must hold at the level; wearing (+32) needs an equipped loot item that
    /// matches it and not-wearing (+36) none. No condition text: always met.
    /// </summary>
    internal static bool MeetsStatCondition(SharedStatAdd* condition, D20Workspace ws, CharElement* me, CharLevel* level)
    {
        if (!HasAnyText(condition))
        {
            return true;
        }
        if (level == null)
        {
            level = ws.LatestLevel();
        }
        if (HasText(((StringTableStr*)(((sbyte*)(condition)) + 28))))
        {
            Prereq* prereq = ParsePrereqText(ws, rules_element(me), GetText(((StringTableStr*)(((sbyte*)(condition)) + 28))));
            bool met = CheckPrereqList(ws, level, rules_element(me), prereq);
            FreePrereqTree(prereq);
            if (!met)
            {
                return false;
            }
        }
        if (HasText(((StringTableStr*)(((sbyte*)(condition)) + 32))) && !IsWearing(ws, GetText(((StringTableStr*)(((sbyte*)(condition)) + 32)))))
        {
            return false;
        }
        return !HasText(((StringTableStr*)(((sbyte*)(condition)) + 36))) || !IsWearing(ws, GetText(((StringTableStr*)(((sbyte*)(condition)) + 36))));
    }

    /// <summary>
    /// True when an equipped loot item's base or enchantment is the element the text names, or in
    /// its category, or of the type of that name.
    /// </summary>
    internal static bool IsWearing(D20Workspace ws, char* text)
    {
        RulesElement* named = FindRulesElement(ws, text, null);
        for (CharLoot* loot = ws.character->loot.head; loot != null; loot = loot->next)
        {
            for (int i = 12; loot->isEquipped && (i <= 16); i = i + 4)
            {
                RulesElement* item = rules_element((CharElement*)((int*)(((sbyte*)(loot)) + i))[0]);
                if ((item != null) && (((named != null) && IsInCategory(item, named)) || (_wcsicmp(text, *(char**)(((sbyte*)(item->type)) + 8)) == 0)))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Makes the stat of every statadd rule, and of the stat it links, of the character's elements
    /// and equipped loot, so each is found by name; the numbers (defenses, hit points, healing
    /// surges, initiative, speed, ...) are computed when read, at the level asked for.
    /// </summary>
    internal static void MakeCharacterStats(D20Workspace ws)
    {
        for (CharElement* chelem = ws.character->mCharElemList; chelem != null; chelem = chelem->mCharElemNext)
        {
            MakeElementStats(rules_element(chelem));
        }
        for (CharLoot* loot = ws.character->loot.head; loot != null; loot = loot->next)
        {
            if (loot->isEquipped)
            {
                MakeElementStats(rules_element(loot->base_elem));
                MakeElementStats(rules_element(loot->enchant_elem));
            }
        }
    }

    internal static void MakeElementStats(RulesElement* elem)
    {
        for (InternalRule* rule = (elem == null) ? null : (InternalRule*)((int*)(((sbyte*)(elem)) + 96))[0]; rule != null; rule = (InternalRule*)((int*)(rule))[0])
        {
            if ((((int*)(((sbyte*)(rule)) + 4))[0] == 0) && HasText(((StringTableStr*)(((sbyte*)(rule)) + 556))))
            {
                MakeStat(((StringTableStr*)(((sbyte*)(rule)) + 556)));
            }
            if ((((int*)(((sbyte*)(rule)) + 4))[0] == 0) && HasText(((StringTableStr*)(((sbyte*)(rule)) + 560))))
            {
                MakeStat(((StringTableStr*)(((sbyte*)(rule)) + 560)));
            }
        }
    }

    /// <summary>
    /// The beast companion's numbers are the stats "Beast <score name>", "Beast Attack Bonus",
    /// "Beast Hit Points" and "Beast Healing Surges" that its Companion element adds to; without a
    /// companion they are 0.
    /// </summary>
    internal static uint ComputeBeastAbilityScore(D20Workspace ws, uint index)
    {
        if (index >= ws.num_scores())
        {
            return 0;
        }
        return (uint)GetBeastStat(ws, "Beast " + ws.score_name(index));
    }

    internal static int GetBeastStat(D20Workspace ws, string name)
    {
        StringTableStr key;
        AssignStringRef(&key, name, ws.table);
        return ws.GetCharStat(&key);
    }

    internal static uint CharacterBeastAttackBonus(D20Workspace ws)
    {
        return (uint)GetBeastStat(ws, "Beast Attack Bonus");
    }

    internal static uint CharacterBeastHitPoints(D20Workspace ws)
    {
        return (uint)GetBeastStat(ws, "Beast Hit Points");
    }

    internal static uint CharacterBeastHealingSurges(D20Workspace ws)
    {
        return (uint)GetBeastStat(ws, "Beast Healing Surges");
    }
}
