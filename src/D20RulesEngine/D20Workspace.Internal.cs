using System;

namespace D20RulesEngine
{
    /// <summary>
    /// The members of D20Workspace that its other half calls.
    /// </summary>
    public unsafe partial class D20Workspace
    {
        public delegate void PROGRESS(int percent);

        //
        // Database
        //

        /// <summary>
        /// Sets up the string table, the database and the system's name; the rules are loaded by
        /// InitDatabase. A failure shows in Failed().
        /// </summary>
        void init(string system, PROGRESS prog_cb)
        {
            rules_system = Module1.StrdupManaged(system);
            table = Module1.CreateStringTable();
            db = (RulesDB*)Module1.calloc(1, 232);
            if (rules_system == null || table == null || db == null)
            {
                failed = true;
                return;
            }
            *(StringTableStruct**)db = table;
            *(char**)((byte*)db + 4) = rules_system;
        }

        /// <summary>
        /// The rules files are in the Rules folder beside this assembly; those of the workspace's
        /// system are read, then every element's prerequisite text is parsed.
        /// </summary>
        public bool InitDatabase(PROGRESS prog_cb)
        {
            if (failed)
                return false;
            string dir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(D20Workspace).Assembly.Location), "Rules");
            fixed (char* dbdir = dir)
                db_loaded = Module1.InitializeRulesDb(table, db, dbdir, prog_cb);
            for (RulesElement* elem = db_loaded ? IterateRulesElements(null, null) : null; elem != null; elem = IterateRulesElements(elem, null))
            {
                if (Module1.StrChars((StringTableStr*)((byte*)elem + 84)) != null)
                    *(Prereq**)((byte*)elem + 80) = Module1.ParsePrereqText(this, elem, Module1.StrChars((StringTableStr*)((byte*)elem + 84)));
            }
            failed = !db_loaded;
            return db_loaded;
        }

        public RulesElement* FindRulesElement(string name, D20Type* type)
        {
            if (name == null)
                return null;
            fixed (char* text = name)
                return Module1.FindRulesElement(this, text, type);
        }

        /// <summary>
        /// Walks the type's element database in load order; with no type, every database in turn.
        /// Pass null to get the first element.
        /// </summary>
        public RulesElement* IterateRulesElements(RulesElement* prev, D20Type* type)
        {
            RulesTypeDB* typeDb;
            int next = 0;
            if (prev != null)
            {
                typeDb = *(RulesTypeDB**)prev;
                next = *(int*)((byte*)prev + 4) + 1;
            }
            else
                typeDb = type != null ? *(RulesTypeDB**)((byte*)type + 16) : *(RulesTypeDB**)((byte*)db + 8);
            while (typeDb != null)
            {
                if (next < *(int*)((byte*)typeDb + 16))
                    return (*(RulesElement***)((byte*)typeDb + 8))[next];
                if (type != null)
                    return null;
                typeDb = *(RulesTypeDB**)typeDb;
                next = 0;
            }
            return null;
        }

        /// <summary>
        /// The value of the element's specific of that name (ignoring case), or null.
        /// </summary>
        public string RulesElementField(RulesElement* elem, string field)
        {
            // A modify rule of an element the character holds gives the character's own value.
            StringTableStr key;
            Module1.AssignStringRef(&key, field, table);
            RulesElementMod* mod = Module1.FindElementModifier(character, elem, &key);
            if (mod != null)
                return Module1.StrToString((StringTableStr*)((byte*)mod + 12));
            for (int i = 0; i < *(int*)((byte*)elem + 100); i++)
            {
                if (string.Equals(RulesElementSpecificField(elem, i), field, StringComparison.OrdinalIgnoreCase))
                    return RulesElementSpecificValue(elem, i);
            }
            return null;
        }

        public string RulesElementFMPID(RulesElement* elem)
        {
            return RulesElementID(elem);
        }

        /// <summary>
        /// A power's augmented versions are unlocked once the character holds the power.
        /// </summary>
        public bool IsUnlockedAugmentablePower(RulesElement* power)
        {
            return character != null && Module1.HasCharLevelFlag(character, power, null);
        }

        //
        // Character
        //

        /// <summary>
        /// The base score, put into its stat, with the additions of the character's elements (a
        /// race's ability bonus) at the latest level.
        /// </summary>
        public uint score_value(uint index)
        {
            if (index >= num_scores())
                return 0;
            char* name = *(char**)((byte*)character + 300 + (int)(index * 4));
            if (!Module1.SetCharScore(character, table, name, *(int*)((byte*)character + 44 + (int)(index * 4))))
                return score_base(index);
            StringTableStr key;
            Module1.AssignStringRef(&key, name, table);
            return (uint)GetCharStat(&key);
        }

        public RulesElement* CharToRulesElement(CharElement* elem)
        {
            return Module1.rules_element(elem);
        }

        public bool RulesElementIsOwned(RulesElement* elem)
        {
            // The database owns an element that its type database still holds at its index.
            RulesTypeDB* typeDb = *(RulesTypeDB**)elem;
            int index = *(int*)((byte*)elem + 4);
            return typeDb != null && index < *(int*)((byte*)typeDb + 16) && (*(RulesElement***)((byte*)typeDb + 8))[index] == elem;
        }

        //
        // Update and choices
        //

        bool DoUpdate(bool auto_opt)
        {
            // With auto_opt, every choice that can be completed is filled in and the character
            // rebuilt, until none is left.
            bool rv = UpdateInternal(auto_opt);
            D20Choice* choice;
            while (rv && auto_opt && (choice = NextAutoChoice(null, true)) != null && Module1.AutoCompleteChoice(choice, this))
                rv = UpdateInternal(auto_opt);
            return rv;
        }

        bool UpdateSelections(bool auto_opt)
        {
            // Every choice's options are computed again; an open needed choice leaves the character
            // incomplete, an illegal selection or element makes it illegal.
            for (D20Choice* choice = *(D20Choice**)((byte*)character + 556); choice != null; choice = *(D20Choice**)((byte*)choice + 4))
            {
                Module1.RefreshChoice(choice, this);
                if (!Module1.ChoiceVisible(choice, this))
                    continue;
                if (Module1.GetChoiceElement(choice) == null && *((byte*)choice + 16) == 0)
                    *((byte*)character + 5) = 0;
                if (!Module1.IsChoiceValid(choice, this))
                    *((byte*)character + 4) = 0;
            }
            for (CharElement* ch = *(CharElement**)((byte*)character + 28); ch != null; ch = *(CharElement**)((byte*)ch + 4))
            {
                if (*((byte*)ch + 48) == 0)
                    *((byte*)character + 4) = 0;
            }
            return true;
        }

        public D20Choice* NextAutoChoice(D20Choice* prev, bool auto_opt)
        {
            // The next open needed choice that can be filled on its own: with only one legal option,
            // or with auto_opt any legal option.
            while ((prev = IterateNeededChoices(prev, null, false, auto_opt)) != null)
            {
                int legal = 0;
                Module1.RefreshChoice(prev, this);
                for (uint i = 0; i < (uint)*(int*)((byte*)prev + 52); i++)
                {
                    if (Module1.IsChoiceLegal(prev, i))
                        legal++;
                }
                if (legal == 1 || (auto_opt && legal > 0))
                    return prev;
            }
            return null;
        }

        public D20Choice* IterateCharChoices(D20Choice* prev, D20Type* type)
        {
            // The choices that show, of the type (null for all).
            prev = prev == null ? *(D20Choice**)((byte*)character + 556) : *(D20Choice**)((byte*)prev + 4);
            while (prev != null && (!Module1.ChoiceVisible(prev, this) ||
                    (type != null && *(D20Type**)((byte*)*(InternalRule**)((byte*)prev + 600) + 16) != type)))
                prev = *(D20Choice**)((byte*)prev + 4);
            return prev;
        }

        public D20Choice* IterateReplaceChoices(D20Choice* prev)
        {
            // The choices that show and come from replace rules (type 6, RT_REPLACE).
            while ((prev = IterateCharChoices(prev, null)) != null &&
                    *(int*)((byte*)*(InternalRule**)((byte*)prev + 600) + 4) != RT_REPLACE)
            {
            }
            return prev;
        }

        public D20Choice* IterateNeededChoices(D20Choice* prev, D20Type* type, bool illegal, bool auto_opt)
        {
            // Open choices that are not optional, and with illegal also made choices that are not
            // legal.
            while ((prev = IterateCharChoices(prev, type)) != null)
            {
                bool made = Module1.GetChoiceElement(prev) != null;
                if (!made && *((byte*)prev + 16) == 0)
                    break;
                if (made && illegal && !Module1.IsChoiceValid(prev, this))
                    break;
            }
            return prev;
        }
    }
}
