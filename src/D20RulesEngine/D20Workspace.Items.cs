using System;
using System.Collections.Generic;
using System.Linq;

namespace D20RulesEngine
{
    /// <summary>
    /// The members of D20Workspace for loot, power statistics, text strings and loading.
    /// </summary>
    public unsafe partial class D20Workspace
    {
        //
        // Character Loot
        //

        /// <summary>
        /// Adds count items and equip_count equipped ones to the entry of that base and enchantment
        /// (a new entry at the end of the list when there is none; negative numbers take away). An
        /// equip that the item's slot refuses (no slot, or a slot an equipped item already holds)
        /// refuses the whole call: null, nothing changed. An entry left with no items and nothing
        /// equipped is deleted, and null returned.
        /// </summary>
        public CharLoot* AddLoot(RulesElement* base_elem, RulesElement* enchant_elem, int count, int equip_count, bool houserule)
        {
            if (!IsValidLoot(base_elem, enchant_elem))
                return null;
            CharLoot* loot = FindLoot(base_elem, enchant_elem);
            bool added = loot == null;
            if (added)
                loot = Module1.NewCharLoot(this, base_elem, enchant_elem);
            int equip = Math.Max(0, *(int*)((byte*)loot + 24) + equip_count);
            if (equip > *(int*)((byte*)loot + 24) && !Module1.CanClaimLoot(this, loot, equip, null))
            {
                if (added)
                    Module1.DeleteLootElement(character, loot);
                return null;
            }
            *(int*)((byte*)loot + 20) = Math.Max(0, *(int*)((byte*)loot + 20) + count);
            *(int*)((byte*)loot + 24) = equip;
            *((byte*)loot + 10) = (byte)(equip > 0 ? 1 : 0);
            if (houserule)
                *((byte*)loot + 8) = 1;
            if (*(int*)((byte*)loot + 20) == 0 && equip == 0)
            {
                Module1.DeleteLootElement(character, loot);
                return null;
            }
            return loot;
        }

        /// <summary>
        /// Adds count items with one of them equipped; when the slot refuses the equip, the items
        /// are added unequipped.
        /// </summary>
        public bool AddEquippedLoot(RulesElement* base_elem, RulesElement* enchant_elem, int count)
        {
            return AddLoot(base_elem, enchant_elem, count, 1, false) != null || AddLoot(base_elem, enchant_elem, count, 0, false) != null;
        }

        /// <summary>
        /// Equipped items are tallied in list order: one that clashes with an item before it loses
        /// its equip, and each entry's equipped flag follows its equip count.
        /// </summary>
        bool TallyLoot()
        {
            Module1.ForcedClaimLoot(this);
            return true;
        }

        /// <summary>
        /// The "Weight" specifics of the base and the enchantment, added.
        /// </summary>
        public double LootWeight(RulesElement* base_elem, RulesElement* enchant_elem)
        {
            double weight = 0, value;
            if (base_elem != null && double.TryParse(RulesElementField(base_elem, RULE.WEIGHT), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value))
                weight += value;
            if (enchant_elem != null && double.TryParse(RulesElementField(enchant_elem, RULE.WEIGHT), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value))
                weight += value;
            return weight;
        }

        /// <summary>
        /// A base of an item type (weapon, armor, gear, implement, magic item, ritual), and no
        /// enchantment or a magic item that can enchant that base.
        /// </summary>
        public bool IsValidLoot(RulesElement* base_elem, RulesElement* enchant_elem)
        {
            if (base_elem == null)
                return false;
            D20Type* type = *(D20Type**)((byte*)base_elem + 76);
            if (type != StockTypeWeapon() && type != StockTypeArmor() && type != StockTypeGear() && type != StockTypeSuperiorImplement() &&
                type != StockTypeMagicItem() && type != StockTypeRitual() && type != StockTypeRitualScroll())
                return false;
            return enchant_elem == null ||
                (*(D20Type**)((byte*)enchant_elem + 76) == StockTypeMagicItem() && Module1.EnchantmentFitsBase(this, base_elem, enchant_elem, 2));
        }

        /// <summary>
        /// The price of the base and the enchantment from their Gold, Silver and Copper specifics;
        /// false when a price is malformed.
        /// </summary>
        public bool LootCost(RulesElement* base_elem, RulesElement* enchant_elem, D20Currency cost)
        {
            string price = "";
            foreach (string unit in new[] { RULE.GOLD, RULE.SILVER, RULE.COPPER })
            {
                if (base_elem != null && RulesElementField(base_elem, unit) != null)
                    price += RulesElementField(base_elem, unit) + " " + unit + " ";
                if (enchant_elem != null && RulesElementField(enchant_elem, unit) != null)
                    price += RulesElementField(enchant_elem, unit) + " " + unit + " ";
            }
            return cost.FromString(price);
        }

