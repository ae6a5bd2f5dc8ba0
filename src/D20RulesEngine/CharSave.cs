namespace D20RulesEngine
{
    /// <summary>
    /// A character and its campaign setting taken out of a workspace by Preserve and handed back by
    /// Restore.
    /// </summary>
    public unsafe class CharSave
    {
        public D20Character* character;
        public Campaign setting;

        public CharSave(D20Character* character, Campaign setting)
        {
            this.character = character;
            this.setting = setting;
        }
    }
}
