/*
 * Exposes a native character-building state to managed callers by reading and writing raw pointers
 * into a character record, a rules database and a string table, all held in the fields below. The
 * central path is the rebuild in UpdateInternal: it clears the character's derived state,
 * reapplies ability scores and then each active level's elements twice, collects the elements
 * flagged as owned, and finally computes stats, tallies loot and refreshes choices, copying its
 * legal and complete flags into the fields. History picks how many levels count as active by
 * setting a cutoff level, and triggers Update whenever that cutoff changes. User edits and
 * grab-bag grants are stored as rule lists on level elements and on the grab-bag element, so they
 * only take effect at the next rebuild. Delete, Reset, Preserve and Restore move ownership of the
 * character and campaign setting in and out.
 */
using System;
using System.Security.Policy;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Collections.ObjectModel;
using Wizards.DDI;

namespace D20RulesEngine
{
    public unsafe partial class D20Workspace
    {
        /// <summary>
        /// String table owned by this workspace: Delete frees it, and GetCharStat and the user-edit
        /// methods copy strings into it.
        /// </summary>
        public StringTableStruct* table;
        /// <summary>
        /// Rules database whose fixed slots hold the stock type pointers returned by the StockType
        /// accessors; Delete deletes it.
        /// </summary>
        public RulesDB* db;
        /// <summary>
        /// Set by AcquireRights and reset by ReleaseRights; HasRights also needs db_loaded, and
        /// UpdateInternal and History stop early without it.
        /// </summary>
        public bool rights;
        /// <summary>
        /// Native character record that most accessors dereference without a null check; History is
        /// the exception and returns true on null. Preserve sets it to null after handing it to a
        /// CharSave.
        /// </summary>
        public D20Character* character;
        public Int32 version;
        public char* rules_system;
        /// <summary>
        /// Set when Reset cannot create a character; every later Reset then returns false at once
        /// and Failed reports it.
        /// </summary>
        bool failed;
        /// <summary>
        /// HasRights needs this set as well as rights.
        /// </summary>
        bool db_loaded;
        /// <summary>
        /// Null-terminated array built by SetEntitlements with calloc, and released through
        /// FreeEntitlements.
        /// </summary>
        public RulesElement** entitlements;
        public Campaign CampaignSetting;
        /// <summary>
        /// Both start true in the constructors and in Reset; UpdateInternal overwrites them from
        /// the character's flag bytes at +5 and +4.
        /// </summary>
        public bool complete,
                    legal;
        public bool UseAllContent;
        public ObservableCollection<JournalEntry> journalEntries;
        public ObservableCollection<CharacterNote> characterNotes;

        public List<Extension> Extensions;

        /// <summary>
        /// Named extension entry whose name is a raw native character pointer.
        /// </summary>
        public class Extension
        {
            public char* Name;
        };


        /// <summary>
        /// Rule type codes compared with the int at offset 4 of an InternalRule: AddGrabbagElement
        /// writes RT_GRANT, and InternalRulePowerswap tests RT_REPLACE.
        /// </summary>
        public static int RT_GRANT = 3,
            RT_SELECT = 5,
            RT_REPLACE = 6;

        /// <summary>
        /// Bit values 1, 2 and 4, so they can be OR-ed together into one flags word.
        /// </summary>
        public static uint
            NONE = 0,
            PREFER_MELEE = 1,
            PREFER_RANGE = 2,
            UNARMED = 4;

        /// <summary>
        /// Load mode passed to LoadInternal: Load uses LOAD_NONE and LoadLight uses LOAD_LIGHT.
        /// </summary>
        public static uint
            LOAD_NONE = 0,
            LOAD_LIGHT = 1;


        /// <summary>
        /// Levels form a list that starts at character+12 and links through each level's +4;
        /// character+20 is the cutoff level, the first level that does not count. The method
        /// returns the level whose next is that cutoff. Example: with L1→L2→L3 and cutoff L3, it
        /// returns L2. With a null cutoff it returns the last level, and with no levels it returns
        /// null.
        /// </summary>
        public CharLevel* LatestLevel()
        {
            CharLevel* new_level = *(CharLevel**)((byte*)character + 12);
            while (new_level != null &&
                    *(CharLevel**)((byte*)new_level + 4) != *(CharLevel**)((byte*)character + 20))
            {
                new_level = *(CharLevel**)((byte*)new_level + 4);
            }
            return new_level;
        }

        /// <summary>
        /// Rebuilds all derived character state from the stored levels, scores and rule lists. It
        /// returns false when rights are missing, a score cannot be set, or adding an element
        /// fails; auto_opt is only passed on to UpdateSelections.
        /// </summary>
        bool UpdateInternal(bool auto_opt)
        {
            CharLevel* level;
            bool rv = true;

            // Nothing on the character is touched when this check fails.
            if (!HasRights())
                return false;

            *((byte*)character + 4) = 1;
            *((byte*)character + 5) = 1;

            *(int*)((byte*)character + 8) = 0;
            // The flag bytes at +4 (later copied to legal) and +5 (later copied to complete) were
            // just set to 1, so only the later steps can clear them; the level count at +8
            // restarts from zero.
            Module1.CharacterClearElements(character);

            // Counts the active levels into +8. Example: three levels and a null cutoff give 3; a
            // cutoff on the third level gives 2.
            level = *(CharLevel**)((byte*)character + 12);
            while (rv && level != *(CharLevel**)((byte*)character + 20))
            {
                *(int*)((byte*)character + 8) = *(int*)((byte*)character + 8) + 1;
                level = *(CharLevel**)((byte*)level + 4);
            }

            // Limits, database state, proficiencies, resistances and immunities are reset before
            // any element is reapplied, so nothing from the previous rebuild survives.
            Module1.CharacterClearLimits(character);
            Module1.ResetRulesDB(db);
            Module1.InitCharProf(character);
            Module1.InitCharResistances(character);
            Module1.InitCharImmune(character);
            // Score count is at +40, name pointers start at +300 and base values at +44, each
            // entry 4 bytes wide, so score i uses +300+4i and +44+4i.
            for (uint i = 0; i < (uint)*(int*)((byte*)character + 40); i = i + 1)
            {
                if (!Module1.SetCharScore(character,
                        table,
                        *(char**)((byte*)character + 300 + (int)(i * 4)),
                        *(int*)((byte*)character + 44 + (int)(i * 4))))
                {
                    // A score that cannot be set ends the rebuild at once, leaving complete and
                    // legal as they were before the call.
                    return false;
                }
            }
            // Illegal scores only clear the legal flag; the rebuild goes on.
            if (!legal_scores())
            {
                *((byte*)character + 4) = 0;
            }
            // Category options are first initialised with no level, before any level's elements
            // are added.
            Module1.InitCategoryOpt(
                    (CategoryOpt*)((byte*)character + 628),
                    this, null);
            *(int*)((byte*)character + 2968) = 0;
            level = *(CharLevel**)((byte*)character + 12);
            while (rv && level != *(CharLevel**)((byte*)character + 20))
            {
                byte* houserule;
                int edited;
                // A level element that has a rule list at +96 (the user edits counted by
                // UserEditCount) is marked as houserule at +44, which RulesElementHouserule reads,
                // and that clears the legal flag.
                if (*(InternalRule**)((byte*)Module1.rules_element(*(CharElement**)((byte*)level + 20)) + 96) != null)
                    edited = 1;
                else
                    edited = 0;

                houserule = (byte*)Module1.rules_element(*(CharElement**)((byte*)level + 20)) + 44;
                *houserule = (byte)edited;
                if (*houserule != 0)
                {
                    *((byte*)character + 4) = 0;
                }
                // Each level's elements are added twice, applying the level and refreshing
                // category options after each pass. A failed add breaks out of this loop with rv
                // false, which also ends the outer walk.
                for (int pass = 0; pass < 2; pass++)
                {
                    // The element at level+24 is added first, before the grab-bag and level
                    // elements.
                    rv = Module1.AddCharRulesElement(this, *(CharElement**)((byte*)level + 24), level, true);
                    if (!rv)
                        break;
                    // The grab-bag element at character+580 is added only while processing the
                    // first level.
                    if (level == *(CharLevel**)((byte*)character + 12))
                    {
                        rv = Module1.AddCharRulesElement(this, *(CharElement**)((byte*)character + 580), level, true);
                        if (!rv)
                            break;
                    }
                    rv = Module1.AddCharRulesElement(this, *(CharElement**)((byte*)level + 20), level, true);
                    if (!rv)
                        break;
                    Module1.ApplyLevelToElements(character, level);
                    Module1.InitCategoryOpt(
                         (CategoryOpt*)((byte*)character + 628),
                         this, level);
                }

                // A failure here stops the level walk; rv is not changed by it.
                if (!Module1.AddLevelSpecials(this, level))
                    break;

                Module1.ApplyLevelToElements(character, level);
                Module1.InitCategoryOpt(
                     (CategoryOpt*)((byte*)character + 628),
                     this, level);
                // Moves on through the link at +4 until the cutoff level is reached.
                level = *(CharLevel**)((byte*)level + 4);
            }
            *(int*)((byte*)character + 2972) = 0;
            // A set byte at +596 ends the rebuild here, skipping the owned-element pass, stats,
            // loot and selections, and leaving complete and legal untouched.
            if (*((byte*)character + 596) != 0)
                return rv;

            {
                // Walks every character element (head at +28, next at +4) and adds again, with the
                // final argument false, each one flagged as held at any level, using the level
                // stored at its +36.
                CharElement* ch_elem = *(CharElement**)((byte*)character + 28);
                while (ch_elem != null)
                {
                    if (Module1.HasCharLevelFlag(character, Module1.rules_element(ch_elem), null))
                    {
                        rv = Module1.AddCharRulesElement(this, ch_elem,
                                *(CharLevel**)((byte*)ch_elem + 36),
                                false);
                        if (!rv)
                            break;
                    }
                    ch_elem = *(CharElement**)((byte*)ch_elem + 4);
                }
                // Repeats the grab-bag and level-element adds over the active levels with the
                // final argument false; this runs even when the previous loop failed, though the
                // grab-bag add there needs rv.
                level = *(CharLevel**)((byte*)character + 12);
                while (level != *(CharLevel**)((byte*)character + 20))
                {
                    if (level == *(CharLevel**)((byte*)character + 12) &&
                            rv)
                    {
                        rv = Module1.AddCharRulesElement(this, *(CharElement**)((byte*)character + 580),
                                level, false);
                        if (!rv)
                            break;
                    }
                    rv = Module1.AddCharRulesElement(this, *(CharElement**)((byte*)level + 20),
                            level,
                            false);
                    if (!rv)
                        break;
                    level = *(CharLevel**)((byte*)level + 4);
                }
            }

            // Stats are built before the latest level is fetched and ability scores and category
            // options are set up for it.
            Module1.MakeCharacterStats(this);
            level = LatestLevel();
            Module1.InitAbilityScores(character, this);
            Module1.InitCategoryOpt((CategoryOpt*)((byte*)character + 628),
                  this, level);

            // Loot must tally and retrain choices must succeed for rv to stay true; the latest
            // level is applied to the elements again only on that path.
            if (rv)
            {
                if (TallyLoot() && Module1.RetrainChoices(this))
                    rv = true;
                else
                    rv = false;
                Module1.ApplyLevelToElements(character, level);
            }

            // Choices the character no longer owns are removed, and the +596 byte is checked again
            // before selections are updated.
            if (rv)
            {
                Module1.RemoveUnownedChoices(this);

                if (*((byte*)character + 596) != 0)
                    return rv;
            }
            if (rv)
                rv = UpdateSelections(auto_opt);
            // Publishes the flag bytes, which earlier steps may have cleared.
            complete = *((byte*)character + 5) != 0 ? true : false;
            legal = *((byte*)character + 4) != 0 ? true : false;
            return rv;
        }

