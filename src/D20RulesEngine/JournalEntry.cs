using System;
using D20RulesEngine;

namespace Wizards.DDI
{
    /// <summary>
    /// One entry of the character's journal.
    /// </summary>
    public class JournalEntry
    {
        /// <summary>
        /// Rebuilds the workspace's journal for its character; the character keeps no entries of
        /// its own, so the journal starts empty.
        /// </summary>
        public static void Update(D20Workspace ws)
        {
            ws.journalEntries = new System.Collections.ObjectModel.ObservableCollection<JournalEntry>();
        }
    }
}
