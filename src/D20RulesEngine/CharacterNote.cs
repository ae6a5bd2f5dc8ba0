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

        public static void Update(D20Workspace ws) { throw new NotImplementedException(); }
    }
}