        /// <summary>
        /// Starts with no table, database, character, entitlements or campaign, with complete and
        /// legal true, then hands the rules system name and progress callback to init.
        /// </summary>
        public D20Workspace(string system, D20Workspace.PROGRESS prog_cb)
        {
            table = null;
            db = null;
            character = null;
            failed = false;
            entitlements = null;
            CampaignSetting = null;
            complete =
                legal = true;
            UseAllContent = false;
            init(system, prog_cb);
        }

        /// <summary>
        /// Same setup as the other constructor, but init gets no progress callback.
        /// </summary>
        public D20Workspace(string system)
        {
            table = null;
            db = null;
            character = null;
            failed = false;
            entitlements = null;
            CampaignSetting = null;
            complete =
            legal = true;
            UseAllContent = false;
            init(system, null);
        }

        //
        // Debugging Operations
        //

        public void MemoryReport()
        {
            Module1.MemoryReport();
        }

        //
        // Database Operations
        //

        public void FreeEntitlements()
        {
            // Safe to call repeatedly, because the pointer is cleared after it is freed.
            if (entitlements != null)
            {
                Module1.free((void*)entitlements);
                entitlements = null;
            }
        }

        /// <summary>
        /// Replaces the entitlement array: the old one is freed first, and a null list or a failed
        /// allocation leaves entitlements null.
        /// </summary>
        public void SetEntitlements(List<string> sources)
        {
            this.FreeEntitlements();
            if (sources == null)
                return;

            // Count + 2 slots of 4 bytes each, for the listed sources, "Core" and a null
            // terminator. Example: two sources give [s0, s1, Core, null].
            entitlements = (RulesElement**)Module1.calloc((uint)(sources.Count + 2), 4);
            if (entitlements == null)
                return;

            int i;
            for (i = 0; i < sources.Count; i++)
            {
                entitlements[i] = FindRulesElement(sources[i], StockTypeSource());
            }
            // Core is appended after the given sources, so it is present even when the list is
            // empty.
            entitlements[i] = FindRulesElement("Core", StockTypeSource());
            i++;
            entitlements[i] = null;
        }

        /// <summary>
        /// Does nothing.
        /// </summary>
        public static void Initialize()
        {
        }

        /// <summary>
        /// Releases everything the workspace owns, in this order: entitlements, the rights state,
        /// the campaign setting, then the character, the database and the string table.
        /// </summary>
        public void Delete()
        {
            FreeEntitlements();
            // The current rights flag is passed to SetRights before anything is freed;
            // ReleaseRights does the same.
            Module1.SetRights(rights);
            if (CampaignSetting != null)
            {
                IDisposable m1 = CampaignSetting;
                if (m1 != null)
                    m1.Dispose();
                m1 = null;
            }
            CampaignSetting = null;
            if (character != null)
            {
                Module1.CharacterDelete(this, character);
            }
            if (db != null)
            {
                Module1.DatabaseDelete(this, db);
            }
            if (table != null)
            {
                Module1.FreeStringTable(table);
            }
        }

        public bool Failed()
        {
            return failed;
        }
        /// <summary>
        /// Returns false without checking anything.
        /// </summary>
        public bool RightsNeeded()
        {
            return false;
        }

        //
        // Rights Operations
        //

        public bool AcquireRights(string username, string password)
        {
            // Stores the result of checking the credentials, so a failed check also withdraws
            // rights held before.
            rights = Module1.ValidateCredentials(username, password);
            return rights;
        }

        public void ReleaseRights()
        {
            // Passes the current flag to SetRights, then replaces it with whatever DenyAccess
            // returns.
            Module1.SetRights(rights);
            rights = Module1.DenyAccess();
        }

        public bool RightsAcquired()
        {
            return rights;
        }

        public bool HasRights()
        {
            // Both conditions are needed; rights alone are not enough before the database is
            // loaded.
            return rights && db_loaded ? true : false;
        }

        public bool InitDatabase()
        {
            // Loads the database with no progress callback.
            return InitDatabase((PROGRESS)null);
        }

        //
        // Input Parameters
        //

        public string RulesSystem()
        {
            // Copies the native rules system name into a managed string.
            return new string(rules_system);
        }

        /// <summary>
        /// Level numbers start at 1: GetLevel(1) is the head of the list, 0 returns null, and a
        /// number past the end returns null. The cutoff is ignored.
        /// </summary>
        public CharLevel* GetLevel(uint level_num)
        {
            if (level_num < 1)
                return null;

            CharLevel* level = *(CharLevel**)((byte*)character + 12);
            while (level != null && level_num > 1)
            {
                level = *(CharLevel**)((byte*)level + 4);
                level_num--;
            }
            return level;
        }

