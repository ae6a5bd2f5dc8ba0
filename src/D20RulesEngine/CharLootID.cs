using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace D20RulesEngine
{
    /// <summary>
    /// Names one loot entry by its base and enchantment, as written in a character file.
    /// </summary>
    public unsafe class CharLootID
    {
        string base_name, enchant_name;

        /// <summary>
        /// A loot tag whose first RulesElement child is the base and the second the enchantment,
        /// each named by its internal-id (or, failing that, its name):
        /// &lt;loot&gt;&lt;RulesElement internal-id="..." /&gt;&lt;/loot&gt;. Anything else gives null.
        /// </summary>
        public static CharLootID FromXML(string xml)
        {
            try
            {
                string[] names = XElement.Parse(xml).Elements(RULE.RULES_ELEMENT)
                    .Select(e => (string)e.Attribute(RULE.INTERNAL_ID) ?? (string)e.Attribute(RULE.NAME)).ToArray();
                if (names.Length == 0 || names[0] == null)
                    return null;
                return new CharLootID { base_name = names[0], enchant_name = names.Length > 1 ? names[1] : null };
            }
            catch (XmlException)
            {
                return null;
            }
        }

        public RulesElement* GetBase(D20Workspace ws) { return ws.FindRulesElement(base_name, null); }

        public RulesElement* GetEnchant(D20Workspace ws) { return ws.FindRulesElement(enchant_name, null); }
    }
}
