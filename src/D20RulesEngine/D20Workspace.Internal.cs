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

        public uint score_value(uint index)
        {
            throw new NotImplementedException();
        }

        public RulesElement* CharToRulesElement(CharElement* elem)
        {
            throw new NotImplementedException();
        }

        public bool RulesElementIsOwned(RulesElement* elem)
        {
            throw new NotImplementedException();
        }

        //
        // Update and choices
        //

        bool DoUpdate(bool auto_opt)
        {
            throw new NotImplementedException();
        }

        bool UpdateSelections(bool auto_opt)
        {
            throw new NotImplementedException();
        }

        public D20Choice* NextAutoChoice(D20Choice* prev, bool auto_opt)
        {
            throw new NotImplementedException();
        }

        public D20Choice* IterateCharChoices(D20Choice* prev, D20Type* type)
        {
            throw new NotImplementedException();
        }

        public D20Choice* IterateReplaceChoices(D20Choice* prev)
        {
            throw new NotImplementedException();
        }

        public D20Choice* IterateNeededChoices(D20Choice* prev, D20Type* type, bool illegal, bool auto_opt)
        {
            throw new NotImplementedException();
        }
    }
}