        /// <summary>
        /// Returns true without checking anything.
        /// </summary>
        public bool UseEssentialsRules()
        {
            return true;
        }

        /// <summary>
        /// Reads a flag byte on the element.
        /// </summary>
        public bool RulesElementIsEssentials(RulesElement* elem)
        {
            return *((byte*)elem + 641) != 0 ? true : false;
        }

        //
        // Ability Scores
        //

        public uint num_scores()
        {
            // Score count is read from character+40, the same value the UpdateInternal loop uses.
            return (uint)*(int*)((byte*)character + 40);
        }

        /// <summary>
        /// Out-of-range indexes give an empty name.
        /// </summary>
        public string score_name(uint index)
        {
            if (index >= (uint)*(int*)((byte*)character + 40))
                return "";
            return new string(*(char**)((byte*)character + 300 + (int)(index * 4)));
        }

        /// <summary>
        /// Out-of-range indexes give 0.
        /// </summary>
        public uint score_base(uint index)
        {
            if (index >= (uint)*(int*)((byte*)character + 40))
                return 0;
            return (uint)*(int*)((byte*)character + 44 + (int)(index * 4));
        }

        /// <summary>
        /// The modifier comes from score_value, not from the base value.
        /// </summary>
        public int score_mod(uint index)
        {
            return Module1.AbilityModifier((int)score_value(index));
        }

        /// <summary>
        /// Writes the base value with no range check; it takes effect when UpdateInternal passes it
        /// to SetCharScore.
        /// </summary>
        public void set_score(uint index, uint value)
        {
            *(int*)((byte*)character + 44 + (int)(index * 4)) = (int)value;
        }

        /// <summary>
        /// The score block at character+40 (count followed by values) is passed to the native
        /// helpers as one AbilityBlock.
        /// </summary>
        public bool legal_scores()
        {
            return Module1.AbilityScoreLegal((AbilityBlock*)((byte*)character + 40));
        }

        public int AbilityMod(int value)
        {
            return Module1.AbilityModifier(value);
        }

        public int score_pointvalue()
        {
            return Module1.AbilityScorePointValue((AbilityBlock*)((byte*)character + 40));
        }

        public bool blank_scores()
        {
            return Module1.AbilityScoresBlank((AbilityBlock*)((byte*)character + 40));
        }

        //
        // Characters
        //

        public uint Level()
        {
            // Reads the level number stored at +12 of the latest active level, or 0 when there is
            // none.
            CharLevel* level = LatestLevel();
            return level == null ? 0 : (uint)*(int*)((byte*)level + 12);
        }

        /// <summary>
        /// Reads the level with all levels active and then passes the earlier level number back to
        /// History as a count of levels to keep. Each History call that moves the cutoff also runs
        /// Update.
        /// </summary>
        public uint ActualLevel()
        {
            uint rv;
            uint l = Level();
            History(-1);
            rv = Level();
            History((int)l);
            return rv;
        }

        /// <summary>
        /// Sets the cutoff so that exactly `level` levels count; zero or a negative value clears
        /// the cutoff so all levels count. Update runs only when the cutoff actually changes, and
        /// the result is Update's result.
        /// </summary>
        public bool History(int level)
        {
            if (character == null)
                return true;

            CharLevel* old_level = null;
            CharLevel* new_level = null;

            old_level = *(CharLevel**)((byte*)character + 20);
            if (!HasRights())
                return false;

            *(CharLevel**)((byte*)character + 20) = null;

            // Example: History(2) on L1→L2→L3 steps from L1 to L2 and then to L3, and sets the
            // cutoff to L3, so L1 and L2 stay active.
            if (level > 0)
            {
                new_level = *(CharLevel**)((byte*)character + 12);

                while (level-- > 0)
                {
                    new_level = *(CharLevel**)((byte*)new_level + 4);
                    if (new_level == null)
                        return false;
                }
                *(CharLevel**)((byte*)character + 20) = new_level;
            }

            // An unchanged cutoff returns true without a rebuild.
            if (old_level == *(CharLevel**)((byte*)character + 20))
                return true;
            else
            {
                return Update();
            }
        }

        /// <summary>
        /// Linear search of the character element list for the element wrapping elem; returns null
        /// if none does.
        /// </summary>
        public CharElement* RulesToCharElement(RulesElement* elem)
        {
            for (CharElement* ch = *(CharElement**)((byte*)character + 28); ch != null; ch = *(CharElement**)((byte*)ch + 4))
            {
                if (Module1.rules_element(ch) == elem)
                    return ch;
            }
            return null;
        }

        public CharElement* CharElementParent(CharElement* ch_elem)
        {
            return *(CharElement**)((byte*)ch_elem + 56);
        }

        /// <summary>
        /// Wraps the native choice at +60 in a new managed object, or returns null when there is
        /// none.
        /// </summary>
        public M_D20Choice CharElementChoice(CharElement* ch_elem)
        {
            return *(D20Choice**)((byte*)ch_elem + 60) == null ? null : new M_D20Choice(*(D20Choice**)((byte*)ch_elem + 60));
        }

        public bool IsCharElementChoice(CharElement* ch_elem)
        {
            return *(D20Choice**)((byte*)ch_elem + 60) != null ? true : false;
        }

        public string RulesElementName(RulesElement* elem)
        {
            return new string(Module1.StrChars((StringTableStr*)((byte*)elem + 52)));
        }

        /// <summary>
        /// Returns an empty string when the character element has no rules element.
        /// </summary>
        public string RulesElementName(CharElement* elem)
        {
            return Module1.rules_element(elem) == null ? "" : new string(Module1.StrChars((StringTableStr*)((byte*)Module1.rules_element(elem) + 52)));
        }

        public uint RulesElementIndex(RulesElement* elem)
        {
            return (uint)*(int*)((byte*)elem + 4);
        }

        /// <summary>
        /// Starts from the head of the element list when prev is null, and otherwise from prev's
        /// successor. With a type given, it skips elements whose rules element is missing, has
        /// another type, or is not held at the given level; for the power type it also skips
        /// internal elements. Without a type, every element is returned in order.
        /// </summary>
        public CharElement* IterateCharElements(CharElement* prev, D20Type* type, CharLevel* level)
        {
            if (prev == null)
                prev = *(CharElement**)((byte*)character + 28);
            else
                prev = *(CharElement**)((byte*)prev + 4);
            if (type != null)
            {
                while (prev != null &&
                       (Module1.rules_element(prev) == null ||
                        *(D20Type**)((byte*)Module1.rules_element(prev) + 76) != type ||
                        !Module1.HasCharLevelFlag(character, Module1.rules_element(prev), level) ||
                        (type == StockTypePower() &&
                         Module1.IsInternalRulesElement(Module1.rules_element(prev)))
                       )
                      )
                    prev = *(CharElement**)((byte*)prev + 4);
            }

            return prev;
        }

        /// <summary>
        /// Passes a null level, which HasCharLevelFlag is also given by HasRulesElement.
        /// </summary>
        public CharElement* IterateCharElements(CharElement* prev, D20Type* type)
        {
            return IterateCharElements(prev, type, null);
        }

        public bool CharElementLegal(CharElement* chelem)
        {
            return *((byte*)chelem + 48) != 0 ? true : false;
        }

        public bool IsSpellbook(CharElement* chelem)
        {
            return Module1.IsSpellbook(this, chelem);
        }

        public bool HasRulesElement(RulesElement* elem)
        {
            return Module1.HasCharLevelFlag(character, elem, null);
        }

        public bool RulesElementCustom(RulesElement* elem)
        {
            return *((byte*)elem + 45) != 0 ? true : false;
        }

        public bool RulesElementHouserule(RulesElement* elem)
        {
            return *((byte*)elem + 44) != 0 ? true : false;
        }

        /// <summary>
        /// The next rules element is read from +8, with null passed through.
        /// </summary>
        public RulesElement* RulesElementNext(RulesElement* prev)
        {
            return prev == null ? null : *(RulesElement**)((byte*)prev + 8);
        }

        public bool IsPrereq(RulesElement* elem, RulesElement* prereq)
        {
            return Module1.ElementRequiresPrereq(this, elem, prereq);
        }

