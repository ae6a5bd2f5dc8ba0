/*
 * Drives the library end to end on the Generic rules. It opens a workspace, loads the rules and
 * looks up elements, then builds a character through its scores, needed choices, a second level,
 * loot, text strings, a user edit and campaign restrictions, printing numbers along the way. It
 * then saves the character, loads the file into a second workspace to compare level and hit
 * points, and writes the campaign setting through a Collector. Stat and Numbers read from
 * whichever workspace they are given.
 */
using System;
using System.Text;
using D20RulesEngine;

// A caller of the library: the steps of the README's example, on the shipped rules files (system "Generic").
unsafe class Program
{
    // Collects what the library writes, as a caller's own output channel does.
    class Collector : D20CharIO
    {
        public StringBuilder Text = new StringBuilder();
        /// <summary>
        /// The text runs from the pointer up to its terminating null character.
        /// </summary>
        public override bool Output(char* str) { Text.Append(new string(str)); return true; }
        public override bool Output(char c) { Text.Append(c); return true; }
    }

    /// <summary>
    /// Looks a stat up by name through a string-table key built from that name.
    /// </summary>
    static int Stat(D20Workspace ws, string name)
    {
        var key = new StringTableStr(name);
        return ws.GetCharStat(&key);
    }

    static void Numbers(D20Workspace ws)
    {
        for (uint i = 0; i < ws.num_scores(); i++)
            Console.Write(ws.score_name(i) + " " + ws.score_value(i) + " (" + ws.score_mod(i).ToString("+0;-0") + ")  ");
        Console.WriteLine();
        foreach (string stat in new[] { RULE.AC, RULE.FORTITUDE_DEFENSE, RULE.REFLEX_DEFENSE, RULE.WILL_DEFENSE, "Hit Points" })
            Console.Write(stat + " " + Stat(ws, stat) + "  ");
        Console.WriteLine();
    }

