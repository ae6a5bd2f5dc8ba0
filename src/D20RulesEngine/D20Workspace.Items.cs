using System;

namespace D20RulesEngine
{
    /// <summary>
    /// The members of D20Workspace for loot, power statistics, text strings and loading.
    /// </summary>
    public unsafe partial class D20Workspace
    {
        //
        // Character Loot
        //

        public CharLoot* AddLoot(RulesElement* base_elem, RulesElement* enchant_elem, int count, int equip_count, bool houserule)
        {
            throw new NotImplementedException();
        }

        public bool AddEquippedLoot(RulesElement* base_elem, RulesElement* enchant_elem, int count)
        {
            throw new NotImplementedException();
        }

        bool TallyLoot()
        {
            throw new NotImplementedException();
        }

        public double LootWeight(RulesElement* base_elem, RulesElement* enchant_elem)
        {
            throw new NotImplementedException();
        }

        public bool IsValidLoot(RulesElement* base_elem, RulesElement* enchant_elem)
        {
            throw new NotImplementedException();
        }

        public bool LootCost(RulesElement* base_elem, RulesElement* enchant_elem, D20Currency cost)
        {
            throw new NotImplementedException();
        }

        public RulesElement* CharLootEnchant(CharLoot* loot)
        {
            throw new NotImplementedException();
        }

        public string CharLootItemSlot(CharLoot* loot)
        {
            throw new NotImplementedException();
        }

        public bool IsHolySymbol(RulesElement* item)
        {
            throw new NotImplementedException();
        }

        public bool IsKiFocus(RulesElement* item)
        {
            throw new NotImplementedException();
        }

        public bool IsStaff(RulesElement* item)
        {
            throw new NotImplementedException();
        }

        public D20PowerStats PowerStats(CharLoot* weapon, RulesElement* power, uint flags)
        {
            throw new NotImplementedException();
        }

        //
        // Text Strings
        //

        public string GetTextString(string name)
        {
            throw new NotImplementedException();
        }

        public bool SetTextString(string name, string text)
        {
            throw new NotImplementedException();
        }

        public string GetPerLevelString(string name, int level)
        {
            throw new NotImplementedException();
        }

        public bool SetPerLevelString(string name, int level, string text)
        {
            throw new NotImplementedException();
        }

        //
        // Loading
        //

        bool LoadInternal(string filename, uint flags)
        {
            throw new NotImplementedException();
        }
    }
}