        public int RulesElementSourceCount(RulesElement* elem)
        {
            return *(int*)((byte*)elem + 40);
        }

        public string RulesElementCategory(RulesElement* elem)
        {
            return new string(Module1.StrChars((StringTableStr*)((byte*)elem + 112)));
        }

        public int RulesElementSpecificCount(RulesElement* elem)
        {
            return *(int*)((byte*)elem + 100);
        }

        /// <summary>
        /// Field names and values are two parallel arrays at +104 and +108, holding as many entries
        /// as the count at +100, each entry 4 bytes apart. An index outside 0..count-1 gives an
        /// empty string.
        /// </summary>
        public string RulesElementSpecificField(RulesElement* elem, int count)
        {
            if (count < 0 ||
                count >= *(int*)((byte*)elem + 100))
                return "";

            return new string(Module1.StrChars((StringTableStr*)(*(byte**)((byte*)elem + 104) + count * 4)));
        }

        public string RulesElementSpecificValue(RulesElement* elem, int count)
        {
            if (count < 0 ||
                count >= *(int*)((byte*)elem + 100))
                return "";

            return new string(Module1.StrChars((StringTableStr*)(*(byte**)((byte*)elem + 108) + count * 4)));
        }

        /// <summary>
        /// Returns false without checking anything.
        /// </summary>
        public bool RulesElementSpecificIsHidden(RulesElement* elem, int count)
        {
            return false;
        }

        /// <summary>
        /// Counts the comma-separated names in the power's _AugmentVersions field. Example: "a,b,c"
        /// gives 3; a missing or empty field gives 0.
        /// </summary>
        public uint PowerAugmentCount(RulesElement* power)
        {
            char[] spl_chars;
            string prev_names;
            string[] names;

            if (string.IsNullOrEmpty(prev_names = RulesElementField(power, "_AugmentVersions")))
                return 0;

            spl_chars = new char[1];
            spl_chars[0] = ',';

            names = prev_names.Split(spl_chars);
            return (uint)names.Length;
        }

        /// <summary>
        /// Returns the rules element named at position `version` in the same comma list, searched
        /// without a type, or null when the field is empty or the index is past the end.
        /// </summary>
        public RulesElement* AugmentPowerVersion(RulesElement* power, uint version)
        {
            string prev_names;
            char[] spl_chars;
            string[] names;

            if (string.IsNullOrEmpty(prev_names = RulesElementField(power, "_AugmentVersions")))
                return null;

            spl_chars = new char[1];
            spl_chars[0] = ',';

            names = prev_names.Split(spl_chars);
            if (version >= names.Length)
                return null;

            return FindRulesElement(names[version], null);
        }


        //
        // Rules Element Access
        //

        public uint CharPowerAugmentCount(RulesElement* power)
        {
            // A power that has versions but is not an unlocked augmentable power is reported as
            // having only one.
            uint rv = PowerAugmentCount(power);
            if (rv > 0 && !IsUnlockedAugmentablePower(power))
                rv = 1;
            return rv;
        }

        public RulesElement* CharAugmentPowerVersion(RulesElement* power, uint version)
        {
            return AugmentPowerVersion(power, version);
        }

        public D20Type* RulesElement_type(RulesElement* elem)
        {
            return *(D20Type**)((byte*)elem + 76);
        }

        /// <summary>
        /// Only elements of the stock power type are passed to the native basic-attack test; null
        /// gives false.
        /// </summary>
        public bool IsBasicAttack(RulesElement* elem)
        {
            if (elem == null ||
                *(D20Type**)((byte*)elem + 76) != StockTypePower())
                return false;

            return Module1.IsBasicAttack(this, elem);
        }

        public bool IsParagon(RulesElement* elem)
        {
            return Module1.RulesElementIsAParagonPath(db, elem);
        }

        public bool IsEpic(RulesElement* elem)
        {
            return Module1.RulesElementIsAEpicDestiny(db, elem);
        }

        public string RulesElementID(RulesElement* elem)
        {
            return new string(Module1.StrChars((StringTableStr*)((byte*)elem + 56)));
        }

        public string RulesElementFMPID(CharElement* elem)
        {
            return RulesElementFMPID(Module1.rules_element(elem));
        }

        public string RulesElementShortDesc(RulesElement* elem)
        {
            return new string(Module1.StrChars((StringTableStr*)((byte*)elem + 60)));
        }

        public string RulesElementPrereqs(RulesElement* elem)
        {
            return new string(Module1.StrChars((StringTableStr*)((byte*)elem + 88)));
        }

        public string RulesElementIntPrereqs(RulesElement* elem)
        {
            return new string(Module1.StrChars((StringTableStr*)((byte*)elem + 84)));
        }

        public string RulesElementDescription(RulesElement* elem)
        {
            return Module1.DescriptionText(this, Module1.StrChars((StringTableStr*)((byte*)elem + 68)));
        }

        public Prereq* RulesElement_internal_prereqs(RulesElement* elem)
        {
            return *(Prereq**)((byte*)elem + 80);
        }

        public InternalRule* RulesElement_rules(RulesElement* elem)
        {
            return *(InternalRule**)((byte*)elem + 96);
        }

        public InternalRule* InternalRule_next(InternalRule* rule)
        {
            return *(InternalRule**)rule;
        }

        public int InternalRule_rule_type(InternalRule* rule)
        {
            return *(int*)((byte*)rule + 4);
        }

        /// <summary>
        /// True only for rule type 8 with neither a name at +12 nor a string at +1724.
        /// </summary>
        public bool InternalRuleIsModifyPrev(InternalRule* rule)
        {
            return *(int*)((byte*)rule + 4) == 8 &&
                   Module1.StrChars((StringTableStr*)((byte*)rule + 12)) == null &&
                   Module1.StrChars((StringTableStr*)((byte*)rule + 1724)) == null ? true : false;
        }

        public string InternalRuleGetField(InternalRule* rule)
        {
            // A null string gives a null result rather than an empty string; InternalRuleGetValue
            // does the same with the value at +604.
            return Module1.StrChars((StringTableStr*)((byte*)rule + 1712)) == null ? null : new string(Module1.StrChars((StringTableStr*)((byte*)rule + 1712)));
        }

        public string InternalRuleGetValue(InternalRule* rule)
        {
            return Module1.StrChars((StringTableStr*)((byte*)rule + 604)) == null ? null : new string(Module1.StrChars((StringTableStr*)((byte*)rule + 604)));
        }

        public string InternalRule_name(InternalRule* rule)
        {
            return new string(Module1.StrChars((StringTableStr*)((byte*)rule + 12)));
        }

        public D20Type* InternalRule_type(InternalRule* rule)
        {
            return *(D20Type**)((byte*)rule + 16);
        }

        public bool InternalRuleIsRetrain(InternalRule* rule)
        {
            return *((byte*)rule + 1704) != 0 ? true : false;
        }

        public int InternalRuleAtLevelMin(InternalRule* rule)
        {
            return *(int*)((byte*)rule + 596);
        }

        public int InternalRuleAtLevelMax(InternalRule* rule)
        {
            return *(int*)((byte*)rule + 600);
        }

        public string InternalRulePowerswap(InternalRule* rule)
        {
            // Only replace rules (RT_REPLACE) carry a power swap; anything else gives
            // null.
            return *(int*)((byte*)rule + 4) != RT_REPLACE ||
                   Module1.StrChars((StringTableStr*)((byte*)rule + 1168)) == null ? null : new string(Module1.StrChars((StringTableStr*)((byte*)rule + 1168)));
        }

        /// <summary>
        /// Prereqs form a tree: left child at +4, right child at +8, element at +16, minimum level
        /// at +36.
        /// </summary>
        public Prereq* Prereq_left(Prereq* pre)
        {
            return *(Prereq**)((byte*)pre + 4);
        }

        public Prereq* Prereq_right(Prereq* pre)
        {
            return *(Prereq**)((byte*)pre + 8);
        }

        public RulesElement* Prereq_element(Prereq* pre)
        {
            return *(RulesElement**)((byte*)pre + 16);
        }

        public uint Prereq_levelMin(Prereq* pre)
        {
            return (uint)*(int*)((byte*)pre + 36);
        }


