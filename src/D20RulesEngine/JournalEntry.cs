using System;
using D20RulesEngine;

namespace Wizards.DDI
{
    /// <summary>
    /// One entry of the character's journal.
    /// </summary>
    public class JournalEntry
    {
        public static void Update(D20Workspace ws) { throw new NotImplementedException(); }
    }
}
