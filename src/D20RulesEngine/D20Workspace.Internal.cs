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

        void init(string system, PROGRESS prog_cb)
        {
            throw new NotImplementedException();
        }

        public bool InitDatabase(PROGRESS prog_cb)
        {
            throw new NotImplementedException();
        }

        public RulesElement* FindRulesElement(string name, D20Type* type)
        {
            throw new NotImplementedException();
        }

        public RulesElement* IterateRulesElements(RulesElement* prev, D20Type* type)
        {
            throw new NotImplementedException();
        }

        public string RulesElementField(RulesElement* elem, string field)
        {
            throw new NotImplementedException();
        }

        public string RulesElementFMPID(RulesElement* elem)
        {
            throw new NotImplementedException();
        }

        public bool IsUnlockedAugmentablePower(RulesElement* power)
        {
            throw new NotImplementedException();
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