        //
        // Character Information
        //

        public int StockStatHalfLevel()
        {
            // Each stock stat is looked up by its fixed name through GetCharStat; a stat that is
            // not found reads as 0.
            return GetCharStat("HALF-LEVEL");
        }

        public int StockStatWeight()
        {
            return GetCharStat("Weight");
        }

        public int StockStatSTR()
        {
            return GetCharStat("Strength");
        }

        public int StockStatXPNeeded()
        {
            return GetCharStat("XP Needed");
        }

        public int StockStatArmorPenalty()
        {
            return GetCharStat("Armor Penalty");
        }

        public int StockStatBaseActionPoints()
        {
            return GetCharStat("_BaseActionPoints");
        }

        public int StockStatStrLoadAdjust()
        {
            return GetCharStat("StrLoadAdjust");
        }

        /// <summary>
        /// Builds a temporary key from the managed name and passes its address to the pointer
        /// overload.
        /// </summary>
        internal int GetCharStat(string name)
        {
            StringTableStr key = new StringTableStr(name);
            return GetCharStat(&key);
        }

        public int GetCharStat(StringTableStr* name)
        {
            if (Module1.StrChars(name) == null)
                return 0;
            // The stats hang on this workspace's own entry of the name, whichever table the key is in.
            StringTableStr own;
            Module1.AssignStringRef(&own, Module1.StrChars(name), table);
            // The stat pointer sits at +20 of the entry that FindStatEntry returns; a null pointer
            // there gives 0.
            D20Stat* stat = *(D20Stat**)((byte*)Module1.FindStatEntry(&own) + 20);
            return stat == null ? 0 : Module1.GetCharStatValue(this, null, stat, null, null, null);
        }

        public bool StatAddApplies(D20StatAdd* add)
        {
            return Module1.CharStatAddApplies(this, null, add);
        }

        public CharElement* StatAddSource(D20StatAdd* add)
        {
            return *(CharElement**)((byte*)add + 44);
        }

        public string StatAddType(D20StatAdd* add)
        {
            return new string(Module1.StrChars((StringTableStr*)add));
        }

        public string StatAddCondition(D20StatAdd* add)
        {
            return new string(Module1.StrChars((StringTableStr*)((byte*)add + 4)));
        }

        public int StatAddValue(D20StatAdd* add)
        {
            return *(int*)((byte*)add + 16);
        }

        /// <summary>
        /// Unlike StatAddValue, which returns the stored number at +16, this evaluates the add
        /// through the native helper.
        /// </summary>
        public int StatAddComputeValue(D20StatAdd* add)
        {
            return Module1.ComputeStatAddValue(this, null, add, null, null, null);
        }

        public D20Stat* StatAddLinked(D20StatAdd* add)
        {
            return *(D20Stat**)((byte*)add + 52);
        }

        public bool StatAddAbilMod(D20StatAdd* add)
        {
            return *((byte*)add + 24) != 0 ? true : false;
        }


        //
        // Character Update
        //
        public bool Update()
        {
            // Both entry points share DoUpdate and differ only in the flag they pass.
            return DoUpdate(false);
        }

        public bool AutoUpdate()
        {
            return DoUpdate(true);
        }


        //
        // Options
        //
        public M_D20Choice M_NextAutoChoice()
        {
            // Starts the automatic-choice search from the beginning and wraps the result, or
            // returns null.
            D20Choice* n = NextAutoChoice(null, false);
            return n != null ? new M_D20Choice(n) : null;
        }

        /// <summary>
        /// The managed iterators unwrap prev, call the native overload and wrap its result, so a
        /// null prev starts a fresh walk and null marks the end.
        /// </summary>
        public M_D20Choice IterateCharChoices(M_D20Choice prev, D20Type* type)
        {
            D20Choice* next = IterateCharChoices(prev == null ? null : prev.wrapped, type);
            return next != null ? new M_D20Choice(next) : null;
        }

        public M_D20Choice IterateReplaceChoices(M_D20Choice prev)
        {
            D20Choice* next = IterateReplaceChoices(prev == null ? null : prev.wrapped);
            return next != null ? new M_D20Choice(next) : null;
        }

        public M_D20Choice IterateExistingChoices(M_D20Choice prev)
        {
            D20Choice* next = IterateExistingChoices(prev == null ? null : prev.wrapped);
            return next != null ? new M_D20Choice(next) : null;
        }

        /// <summary>
        /// Walks the choice list starting at character+556 (next at +4) and returns the next choice
        /// that is visible and has its byte at +24 set.
        /// </summary>
        public D20Choice* IterateExistingChoices(D20Choice* prev)
        {
            if (prev == null)
                prev = *(D20Choice**)((byte*)character + 556);
            else
                prev = *(D20Choice**)((byte*)prev + 4);
            while (prev != null)
            {
                if (Module1.ChoiceVisible(prev, this) && *((byte*)prev + 24) != 0)
                    break;
                prev = *(D20Choice**)((byte*)prev + 4);
            }
            return prev;
        }

        public M_D20Choice IterateNeededChoices(M_D20Choice prev, D20Type* type, bool illegal)
        {
            D20Choice* next = IterateNeededChoices(prev == null ? null : prev.wrapped, type, illegal);
            return next != null ? new M_D20Choice(next) : null;
        }

        public D20Choice* IterateNeededChoices(D20Choice* prev, D20Type* type, bool illegal)
        {
            return IterateNeededChoices(prev, type, illegal, false);
        }

