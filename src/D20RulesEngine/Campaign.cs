using System;
using System.Linq;

namespace D20RulesEngine
{
    public unsafe partial class Campaign : IDisposable
    {
        public string name;
        D20Workspace ws;

        // Array of (campaign)restricted elements
        RulesElement** restricted_elems;
        uint num_restricted;
        uint alloced_restricted;

        // Array of houserule elements
        RulesElement** houserule_elems;
        uint num_houserules;
        uint alloced_houserules;

        /// <summary>
        /// Null is accepted as a no-op success. Duplicates are detected only for elements whose
        /// restrict flag is already set; an element with the flag at zero is appended without
        /// scanning the list.
        /// </summary>
        public bool RestrictElement(RulesElement* elem)
        {
            if (elem == null)
                return true;

            // Check if element is already restricted
            if (elem->restrict != 0)
            {
                bool already_restricted = false;
                for (uint i = 0; i < num_restricted; i++)
                    if (elem == restricted_elems[i])
                        already_restricted = true;

                if (already_restricted)
                    return true;
            }

            // Reallocate to accomodate
            if (num_restricted >= alloced_restricted)
            {
                // Capacity grows in steps of 100 entries, giving 100, then 200, then 300. If the
                // allocation fails, the old block and count stay unchanged and false is returned.
                uint new_allocation = alloced_restricted + 100;
                RulesElement** new_block = (RulesElement**)(alloced_restricted == 0 ? Module1.malloc(new_allocation * (uint)sizeof(RulesElement*)) : Module1.realloc(restricted_elems, new_allocation * (uint)sizeof(RulesElement*)));
                if (new_block == null)
                    return false;
                restricted_elems = new_block;
                alloced_restricted = new_allocation;
            }

            // Store element
            restricted_elems[num_restricted] = elem;
            num_restricted++;
            // Marks the element so the next call scans for it.
            elem->restrict = 1;
            return true;
        }

        public bool UnrestrictElement(RulesElement* elem)
        {
            // Find element in list
            uint i;
            // If the element is absent, this ends with i equal to num_restricted.
            for (i = 0; i < num_restricted; i++)
                if (restricted_elems[i] == elem)
                    break;

            // If element wasn't found, there is nothing to do
            if (i == num_restricted)
                return true;

            // Remove element
            Module1.memmove(&restricted_elems[i], &restricted_elems[i + 1], (num_restricted - i - 1) * (uint)sizeof(RulesElement*));
            num_restricted--;
            elem->restrict = 0;
            return true;
        }

        // Functions for managing houserule list
        public uint HouseruleCount()
        {
            return num_houserules;
        }

        public RulesElement* Houserule(uint index)
        {
            if (index >= num_houserules)
                return null;
            return houserule_elems[index];
        }

        /// <summary>
        /// The element is unlinked from the workspace before it leaves the list. Returns false if
        /// it was not present.
        /// </summary>
        public bool RemoveHouserule(D20Workspace ws, RulesElement* elem)
        {
            for (uint i = 0; i < num_houserules; i++)
                if (houserule_elems[i] == elem)
                {
                    // Unload
                    Module1.UnlinkRuleElement(ws, elem);

                    Module1.memmove(&houserule_elems[i], &houserule_elems[i + 1], (num_houserules - i - 1) * (uint)sizeof(RulesElement*));
                    num_houserules--;
                    return true;
                }

            return false;
        }

        /// <summary>
        /// A duplicate returns the element unchanged. Null means the list could not grow. Adding
        /// does not link the element.
        /// </summary>
        public RulesElement* AddHouserule(RulesElement* elem)
        {
            for (uint i = 0; i < num_houserules; i++)
                if (houserule_elems[i] == elem)
                    return elem;

            if (num_houserules >= alloced_houserules)
            {
                uint new_allocation = alloced_houserules + 100;
                RulesElement** new_block = (RulesElement**)(alloced_houserules == 0 ? Module1.malloc(new_allocation * (uint)sizeof(RulesElement*)) : Module1.realloc(houserule_elems, new_allocation * (uint)sizeof(RulesElement*)));
                if (new_block == null)
                    return null;
                houserule_elems = new_block;
                alloced_houserules = new_allocation;
            }

            houserule_elems[num_houserules] = elem;
            num_houserules++;
            return elem;
        }