    static int Main(string[] args)
    {
        string file = args.Length > 0 ? args[0] : "character.xml";

        // Open a workspace, load the rules, read an element.
        var ws = new D20Workspace("Generic");
        ws.AcquireRights("reader", "secret");
        Console.Write("loading the rules: ");
        // The rules files are read from the Rules folder beside the library's assembly, and the
        // callback prints each percentage. The result is false when the workspace failed to set up
        // or the rules did not load.
        Console.WriteLine("loaded " + ws.InitDatabase(p => Console.Write(p + "% ")));
        RulesElement* fighter = ws.FindRulesElement("Fighter", ws.StockTypeClass());
        Console.WriteLine(ws.RulesElementName(fighter) + ": " + ws.D20TypeName(ws.RulesElement_type(fighter)) + ", role " + ws.RulesElementField(fighter, "Role"));
        RulesElement* hardy = ws.FindRulesElement("Hardy Frame", ws.StockTypeFeat());
        Console.WriteLine("Hardy Frame: category " + ws.RulesElementCategory(hardy) + ", prerequisites " + ws.RulesElementPrereqs(hardy));
        Console.WriteLine("a class named Paladin is in the rules: " + (ws.FindRulesElement("Paladin", ws.StockTypeClass()) != null));

        // A character, its scores and choices.
        ws.Reset();
        uint[] scores = { 16, 14, 13, 11, 10, 12 };
        for (uint i = 0; i < scores.Length; i++)
            ws.set_score(i, scores[i]);
        Console.WriteLine("scores legal: " + ws.legal_scores() + ", point value " + ws.score_pointvalue());
        // The character is rebuilt from its scores before its needed choices are searched.
        ws.Update();
        ws.IterateNeededChoices((M_D20Choice)null, ws.StockTypeRace(), false).Choose(ws, ws.FindRulesElement("Dwarf", ws.StockTypeRace()));
        ws.IterateNeededChoices((M_D20Choice)null, ws.StockTypeClass(), false).Choose(ws, "Fighter");
        // The character is rebuilt again, so that the choices opened by the race and the class are
        // listed before the feat choice is taken.
        ws.Update();
        M_D20Choice feat = ws.IterateNeededChoices((M_D20Choice)null, ws.StockTypeFeat(), false);
        uint quick = ws.RulesElementIndex(ws.FindRulesElement("Quick Reflexes", ws.StockTypeFeat()));
        Console.WriteLine("Quick Reflexes for the fighter's feat: legal " + feat.Legal(quick) + " (" + feat.LegalExplanation(ws, quick) + ")");
        ws.AutoUpdate();
        Console.Write("elements:");
        // Passing null starts the walk, and passing the previous element gives the next one; null
        // ends it.
        for (CharElement* e = ws.IterateCharElements(null, null); e != null; e = ws.IterateCharElements(e, null))
            Console.Write(" " + ws.RulesElementName(e) + ",");
        Console.WriteLine();
        Console.WriteLine("complete " + ws.complete + ", legal " + ws.legal);
        Numbers(ws);

        // A second level.
        ws.IterateCharChoices((M_D20Choice)null, ws.StockTypeLevel()).Choose(ws, ws.FindRulesElement("2", ws.StockTypeLevel()));
        ws.AutoUpdate();
        Console.WriteLine("level " + ws.Level() + ", hit points " + Stat(ws, "Hit Points"));

        // Loot and a power's numbers.
        ws.SetPerLevelString(RULE.CARRIED_MONEY, 0, "100 gp");
        ws.AutoEquip(true);
        // This takes one equip away from the Dagger entry. The equip count cannot drop below zero,
        // and an entry left with no items and nothing equipped is deleted.
        ws.AddLoot(ws.FindRulesElement("Dagger", ws.StockTypeWeapon()), null, 0, -1, false);
        // The enchantment must be a magic item that fits the base. An equip that the slot refuses
        // gives null and changes nothing.
        ws.AddLoot(ws.FindRulesElement("Sword", ws.StockTypeWeapon()), ws.FindRulesElement("Flaming Weapon +1", ws.StockTypeMagicItem()), 1, 1, false);
        ws.AddLoot(ws.FindRulesElement("Padded Armor", ws.StockTypeArmor()), null, 1, 1, false);
        ws.Update();
        // This reads the text string named by the name plus "@0". A string set empty reads as "".
        Console.WriteLine("money left " + ws.GetPerLevelString(RULE.CARRIED_MONEY, 0));
        for (CharLoot* loot = ws.IterateCharLoot(null); loot != null; loot = ws.IterateCharLoot(loot))
            Console.WriteLine("  " + ws.CharLootName(loot) + " x" + ws.CharLootCount(loot) + (ws.CharLootEquip(loot) > 0 ? " (equipped)" : ""));
        RulesElement* basic = ws.FindRulesElement("Basic Attack", ws.StockTypePower());
        D20PowerStats stats = ws.PowerStats(ws.DefaultWeapon(basic), basic);
        // The attack is the sum of the components: ability modifier, half level, proficiency and
        // enhancement, each listed only when it is not zero.
        Console.WriteLine("Basic Attack: +" + stats.attack + " vs " + stats.defense + ", damage " + stats.damage + " (" + stats.hit_components.Replace("\n", ", ") + ")");
        Numbers(ws);

        // Texts, a user edit, notes.
        ws.SetTextString(RULE.NAME, "Brannoc");
        ws.SetTextString(RULE.USER_NOTE_PREDICATE + "ID_CORE_ARMOR_PADDED", "Patched at the left shoulder.");
        ws.UserEditDropRulesElement(ws.FindRulesElement("Stubborn", ws.StockTypeRacialTrait()), "not this trait");
        ws.Update();
        Console.WriteLine("Fortitude Defense without Stubborn: " + Stat(ws, RULE.FORTITUDE_DEFENSE));
        // The notes collection is replaced and refilled, so this runs after the edits and Update
        // it reports on.
        CharacterNote.Update(ws);
        foreach (CharacterNote note in ws.characterNotes)
            Console.WriteLine("note: " + note.Category + " / " + note.Name + " / " + note.Text);

        // The campaign setting.
        ws.CampaignSetting.RestrictElement(ws.FindRulesElement("Wizard", ws.StockTypeClass()));
        var rite = new StringTableStr("Rite of Calm Waters");
        var url = default(StringTableStr);
        ws.CustomRitual(&rite, &url);
        ws.CampaignSetting.AddHouserule(ws.FindRulesElement("Rite of Calm Waters", ws.StockTypeRitual()));
        ws.Update();
        uint wizard = ws.RulesElementIndex(ws.FindRulesElement("Wizard", ws.StockTypeClass()));
        Console.WriteLine("Wizard may be chosen in this campaign: " + ws.IterateCharChoices((M_D20Choice)null, ws.StockTypeClass()).Legal(wizard));

        // Save, load into another workspace, compare.
        var io = new D20CharIO();
        // Pins the file name so Save can take it as a character pointer.
        fixed (char* name = file)
            Console.WriteLine("saved to " + file + ": " + io.Save(ws, name));
        var second = new D20Workspace("Generic");
        second.AcquireRights("reader", "secret");
        // The second workspace needs its rights and rules database before loading. A file that is
        // missing, not well formed or of another system gives false and leaves the workspace as it
        // was.
        second.InitDatabase();
        Console.WriteLine("loaded: " + second.Load(file) + ", name " + second.GetTextString(RULE.NAME) + ", level " + second.Level() +
            ", hit points " + Stat(second, "Hit Points") + " (saved " + Stat(ws, "Hit Points") + ")");

        // The campaign setting as text.
        var collector = new Collector();
        // Everything written goes through the Collector's overrides into its Text.
        ws.CampaignSetting.ToXML(collector, ws.character, ws.table);
        Console.WriteLine(collector.Text);

        // Both workspaces are deleted only after their last use.
        second.Delete();
        ws.Delete();
        return 0;
    }
}