        public RulesElement* CharLootEnchant(CharLoot* loot)
        {
            return Module1.ResolveLootEnchant(loot);
        }

        public string CharLootItemSlot(CharLoot* loot)
        {
            return Module1.GetLootItemSlot(this, loot);
        }

        public bool IsHolySymbol(RulesElement* item)
        {
            return string.Equals(new string(Module1.GetImplementKitType(this, item)), "Holy Symbol", StringComparison.OrdinalIgnoreCase);
        }

        public bool IsKiFocus(RulesElement* item)
        {
            return string.Equals(new string(Module1.GetImplementKitType(this, item)), "Ki Focus", StringComparison.OrdinalIgnoreCase);
        }

        public bool IsStaff(RulesElement* item)
        {
            return string.Equals(new string(Module1.GetImplementKitType(this, item)), "Staff", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The power's "Attack" specific ("Strength vs. Armor Class") names the attack ability and
        /// the defense; the attack adds that ability's modifier, half the level, the weapon's
        /// proficiency bonus (for a weapon power, when the character is proficient with it) and
        /// the enchantment's enhancement bonus (for a weapon or implement power). The damage is the
        /// "Hit" specific's dice ("2[W]" times the weapon's dice) plus the ability modifier when the
        /// hit text names it, and the enhancement bonus. UNARMED uses no weapon.
        /// </summary>
        public D20PowerStats PowerStats(CharLoot* weapon, RulesElement* power, uint flags)
        {
            if (power == null)
                return null;
            if ((flags & UNARMED) != 0)
                weapon = null;
            D20PowerStats stats = new D20PowerStats { power = power, mainhandWeapon = weapon, healing = "", healing_components = "", conditions = "", notes = "" };
            string attack = RulesElementField(power, RULE.ATTACK) ?? "", hit = RulesElementField(power, RULE.HIT) ?? "", keywords = RulesElementField(power, RULE.KEYWORDS) ?? "";
            int vs = attack.IndexOf(" vs. ");
            stats.attack_stat = stats.orig_attack_stat = (vs < 0 ? attack : attack.Substring(0, vs)).Trim();
            stats.defense = vs < 0 ? "" : attack.Substring(vs + 5).Trim().TrimEnd('.');
            int mod = 0;
            for (uint i = 0; i < num_scores(); i++)
            {
                if (string.Equals(score_name(i), stats.attack_stat, StringComparison.OrdinalIgnoreCase))
                    mod = score_mod(i);
            }
            bool weapon_power = keywords.IndexOf(RULE.WEAPON, StringComparison.OrdinalIgnoreCase) >= 0;
            bool implement_power = keywords.IndexOf(RULE.IMPLEMENT, StringComparison.OrdinalIgnoreCase) >= 0;
            RulesElement* @base = Module1.UseBaseWeapon(this, weapon, power);
            RulesElement* ench = weapon_power || implement_power ? Module1.UseEnchWeapon(this, weapon, power) : null;
            int prof = 0, enh = 0;
            if (weapon_power && @base != null && Module1.IsProficient(this, @base))
                int.TryParse(RulesElementField(@base, RULE.PROFICIENCY_BONUS), out prof);
            if (ench != null)
                int.TryParse(RulesElementField(ench, RULE.ENHANCEMENT), out enh);
            stats.damage_stat = stats.attack_stat.Length > 0 && hit.IndexOf(stats.attack_stat + " modifier", StringComparison.OrdinalIgnoreCase) >= 0;

            stats.hit_component_list = new List<NameIntPair>();
            stats.dmg_component_list = new List<NameIntPair>();
            AddComponent(stats.hit_component_list, stats.attack_stat, mod);
            AddComponent(stats.hit_component_list, "Half Level", (int)Level() / 2);
            AddComponent(stats.hit_component_list, RULE.PROFICIENCY, prof);
            AddComponent(stats.hit_component_list, RULE.ENHANCEMENT, enh);
            AddComponent(stats.dmg_component_list, stats.attack_stat, stats.damage_stat ? mod : 0);
            AddComponent(stats.dmg_component_list, RULE.ENHANCEMENT, enh);

            // The dice are the hit text's first word; "n[W]" is n times the weapon's dice (1d4
            // unarmed).
            string dice = hit.Split(' ')[0];
            int w = dice.IndexOf("[W]");
            if (w >= 0)
            {
                string[] weapon_dice = ((@base == null ? null : RulesElementField(@base, RULE.DAMAGE)) ?? "1d4").Trim().Split('d');
                int times = w == 0 ? 1 : int.Parse(dice.Substring(0, w));
                dice = times * int.Parse(weapon_dice[0]) + "d" + weapon_dice[1];
            }
            int dmg_bonus = 0;
            stats.attack = 0;
            foreach (NameIntPair part in stats.hit_component_list)
                stats.attack += part.Value;
            foreach (NameIntPair part in stats.dmg_component_list)
                dmg_bonus += part.Value;
            stats.damage = dice + (dmg_bonus == 0 ? "" : dmg_bonus.ToString("+0;-0"));
            // A plain word just before "damage" that is not "modifier" is the damage type.
            int d = hit.IndexOf(" damage");
            string last = d < 0 ? "" : hit.Substring(0, d).Split(' ').Last();
            stats.damage_type = last != "modifier" && last.All(char.IsLetter) ? last : "";

            stats.hit_components = string.Join("\n", stats.hit_component_list.Select(p => p.Value.ToString("+0;-0") + " " + p.Name));
            stats.dmg_components = string.Join("\n", stats.dmg_component_list.Select(p => p.Value.ToString("+0;-0") + " " + p.Name));
            Module1.NormalizeComponents(stats);
            stats.att_type_max = Module1.NewBonusList(this, stats.hit_component_list);
            stats.dmg_type_max = Module1.NewBonusList(this, stats.dmg_component_list);
            return stats;
        }

        // Only the parts that add something are listed.
        static void AddComponent(List<NameIntPair> list, string name, int value)
        {
            if (value != 0)
                list.Add(new NameIntPair { Name = name, Value = value });
        }

        //
        // Text Strings
        //

        public string GetTextString(string name)
        {
            // A text string is a CharString hung at +24 of its name's string-table entry; a missing
            // one, or one set empty (kept as RULE.EMPTY_TEXT_STRING), reads as "".
            StringTableStr key = new StringTableStr();
            Module1.AssignStringRef(&key, name, table);
            CharString* str = *(CharString**)((byte*)Module1.GetTableEntry(&key) + 24);
            if (str == null || str->mStrBp == null || new string(str->mStrBp) == RULE.EMPTY_TEXT_STRING)
                return "";
            return new string(str->mStrBp);
        }

        public bool SetTextString(string name, string text)
        {
            StringTableStr key = new StringTableStr();
            Module1.AssignStringRef(&key, name, table);
            CharString** slot = (CharString**)((byte*)Module1.GetTableEntry(&key) + 24);
            if (*slot == null)
            {
                *slot = (CharString*)Module1.calloc(1, 8);
                if (*slot == null)
                    return false;
                Module1.AssignStringRef(&(*slot)->mString, &key);
            }
            Module1.free((*slot)->mStrBp);
            (*slot)->mStrBp = Module1.StrdupManaged(string.IsNullOrEmpty(text) ? RULE.EMPTY_TEXT_STRING : text);
            return (*slot)->mStrBp != null;
        }

        public string GetPerLevelString(string name, int level)
        {
            // A per-level text is the text string of the name followed by '@' and the level.
            return GetTextString(name + "@" + level);
        }

        public bool SetPerLevelString(string name, int level, string text)
        {
            return SetTextString(name + "@" + level, text);
        }

        //
        // Loading
        //

        /// <summary>
        /// Reads a character file as Save writes it. The file is read whole first: one that is
        /// missing, not well formed, or not a character of this system gives false and leaves the
        /// workspace as it was. A new character takes the ability scores, the text strings, the
        /// campaign setting and the grab bag's rules; it is rebuilt and its saved choices made
        /// again, with each level's user edits once the level exists, until a pass makes no more;
        /// then it takes its loot and is rebuilt once more. LOAD_LIGHT loads the character alone:
        /// its scores, choices and text strings, without loot, user edits, grab bag or campaign.
        /// </summary>
        bool LoadInternal(string filename, uint flags)
        {
            var tags = new List<IntPtr>();
            fixed (char* name = filename)
            {
                D20XML.XMLParse* parse = name == null ? null : Module1.OpenXmlParse(name);
                for (D20XML.Tag* tag = parse == null ? null : Module1.ReadTag(parse); tag != null; tag = Module1.ReadTag(parse))
                    tags.Add((IntPtr)tag);
                if (parse != null)
                    Module1.DestroyXmlParse(parse, 1u);
            }
            try
            {
                bool full = (flags & LOAD_LIGHT) == 0;
                if (!HasRights() || !IsCharacterFile(tags) || !Reset())
                    return false;
                var choices = new List<int>();
                var edits = new List<int>();
                var loot = new List<int>();
                string section = null;
                for (int i = 0; i < tags.Count; i++)
                {
                    IntPtr tag = tags[i];
                    string name = TagName(tag);
                    uint value;
                    if (*(int*)((byte*)tag + 12) != 0)
                        section = name == section ? null : section;
                    else if (name == RULE.ABILITY && uint.TryParse(TagAttribute(tag, RULE.SCORE), out value))
                    {
                        for (uint score = 0; score < num_scores(); score++)
                            if (score_name(score) == TagAttribute(tag, RULE.NAME))
                                set_score(score, value);
                    }
                    else if (name == RULE.STRING && TagAttribute(tag, RULE.NAME) != null)
                        SetTextString(TagAttribute(tag, RULE.NAME), TagAttribute(tag, RULE.VALUE));
                    else if (name == RULE.CAMPAIGN || name == RULE.LOOT || name == RULE.USEREDIT || name == RULE.RULES)
                    {
                        section = *(int*)((byte*)tag + 16) != 0 || !full ? null : name;
                        if (section == RULE.CAMPAIGN)
                            CampaignSetting.name = TagAttribute(tag, RULE.NAME);
                        else if (section == RULE.LOOT)
                            loot.Add(i);
                        else if (section == RULE.USEREDIT)
                            edits.Add(i);
                    }
                    else if (section == RULE.RULES)
                        Module1.AddRuleFromTag(table, db, Module1.rules_element(character->mGrabbagElement), (D20XML.Tag*)tag, name);
                    else if (section == RULE.CAMPAIGN && name == RULE.RULES_ELEMENT)
                    {
                        RulesElement* elem = TagElement(tags, i);
                        if (elem != null && TagAttribute(tag, RULE.LEGALITY) == RULE.ILLEGAL)
                            CampaignSetting.AddHouserule(elem);
                        else
                            CampaignSetting.RestrictElement(elem);
                    }
                    else if (section == null && name == RULE.RULES_ELEMENT && TagAttribute(tag, RULE.GRANTER_NAME) != null)
                        choices.Add(i);
                }
                for (bool made = true; made; )
                {
                    Update();
                    made = false;
                    foreach (int i in choices.ToArray())
                    {
                        if (MakeSavedChoice(tags, i) && choices.Remove(i))
                            made = true;
                    }
                    foreach (int i in edits.ToArray())
                    {
                        uint number;
                        CharLevel* level = uint.TryParse(TagAttribute(tags[i], RULE.LEVEL), out number) ? GetLevel(number) : null;
                        if (level == null)
                            continue;
                        // The rules inside the UserEdit tag go on the level's own rules element.
                        for (int j = i + 1; *(int*)((byte*)tags[j] + 12) == 0; j++)
                            Module1.AddRuleFromTag(table, db, Module1.rules_element(level->mChargenOrigClass), (D20XML.Tag*)tags[j], TagName(tags[j]));
                        made = true;
                        edits.Remove(i);
                    }
                }
                foreach (int i in loot)
                {
                    // The first RulesElement inside the loot tag is the base, a second one the
                    // enchantment; an equip that the slot refuses now leaves the items unequipped.
                    var elems = new List<IntPtr>();
                    int count, equip;
                    for (int j = i + 1; TagName(tags[j]) != RULE.LOOT; j++)
                    {
                        if (TagName(tags[j]) == RULE.RULES_ELEMENT && *(int*)((byte*)tags[j] + 12) == 0)
                            elems.Add((IntPtr)TagElement(tags, j));
                    }
                    int.TryParse(TagAttribute(tags[i], RULE.COUNT), out count);
                    int.TryParse(TagAttribute(tags[i], RULE.EQUIP_COUNT), out equip);
                    RulesElement* @base = elems.Count > 0 ? (RulesElement*)elems[0] : null, enchant = elems.Count > 1 ? (RulesElement*)elems[1] : null;
                    if (AddLoot(@base, enchant, count, equip, false) == null)
                        AddLoot(@base, enchant, count, 0, false);
                }
                Update();
                CharacterNote.Update(this);
                return true;
            }
            finally
            {
                foreach (IntPtr tag in tags)
                    Module1.ReleaseTag((D20XML.Tag*)tag, 1u);
            }
        }

        static string TagName(IntPtr tag)
        {
            return new string(*(char**)tag);
        }

        static string TagAttribute(IntPtr tag, string name)
        {
            char* value = Module1.GetTagAttribute((D20XML.Tag*)tag, name);
            return value == null ? null : new string(value);
        }

        /// <summary>
        /// Every tag closed in order and nothing after the root, a D20Character of this system.
        /// </summary>
        bool IsCharacterFile(List<IntPtr> tags)
        {
            var open = new Stack<string>();
            foreach (IntPtr tag in tags)
            {
                if (tag != tags[0] && open.Count == 0)
                    return false;
                if (*(int*)((byte*)tag + 12) != 0 && (open.Count == 0 || open.Pop() != TagName(tag)))
                    return false;
                if (*(int*)((byte*)tag + 12) == 0 && *(int*)((byte*)tag + 16) == 0)
                    open.Push(TagName(tag));
            }
            return tags.Count > 0 && open.Count == 0 && TagName(tags[0]) == RULE.D20CHARACTER &&
                string.Equals(TagAttribute(tags[0], RULE.GAME_SYSTEM), RulesSystem(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The element a RulesElement tag names, by internal-id (else name) and type. One with
        /// legality="houserule" is the custom element of that name and type, made again with the
        /// description and URL of the Flavor and specific tags inside it.
        /// </summary>
        RulesElement* TagElement(List<IntPtr> tags, int i)
        {
            D20Type* type = null;
            string name = TagAttribute(tags[i], RULE.NAME), desc = null, url = null;
            fixed (char* typeName = TagAttribute(tags[i], RULE.TYPE))
                type = typeName == null ? null : Module1.FindTypeByName(this, typeName);
            if (TagAttribute(tags[i], RULE.LEGALITY) != RULE.ILLEGAL)
                return FindRulesElement(TagAttribute(tags[i], RULE.INTERNAL_ID) ?? name, type);
            for (int j = i + 1; *(int*)((byte*)tags[i] + 16) == 0 && TagName(tags[j]) != RULE.RULES_ELEMENT; j++)
            {
                if (TagName(tags[j]) == RULE.FLAVOR_TEXT && *(int*)((byte*)tags[j] + 12) == 0)
                    desc = new string(*(char**)((byte*)tags[j] + 8));
                else if (TagName(tags[j]) == RULE.SPECIFIC && TagAttribute(tags[j], RULE.NAME) == RULE.URL)
                    url = new string(*(char**)((byte*)tags[j] + 8));
            }
            fixed (char* n = name, d = desc, u = url)
                return type == null || n == null ? null : Module1.FindRulesElementCustom(this, n, type, d, u);
        }

        /// <summary>
        /// Makes a saved choice (a RulesElement tag with granter-name) again in an open choice of
        /// the element's type that its granter opened at its level, the first one that offers the
        /// element, else the first one; false while there is none, or while the character does not
        /// hold yet the element that the choice gives up (replaces).
        /// </summary>
        bool MakeSavedChoice(List<IntPtr> tags, int i)
        {
            RulesElement* elem = TagElement(tags, i);
            D20Choice* found = null;
            for (D20Choice* choice = elem == null ? null : IterateCharChoices((D20Choice*)null, elem->type); choice != null; choice = IterateCharChoices(choice, elem->type))
            {
                RulesElement* owner = Module1.rules_element(choice->mOwner);
                CharLevel* level = Module1.GetChoiceLevel(choice);
                if (Module1.GetChoiceElement(choice) != null || (level != null && level->mLevelNum.ToString() != TagAttribute(tags[i], RULE.LEVEL)) ||
                        Module1.LootKey(this, owner) != TagAttribute(tags[i], RULE.GRANTER_NAME))
                    continue;
                bool offered = Module1.IsFeatureAvailable(this, elem) && Module1.ElementMatchesCategory(this, elem, &choice->mMatch);
                if (found == null || offered)
                    found = choice;
                if (offered)
                    break;
            }
            RulesElement* lost = found == null ? null : FindRulesElement(TagAttribute(tags[i], RULE.REPLACES), elem->type);
            if (found == null || (lost != null && RulesToCharElement(lost) == null))
                return false;
            Module1.LoseChoiceElement(found, this, lost);
            Module1.UpdateChoiceElement(found, this, elem);
            return true;
        }
    }
}