        // Save to character file
        public bool ToXML(D20CharIO channel, D20Character* character, StringTableStruct* table)
        {
            return ToXML(channel, character, table, 0);
        }

        /// <summary>
        /// A Campaign tag with the setting's name, holding the restricted elements and then the
        /// house rules (custom elements, so written with legality="houserule" and their fields).
        /// </summary>
        public bool ToXML(D20CharIO channel, D20Character* character, StringTableStruct* table, int indent)
        {
            CharElement elem = new CharElement();
            bool ok = Module1.WriteString(channel, new string(' ', indent * 2)) && Module1.WriteTagOpen(channel, RULE.CAMPAIGN) &&
                Module1.WriteAttribute(channel, RULE.NAME, name) && Module1.WriteLine(channel, 0, ">");
            for (uint i = 0; i < num_restricted + num_houserules; i++)
            {
                elem.mRules = i < num_restricted ? restricted_elems[i] : houserule_elems[i - num_restricted];
                ok = ok && Module1.WriteElement(ws, &elem, 0, channel, indent + 1, 4);
            }
            return ok && Module1.WriteLine(channel, indent, "</" + RULE.CAMPAIGN + ">");
        }

        /// <summary>
        /// Puts the campaign back into effect: its elements are restricted again and its house
        /// rules found by name again.
        /// </summary>
        public void Relink(D20Workspace ws)
        {
            for (uint i = 0; i < num_restricted; i++)
                restricted_elems[i]->restrict = 1;
            for (uint i = 0; i < num_houserules; i++)
                Module1.LinkElementToTable(ws, houserule_elems[i]);
        }

        /// <summary>
        /// Takes the campaign out of effect without forgetting it: restrictions are lifted and
        /// house rules are no longer found by name.
        /// </summary>
        public void Unlink(D20Workspace ws)
        {
            for (uint i = 0; i < num_restricted; i++)
                restricted_elems[i]->restrict = 0;
            for (uint i = 0; i < num_houserules; i++)
                Module1.UnlinkRuleElement(ws, houserule_elems[i]);
        }

        // Loads the campaign configuration from a character file without destroying the current selection
        public bool LoadFromCharacter(D20Workspace ws, string filename)
        {
            // Save current workspace to allow brief, minimal loading
            CharSave saved_ws = null;
            // Restore runs whether or not the load succeeds, so a failed load leaves the workspace
            // as preserved.
            saved_ws = ws.Preserve();

            bool result = ws.Load(filename);

            // If the load succeeded, move the new campaign data over
            if (result)
            {
                // On success, the loaded setting is moved into the saved state and the preserved
                // one is relinked and disposed. Restore then brings back the previous workspace
                // with only the campaign replaced.
                ws.CampaignSetting.Unlink(ws);
                if (saved_ws.setting != null)
                {
                    saved_ws.setting.Relink(ws);
                    saved_ws.setting.Dispose();
                }
                saved_ws.setting = ws.CampaignSetting;
                // Cleared so the loaded setting is reachable only through saved_ws until Restore.
                ws.CampaignSetting = null;
            }

            ws.Restore(saved_ws);

            return result;
        }

        public Campaign(D20Workspace ws)
        {
            this.ws = ws;
            name = null;
            restricted_elems = null;
            alloced_restricted = 0;
            num_restricted = 0;
            houserule_elems = null;
            alloced_houserules = 0;
            num_houserules = 0;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unlinks before freeing the arrays. Nothing is released on the non-disposing
                // path.
                Unlink(ws);
                if (restricted_elems != null)
                    Module1.free(restricted_elems);
                if (houserule_elems != null)
                    Module1.free(houserule_elems);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
