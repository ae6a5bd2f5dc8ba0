using System;

namespace D20RulesEngine
{
    /// <summary>
    /// One note shown beside the character: a heading, a subject and its text.
    /// </summary>
    public class CharacterNote
    {
        public string Category;
        public string Name;
        public string Text;

        public CharacterNote(string category, string name, string text)
        {
            Category = category;
            Name = name;
            Text = text;
        }

        /// <summary>
        /// Rebuilds the workspace's notes from its character: user edits, house rules and item notes.
        /// </summary>
        public static void Update(D20Workspace ws)
        {
            ws.characterNotes = new System.Collections.ObjectModel.ObservableCollection<CharacterNote>();
            Module1.AddUserEditNotes(ws);
            Module1.AddHouseRuleNotes(ws);
            Module1.AddItemNotes(ws);
        }
    }
}