        /// <summary>
        /// True as soon as any class or hybrid class element assigns a deity.
        /// </summary>
        public bool ShouldChooseDeity()
        {
            CharElement* element = null;
            while ((element = IterateCharElements(element, StockTypeClass())) != null)
            {
                if (Module1.DoesClassAssignDeity(this, Module1.rules_element(element)))
                    return true;
            }
            // After the first loop ends, element is null again, so this loop starts from the head
            // of the list.
            while ((element = IterateCharElements(element, StockTypeHybridClass())) != null)
            {
                if (Module1.DoesClassAssignDeity(this, Module1.rules_element(element)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Items whose type is weapon or armor count as base items.
        /// </summary>
        public bool IsBaseItem(RulesElement* @base)
        {
            return (*(D20Type**)((byte*)@base + 76) == StockTypeWeapon() ||
                     *(D20Type**)((byte*)@base + 76) == StockTypeArmor()) ? true : false;
        }

        public bool IsLoot(RulesElement* elem)
        {
            return Module1.IsLootType(this, elem);
        }

        //
        // Character Loot
        //

        public bool IsImplement(RulesElement* item)
        {
            return Module1.GetImplementKitType(this, item) != null ? true : false;
        }

        public bool IsImplement(CharLoot* item)
        {
            return IsImplement(Module1.rules_element(*(CharElement**)((byte*)item + 12)));
        }

        /// <summary>
        /// Returns false for a null item or an item with no base element; IsImplement and IsKiFocus
        /// have no such checks.
        /// </summary>
        public bool IsHolySymbol(CharLoot* item)
        {
            return item != null && *(CharElement**)((byte*)item + 12) != null &&
                IsHolySymbol(Module1.rules_element(*(CharElement**)((byte*)item + 12)));
        }

        public bool IsKiFocus(CharLoot* item)
        {
            return IsKiFocus(Module1.rules_element(*(CharElement**)((byte*)item + 12)));
        }

        /// <summary>
        /// The loot list starts at character+568, and each entry's next pointer is its first field.
        /// </summary>
        public CharLoot* IterateCharLoot(CharLoot* prev)
        {
            if (prev == null)
                return *(CharLoot**)((byte*)character + 568);
            else
                return *(CharLoot**)prev;
        }

        public CharLoot* FindLoot(CharLootID lootID)
        {
            return Module1.FindLootByID(this, lootID, *(CharLoot**)((byte*)character + 568));
        }

        /// <summary>
        /// Returns the first loot entry whose base (+12) and enchantment (+16) elements both match;
        /// a null enchant_elem matches only unenchanted entries.
        /// </summary>
        public CharLoot* FindLoot(RulesElement* base_elem, RulesElement* enchant_elem)
        {
            for (CharLoot* loot = *(CharLoot**)((byte*)character + 568);
                loot != null;
                loot = *(CharLoot**)loot)
            {
                if (Module1.rules_element(*(CharElement**)((byte*)loot + 12)) == base_elem &&
                    Module1.rules_element(*(CharElement**)((byte*)loot + 16)) == enchant_elem)
                    return loot;
            }
            return null;
        }

        /// <summary>
        /// Searches the main loot list first and then a second list at character+624.
        /// </summary>
        public CharLoot* FindWeapon(CharLootID lootID)
        {
            CharLoot* item = Module1.FindLootByID(this, lootID, *(CharLoot**)((byte*)character + 568));
            if (item == null)
                item = Module1.FindLootByID(this, lootID, *(CharLoot**)((byte*)character + 624));
            return item;
        }

        public RulesElement* CharLootBase(CharLoot* loot)
        {
            return Module1.rules_element(*(CharElement**)((byte*)loot + 12));
        }

        public string CharLootName(RulesElement* @base, RulesElement* enchant)
        {
            return Module1.GetEnchantedName(this, @base, enchant);
        }

        public string CharLootName(CharLoot* loot)
        {
            return Module1.GetLootDisplayName(this, loot);
        }

        /// <summary>
        /// Zero or negative weights are stored as -1, which makes CharLootWeight fall back to the
        /// computed weight.
        /// </summary>
        public void SetCharLootWeight(CharLoot* loot, double newWeight)
        {
            if (newWeight <= 0)
                newWeight = -1;
            *(double*)((byte*)loot + 40) = newWeight;
            Module1.CharLootSetModified(this, loot);
        }

        public void SetCharLootSilver(CharLoot* loot, bool silver)
        {
            *(bool*)((byte*)loot + 48) = silver;
            Module1.CharLootSetModified(this, loot);
        }

        public bool CharLootSilver(CharLoot* loot)
        {
            return *((byte*)loot + 48) != 0 ? true : false;
        }

        public bool CharLootShowPowerCard(CharLoot* loot)
        {
            return *((byte*)loot + 56) != 0 ? true : false;
        }

        public void SetCharLootShowPowerCard(CharLoot* loot, bool show)
        {
            *(bool*)((byte*)loot + 56) = show;
            Module1.CharLootSetModified(this, loot);
        }

        public int CharLootCount(CharLoot* loot)
        {
            return *(int*)((byte*)loot + 20);
        }

        public int CharLootEquip(CharLoot* loot)
        {
            return *(int*)((byte*)loot + 24);
        }

        public double CharLootWeight(CharLoot* loot)
        {
            // Example: after SetCharLootWeight(loot, 0) the stored value is -1, so the weight
            // comes from LootWeight of the base and the enchantment.
            return *(double*)((byte*)loot + 40) >= 0 ? *(double*)((byte*)loot + 40) : LootWeight(CharLootBase(loot), CharLootEnchant(loot));
        }

        /// <summary>
        /// The augment is stored as the XML text of a CharLootID at +60 and resolved through
        /// FindLoot; a missing text or a failed parse gives null.
        /// </summary>
        public CharLoot* CharLootAugment(CharLoot* loot)
        {
            if (Module1.StrChars((StringTableStr*)((byte*)loot + 60)) == null)
                return null;

            CharLootID id = CharLootID.FromXML(new string(Module1.StrChars((StringTableStr*)((byte*)loot + 60))));
            return id == null ? null : FindLoot(id);
        }

        public string CharLootSlot(CharLoot* loot)
        {
            return Module1.GetLootItemSlot(this, loot);
        }

        public string CharLootNote(CharLoot* loot)
        {
            // For custom base elements (+45 set) the note is their raw description text at +68, or
            // an empty string; otherwise it is the text string stored under the key
            // CharLootNoteKey returns.
            RulesElement* elem = loot == null || *(CharElement**)((byte*)loot + 12) == null ? null : Module1.rules_element(*(CharElement**)((byte*)loot + 12));

            if (elem != null && *((byte*)elem + 45) != 0)
                return Module1.StrChars((StringTableStr*)((byte*)elem + 68)) == null ? "" : new string(Module1.StrChars((StringTableStr*)((byte*)elem + 68)));
            else
                return GetTextString(Module1.CharLootNoteKey(this, loot));
        }

        public bool CharLootHouserule(CharLoot* loot)
        {
            return *((byte*)loot + 8) != 0 ? true : false;
        }

        public bool CharLootHouseruleEquipped(CharLoot* loot)
        {
            return *((byte*)loot + 9) != 0 ? true : false;
        }

        /// <summary>
        /// Resolves the ID into base and enchantment elements and passes them to the element
        /// overload.
        /// </summary>
        public bool AddEquippedLoot(CharLootID loot, int count)
        {
            return AddEquippedLoot(loot.GetBase(this), loot.GetEnchant(this), count) ? true : false;
        }

        /// <summary>
        /// Loot can be equipped only when it has a non-empty item slot.
        /// </summary>
        public bool CanEquipLoot(CharLoot* loot)
        {
            return !string.IsNullOrEmpty(CharLootItemSlot(loot)) ? true : false;
        }

        public CharLoot* CustomLoot(StringTableStr* custom_name, StringTableStr* url, int count, int equip_count)
        {
            CharLoot* loot;
            RulesElement* base_elem = null;

            // A null name or one whose first character is zero gives null.
            if (Module1.StrChars(custom_name) == null ||
                (*(ushort*)Module1.StrChars(custom_name)) == 0)
                return null;

            // Reuses the base element of an existing loot entry whose name matches without regard
            // to case, so adding a custom item again does not create a second element.
            for (loot = *(CharLoot**)((byte*)character + 568);
                  loot != null;
                  loot = *(CharLoot**)loot)
            {
                if (Module1._wcsicmp(Module1.StrChars((StringTableStr*)((byte*)Module1.rules_element(*(CharElement**)((byte*)loot + 12)) + 52)), Module1.StrChars(custom_name)) == 0)
                {
                    base_elem = Module1.rules_element(*(CharElement**)((byte*)loot + 12));
                    break;
                }
            }
            // Only when no entry matched is a custom magic-item element looked up by name and URL.
            if (base_elem == null)
                base_elem = Module1.FindRulesElementCustom(this, Module1.StrChars(custom_name), StockTypeMagicItem(), null, Module1.StrChars(url));
            if (base_elem == null)
                return null;
            return AddLoot(base_elem, null, count, equip_count, false);
        }

        /// <summary>
        /// Unlike CustomLoot, existing loot is not searched; the custom ritual element is looked up
        /// directly and added once, unequipped.
        /// </summary>
        public CharLoot* CustomRitual(StringTableStr* custom_name, StringTableStr* url)
        {
            if (Module1.StrChars(custom_name) == null ||
                (*(ushort*)Module1.StrChars(custom_name)) == 0)
                return null;

            RulesElement* base_elem = Module1.FindRulesElementCustom(this, Module1.StrChars(custom_name), StockTypeRitual(), null, Module1.StrChars(url));
            if (base_elem == null)
                return null;
            return AddLoot(base_elem, null, 1, 0, false);
        }

        /// <summary>
        /// Clears all loot and adds an adventurer's kit, then simple weapons, with pay passed to
        /// each step.
        /// </summary>
        public void AutoEquip(bool pay)
        {
            string oldWeapon = null;
            Module1.CharClearAllLoot(this, pay);
            Module1.CharAddTypedLoot(this, pay, FindRulesElement("Adventurer's Kit", StockTypeGear()), null, 1);
            // The main-hand weapon text is read before the simple weapons are added and written
            // back afterwards if it was not empty, so an earlier choice is kept.
            oldWeapon = GetTextString("_INTERNAL_MainHandWeapon");
            Module1.AddSimpleWeapons(this, pay);
            if (!string.IsNullOrEmpty(oldWeapon))
            {
                SetTextString("_INTERNAL_MainHandWeapon", oldWeapon);
            }
        }

        public bool IsStaff(CharLoot* loot)
        {
            bool rv;
            RulesElement* @base = Module1.rules_element(*(CharElement**)((byte*)loot + 12));
            rv = IsStaff(@base);
            return rv;
        }

        public D20PowerStats PowerStats(CharLoot* weapon, RulesElement* power)
        {
            return PowerStats(weapon, power, 0);
        }

        public CharLoot* DefaultWeapon(RulesElement* power)
        {
            return Module1.FindDefaultWeapon(this, power);
        }

        public RulesElement* DefaultPower(CharLoot* weapon)
        {
            return DefaultPower(weapon, 0);
        }

        public RulesElement* DefaultPower(CharLoot* weapon, uint flags)
        {
            return Module1.FindDefaultPower(this, weapon, flags);
        }

        public uint BeastAbilityScore(uint index)
        {
            return Module1.ComputeBeastAbilityScore(this, index);
        }

        public bool HasBeast()
        {
            return Module1.HasCompanionElement(this);
        }

        public uint BeastAttackBonus()
        {
            return Module1.CharacterBeastAttackBonus(this);
        }

        public uint BeastHitPoints()
        {
            return Module1.CharacterBeastHitPoints(this);
        }

        public uint BeastHealingSurges()
        {
            return Module1.CharacterBeastHealingSurges(this);
        }

        //
        // User Edits
        //

        /// <summary>
        /// Records a drop (type 4) for the element's ID and type, with the comment, at the end of
        /// the latest level's own rule list; Update then takes the element away from that level on.
        /// </summary>
        public bool UserEditDropRulesElement(RulesElement* element, string comment)
        {
            InternalRule* rule;
            // Fails without creating a rule when there is no element, no active level or no
            // element ID.
            if (element == null || LatestLevel() == null || Module1.StrChars((StringTableStr*)((byte*)element + 56)) == null)
                return false;

            rule = Module1.CreateRuleRecord(this);
            if (rule == null)
                return false;

            *(int*)((byte*)rule + 4) = 4;
            Module1.AssignStringRef((StringTableStr*)((byte*)rule + 8), comment, table);
            Module1.StrCopy((StringTableStr*)((byte*)rule + 12), (StringTableStr*)((byte*)element + 56));
            *(D20Type**)((byte*)rule + 16) = *(D20Type**)((byte*)element + 76);
            // The result is that of AddRuleToLevel.
            return Module1.AddRuleToLevel(LatestLevel(), rule);
        }

        public uint UserEditCount()
        {
            return UserEditCount(LatestLevel());
        }

        /// <summary>
        /// Counts the rule list at +96 of the level's element (level+20), the same list
        /// UpdateInternal checks when it marks houserules; a null level gives 0.
        /// </summary>
        public uint UserEditCount(CharLevel* level)
        {
            InternalRule* current;
            uint count = 0;

            if (level == null)
                return 0;
            current = *(InternalRule**)((byte*)Module1.rules_element(*(CharElement**)((byte*)level + 20)) + 96);
            while (current != null)
            {
                count++;
                current = *(InternalRule**)current;
            }

            return count;
        }

        public string GetUserEditComment(uint count)
        {
            return GetUserEditComment(LatestLevel(), count);
        }

        /// <summary>
        /// The index is 0-based; running past the end gives an empty string. The comment is the
        /// string at +8 of the rule.
        /// </summary>
        public string GetUserEditComment(CharLevel* level, uint count)
        {
            InternalRule* current;

            if (level == null)
                return "";

            current = *(InternalRule**)((byte*)Module1.rules_element(*(CharElement**)((byte*)level + 20)) + 96);
            while (count-- > 0)
            {
                if (current == null)
                    return "";
                current = *(InternalRule**)current;
            }
            if (current == null)
                return "";

            return new string(Module1.StrChars((StringTableStr*)((byte*)current + 8)));
        }

        public bool DeleteUserEdit(uint count)
        {
            return DeleteUserEdit(LatestLevel(), count);
        }

        /// <summary>
        /// Walks to the 0-based index while remembering the previous rule, unlinks the target and
        /// frees it; an index past the end gives false.
        /// </summary>
        public bool DeleteUserEdit(CharLevel* level, uint count)
        {
            InternalRule* current;
            InternalRule* prev = null;

            if (level == null)
                return false;

            current = *(InternalRule**)((byte*)Module1.rules_element(*(CharElement**)((byte*)level + 20)) + 96);
            while (count-- > 0)
            {
                if (current == null)
                    return false;
                prev = current;
                current = *(InternalRule**)current;
            }
            if (current == null)
                return false;

            // Removing the first rule moves the list head on the level element; otherwise the
            // previous rule's link is pointed past the removed one.
            if (prev == null)
                *(InternalRule**)((byte*)Module1.rules_element(*(CharElement**)((byte*)level + 20)) + 96) = *(InternalRule**)current;
            else
                *(InternalRule**)prev = *(InternalRule**)current;
            Module1.FreeRuleRecord(current);
            return true;
        }

        /// <summary>
        /// A stat edit is a rule of type 0; a missing level or an index past the end gives false.
        /// </summary>
        public bool IsStatUserEdit(CharLevel* level, uint count)
        {
            InternalRule* current;

            if (level == null)
                return false;

            current = *(InternalRule**)((byte*)Module1.rules_element(*(CharElement**)((byte*)level + 20)) + 96);
            while (count-- > 0)
            {
                if (current == null)
                    return false;
                current = *(InternalRule**)current;
            }

            return current != null && *(int*)((byte*)current + 4) == 0 ? true : false;
        }

        /// <summary>
        /// For a type-0 rule, amount and name are filled from the strings at +604 and +12 and true
        /// is returned; otherwise both refs are left unchanged.
        /// </summary>
        public bool GetStatUserEdit(CharLevel* level, uint count, ref string amount, ref string name)
        {
            InternalRule* current;

            if (level == null)
                return false;

            current = *(InternalRule**)((byte*)Module1.rules_element(*(CharElement**)((byte*)level + 20)) + 96);
            while (count-- > 0)
            {
                if (current == null)
                    return false;
                current = *(InternalRule**)current;
            }

            if (current != null && *(int*)((byte*)current + 4) == 0)
            {
                amount = Module1.StrToString((StringTableStr*)((byte*)current + 604));
                name = Module1.StrToString((StringTableStr*)((byte*)current + 12));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Records a grant (RT_GRANT) for the element's ID and type at the head of the
        /// grab-bag element's rule list. Elements with no ID, or already granted, are ignored.
        /// </summary>
        public void AddGrabbagElement(RulesElement* elem)
        {
            InternalRule* rule;
            if (Module1.StrChars((StringTableStr*)((byte*)elem + 56)) == null)
                return;

            if (HasGrabbagElement(elem))
                return;

            // The rule is prepended, so the newest grant comes first in the grab-bag element's
            // list.
            rule = Module1.CreateRuleRecord(this);
            if (rule == null)
                return;

            *(int*)((byte*)rule + 4) = RT_GRANT;
            Module1.StrCopy((StringTableStr*)((byte*)rule + 12), (StringTableStr*)((byte*)elem + 56));
            *(D20Type**)((byte*)rule + 16) = *(D20Type**)((byte*)elem + 76);
            *(InternalRule**)rule =
                    *(InternalRule**)((byte*)Module1.rules_element(*(CharElement**)((byte*)character + 580)) + 96);
            *(InternalRule**)((byte*)Module1.rules_element(*(CharElement**)((byte*)character + 580)) + 96) = rule;
        }

        /// <summary>
        /// A grant matches only when it is of type RT_GRANT and has the same ID string and the same
        /// type pointer as the element.
        /// </summary>
        public bool HasGrabbagElement(RulesElement* elem)
        {
            InternalRule* rule = *(InternalRule**)((byte*)Module1.rules_element(*(CharElement**)((byte*)character + 580)) + 96);
            while (rule != null)
            {
                if (*(int*)((byte*)rule + 4) == RT_GRANT &&
                        Module1.StrEquals((StringTableStr*)((byte*)elem + 56), (StringTableStr*)((byte*)rule + 12)) &&
                        *(D20Type**)((byte*)elem + 76) == *(D20Type**)((byte*)rule + 16))
                    return true;
                rule = *(InternalRule**)rule;
            }

            return false;
        }

        public int GrabbagOptionCount()
        {
            // Fixed count of 6.
            return 6;
        }

        /// <summary>
        /// Discards the current character and creates a new one with a new campaign setting.
        /// </summary>
        /// <returns>true if the character could be created.</returns>
        public bool Reset()
        {
            if (failed)
                return false;

            if (CampaignSetting != null)
            {
                IDisposable m = CampaignSetting;
                if (m != null)
                    m.Dispose();
                m = null;
            }

            // The new campaign setting is created before the old character is deleted.
            CampaignSetting = new Campaign(this);

            Module1.CharacterDelete(this, character);
            character = Module1.CharacterCreate(this);
            if (character == null)
            {
                // From here on Failed() is true and every later Reset returns false at once.
                failed = true;
                return false;
            }
            complete = true;
            legal = true;
            // Journal entries and character notes are refreshed for the new character.
            JournalEntry.Update(this);
            CharacterNote.Update(this);
            return true;
        }

        public bool Load(string filename)
        {
            return LoadInternal(filename, LOAD_NONE);
        }

        public bool LoadLight(string filename)
        {
            return LoadInternal(filename, LOAD_LIGHT);
        }

        /// <summary>
        /// Makes all levels active, unlinks the campaign, preserves the character's strings, and
        /// hands the character and campaign to a CharSave. Both fields are then null, so the
        /// workspace no longer owns them until Restore.
        /// </summary>
        public CharSave Preserve()
        {
            CharSave retval = null;
            History(-1);
            CampaignSetting.Unlink(this);
            Module1.PreserveCharStrings(this);
            retval = new CharSave(character, CampaignSetting);
            character = null;
            CampaignSetting = null;
            return retval;
        }

        /// <summary>
        /// Deletes the current character and takes the saved one, restores its strings, swaps in
        /// the saved campaign setting and relinks it, then disposes the CharSave if it is
        /// disposable.
        /// </summary>
        public void Restore(CharSave cs)
        {
            History(-1);
            Module1.CharacterDelete(this, character);
            character = cs.character;
            Module1.RestoreCharStrings(this);
            if (CampaignSetting != null)
            {
                IDisposable m = CampaignSetting;
                if (m != null)
                    m.Dispose();
                m = null;
            }
            CampaignSetting = cs.setting;
            cs.setting.Relink(this);
            {
                IDisposable m = cs as IDisposable;
                if (m != null)
                    m.Dispose();
                m = null;
            }
        }


        /// <summary>
        /// Each stock type accessor reads a type pointer from a fixed slot of the loaded database,
        /// so db must be set.
        /// </summary>
        public D20Type* StockTypeLevel()
        {
            return *(D20Type**)((byte*)db + 40);
        }

        public D20Type* StockTypeSource()
        {
            return *(D20Type**)((byte*)db + 32);
        }

        public D20Type* StockTypeFeat()
        {
            return *(D20Type**)((byte*)db + 36);
        }

        public D20Type* StockTypeClass()
        {
            return *(D20Type**)((byte*)db + 68);
        }

        public D20Type* StockTypeHybridClass()
        {
            return *(D20Type**)((byte*)db + 204);
        }

        public D20Type* StockTypeClassBuild()
        {
            return *(D20Type**)((byte*)db + 76);
        }

        public D20Type* StockTypeClassFeature()
        {
            return *(D20Type**)((byte*)db + 80);
        }

        public D20Type* StockTypeParagonPath()
        {
            return *(D20Type**)((byte*)db + 124);
        }

        public D20Type* StockTypeEpicDestiny()
        {
            return *(D20Type**)((byte*)db + 128);
        }

        public D20Type* StockTypeTraitPackage()
        {
            return *(D20Type**)((byte*)db + 132);
        }

        public D20Type* StockTypeTheme()
        {
            return *(D20Type**)((byte*)db + 136);
        }

        public D20Type* StockTypeRace()
        {
            return *(D20Type**)((byte*)db + 84);
        }
        public D20Type* StockTypeRacialTrait()
        {
            return *(D20Type**)((byte*)db + 88);
        }

        public D20Type* StockTypeRaceAbilityBonus()
        {
            return *(D20Type**)((byte*)db + 92);
        }

        public D20Type* StockTypeSkill()
        {
            return *(D20Type**)((byte*)db + 56);
        }

        public D20Type* StockTypeSkillUsage()
        {
            return *(D20Type**)((byte*)db + 60);
        }

        public D20Type* StockTypeSkillTraining()
        {
            return *(D20Type**)((byte*)db + 64);
        }

        public D20Type* StockTypePower()
        {
            return *(D20Type**)((byte*)db + 44);
        }

        public D20Type* StockTypeReplace()
        {
            return *(D20Type**)((byte*)db + 24);
        }

        public D20Type* StockTypeInformation()
        {
            return *(D20Type**)((byte*)db + 116);
        }

        public D20Type* StockTypeDeity()
        {
            return *(D20Type**)((byte*)db + 140);
        }

        public D20Type* StockTypeAbilityScore()
        {
            return *(D20Type**)((byte*)db + 48);
        }

        public D20Type* StockTypeAbilityIncrease()
        {
            return *(D20Type**)((byte*)db + 144);
        }

        public D20Type* StockTypeRitual()
        {
            return *(D20Type**)((byte*)db + 104);
        }

        public D20Type* StockTypeRitualScroll()
        {
            return *(D20Type**)((byte*)db + 108);
        }

        public D20Type* StockTypeSuperiorImplement()
        {
            return *(D20Type**)((byte*)db + 172);
        }

        public D20Type* StockTypeLanguage()
        {
            return *(D20Type**)((byte*)db + 96);
        }

        public D20Type* StockTypeVision()
        {
            return *(D20Type**)((byte*)db + 100);
        }

        public D20Type* StockTypeAlignment()
        {
            return *(D20Type**)((byte*)db + 148);
        }

        public D20Type* StockTypeGender()
        {
            return *(D20Type**)((byte*)db + 152);
        }

        public D20Type* StockTypeSize()
        {
            return *(D20Type**)((byte*)db + 156);
        }

        public D20Type* StockTypeProficiency()
        {
            return *(D20Type**)((byte*)db + 120);
        }

        public D20Type* StockTypeArmor()
        {
            return *(D20Type**)((byte*)db + 160);
        }

        public D20Type* StockTypeGear()
        {
            return *(D20Type**)((byte*)db + 164);
        }

        public D20Type* StockTypeWeapon()
        {
            return *(D20Type**)((byte*)db + 168);
        }

        public D20Type* StockTypeMagicItem()
        {
            return *(D20Type**)((byte*)db + 176);
        }

        public D20Type* StockTypeItemSet()
        {
            return *(D20Type**)((byte*)db + 180);
        }

        public D20Type* StockTypeItemSetBenefit()
        {
            return *(D20Type**)((byte*)db + 184);
        }

        public D20Type* StockTypeCampaign()
        {
            return *(D20Type**)((byte*)db + 188);
        }

        public D20Type* StockTypeBackground()
        {
            return *(D20Type**)((byte*)db + 192);
        }

        public D20Type* StockTypeCompanion()
        {
            return *(D20Type**)((byte*)db + 196);
        }

        public D20Type* StockTypeFamiliar()
        {
            return *(D20Type**)((byte*)db + 200);
        }

        public D20Type* StockTypeGodFragment()
        {
            return *(D20Type**)((byte*)db + 216);
        }

        /// <summary>
        /// The type's name is read through the character pointer at +8.
        /// </summary>
        public string D20TypeName(D20Type* type)
        {
            return new string(*(char**)((byte*)type + 8));
        }

        /// <summary>
        /// Takes the first choice of the given type; if there is none, nothing happens. A leading
        /// "CL" or "RC" is removed from arg, and prefix plus arg is looked up as an element ID.
        /// Example: prefix "P_" and arg "CLX" give "P_X". A found element is chosen; otherwise the
        /// stripped arg is chosen as text.
        /// </summary>
        void MakeChoice(D20Type* type, string idPrefix, string arg)
        {
            M_D20Choice choice = null;
            RulesElement* elem = null;

            choice = null;
            choice = IterateCharChoices(choice, type);
            if (choice != null)
            {
                if (arg.StartsWith("CL") ||
                    arg.StartsWith("RC"))
                {
                    arg = arg.Substring(2);
                }

                string id = idPrefix + arg;

                elem = FindRulesElement(id, type);
                if (elem != null)
                    choice.Choose(this, elem);
                else
                    choice.Choose(this, arg);
            }
        }
    }
}
