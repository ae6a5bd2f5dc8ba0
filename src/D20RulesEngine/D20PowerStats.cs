/*
 * Bundles a power's figures: attack, damage, defense and healing text, component breakdowns, the
 * weapons used, native lists of per-type attack and damage bonuses, and a keyword set. The
 * accessors read names and values from the two bonus lists. Disposing frees those lists and
 * releases the keyword set.
 */
using System;
using System.Collections.Generic;

namespace D20RulesEngine
{
    public unsafe class D20PowerStats : IDisposable
    {
        public int attack;
        public string damage;
        public string damage_type;
        public string attack_stat;
        public string orig_attack_stat;
        public bool damage_stat;
        public bool half_damage;
        public string defense;
        public string healing;
        public string hit_components;
        public string dmg_components;
        public string healing_components;
        public List<NameIntPair> hit_component_list;
        public List<NameIntPair> dmg_component_list;
        public string conditions;
        public string notes;
        /// <summary>
        /// These weapon pointers are never freed by this class; FreeHelper touches only the three
        /// fields after power.
        /// </summary>
        public CharLoot* mainhandWeapon;
        public CharLoot* offhandWeapon;

        /// <summary>
        /// power is also left alone on dispose, while the two bonus lists and keywords below it are
        /// freed.
        /// </summary>
        public RulesElement* power;
        public std.StdList* dmg_type_max;
        public std.StdList* att_type_max;
        public std.KeywordSet* keywords;

        // Accessor functions
        public uint DmgBonusCount() { return dmg_type_max == null ? 0 : Module1.GetBonusListCount(dmg_type_max); }
        /// <summary>
        /// A null list counts as empty, so this returns 0 rather than calling into the native code.
        /// </summary>
        public uint AttBonusCount() { return att_type_max == null ? 0 : Module1.GetBonusListCount(att_type_max); }
        /// <summary>
        /// A null list gives an empty string, not null.
        /// </summary>
        public string DmgBonusName(uint index) { return dmg_type_max == null ? "" : Module1.GetEntryName(dmg_type_max, index); }
        public string AttBonusName(uint index) { return att_type_max == null ? "" : Module1.GetEntryName(att_type_max, index); }
        /// <summary>
        /// A null list yields 0, the same as a real bonus of zero; check the count to tell them
        /// apart.
        /// </summary>
        public int DmgBonus(uint index) { return dmg_type_max == null ? 0 : Module1.GetEntryValue(dmg_type_max, index); }
        public int AttBonus(uint index) { return att_type_max == null ? 0 : Module1.GetEntryValue(att_type_max, index); }

        /// <summary>
        /// Each native list is freed only when present; the keyword set goes through
        /// ReleaseKeywordSet rather than FreeList.
        /// </summary>
        void FreeHelper()
        {
            // Free C++ allocated resources
            if (att_type_max != null)
                Module1.FreeList(att_type_max);
            if (dmg_type_max != null)
                Module1.FreeList(dmg_type_max);
            if (keywords != null)
                Module1.ReleaseKeywordSet(keywords, 1);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The native lists are freed whether or not the call comes from Dispose().
            FreeHelper();
        }

        public void Dispose()
        {
            // Dispose(true) runs FreeHelper, and SuppressFinalize then tells the runtime no
            // finalizer needs to run for this object.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
