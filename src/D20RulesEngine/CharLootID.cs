using System;

namespace D20RulesEngine
{
    /// <summary>
    /// Names one loot entry by its base and enchantment, as written in a character file.
    /// </summary>
    public unsafe class CharLootID
    {
        public static CharLootID FromXML(string xml) { throw new NotImplementedException(); }

        public RulesElement* GetBase(D20Workspace ws) { throw new NotImplementedException(); }

        public RulesElement* GetEnchant(D20Workspace ws) { throw new NotImplementedException(); }
    }
}
