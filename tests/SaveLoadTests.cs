/*
 * Checks saving and loading characters. A level 2 hero is saved to a temporary file through
 * D20CharIO and loaded into a fresh workspace, and Sheet flattens each character into a list of
 * strings so two characters can be compared whole. Other tests add a user edit to the saved XML,
 * move the campaign setting onto another character, and use Preserve and Restore in one workspace.
 * They also save to an Output override, refuse files that are not characters, and perform a light
 * load. Each test deletes its temporary file and every workspace it made.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace D20RulesEngine.Tests
{
    public unsafe class SaveLoadTests
    {
        // A level 2 dwarf fighter with a retrained power, a name, axes, a dropped language, a
        // restricted feat and a house rule build chosen as a custom element.
        static D20Workspace Hero()
        {
            // Each AutoUpdate fills the choices left open, so the level 2 choice is made on a
            // complete level 1 character.
            var ws = CharacterTests.NewCharacter("Dwarf", "Fighter");
            Assert.True(ws.AutoUpdate());
            ws.IterateCharChoices((M_D20Choice)null, ws.StockTypeLevel()).Choose(ws, ws.FindRulesElement("2", ws.StockTypeLevel()));
            Assert.True(ws.AutoUpdate());
            M_D20Choice retrain = ws.IterateReplaceChoices((M_D20Choice)null);
            retrain.ChooseToLose(ws, ws.FindRulesElement("Sweeping Cut", ws.StockTypePower()));
            retrain.Choose(ws, ws.FindRulesElement("Spark Bolt", ws.StockTypePower()));
            Assert.True(ws.SetTextString("Name", "Brom"));
            // The greataxe is added as 2 equipped, and the sheet after loading shows it as
            // "Greataxe 2/1".
            Assert.True(ws.AddEquippedLoot(ws.FindRulesElement("Greataxe", ws.StockTypeWeapon()), null, 2));
            Assert.True(ws.UserEditDropRulesElement(ws.FindRulesElement("Stonespeak", ws.StockTypeLanguage()), "Forgot it"));
            // The restricted feat and the custom class build go into the campaign setting, which
            // the load tests check separately from the character.
            Assert.True(ws.CampaignSetting.RestrictElement(ws.FindRulesElement("Quick Reflexes", ws.StockTypeFeat())));
            ws.CampaignSetting.AddHouserule(ws.IterateCharChoices((M_D20Choice)null, ws.StockTypeClassBuild()).ChooseCustom(ws, "Iron Oath", "http://example.org/oath"));
            Assert.True(ws.Update());
            return ws;
        }

        static string Save(D20Workspace ws)
        {
            string path = Path.GetTempFileName();
            // The path string is pinned for the char pointer that Save takes, and the D20CharIO is
            // disposed after the save.
            using (var io = new D20CharIO())
            fixed (char* file = path)
                Assert.True(io.Save(ws, file));
            return path;
        }

        /// <summary>
        /// Order matters because the lists are compared in full. The sheet holds name and level,
        /// every element, the latest level's powers, each score with its value, five stats, and
        /// then loot as name, count and equipped count.
        /// </summary>
        static List<string> Sheet(D20Workspace ws)
        {
            var sheet = new List<string> { ws.GetTextString("Name"), ws.Level().ToString() };
            for (CharElement* e = ws.IterateCharElements(null, null); e != null; e = ws.IterateCharElements(e, null))
                sheet.Add(ws.RulesElementName(e));
            for (CharElement* e = ws.IterateCharElements(null, ws.StockTypePower(), ws.LatestLevel()); e != null; e = ws.IterateCharElements(e, ws.StockTypePower(), ws.LatestLevel()))
                sheet.Add("power " + ws.RulesElementName(e));
            for (uint i = 0; i < ws.num_scores(); i++)
                sheet.Add(ws.score_name(i) + " " + ws.score_value(i));
            foreach (string stat in new[] { "Hit Points", RULE.AC, RULE.FORTITUDE_DEFENSE, "Initiative", "Speed" })
            {
                sheet.Add(stat + " " + ws.GetCharStat(stat));
            }
            for (CharLoot* loot = ws.IterateCharLoot(null); loot != null; loot = ws.IterateCharLoot(loot))
                sheet.Add(ws.CharLootName(loot) + " " + ws.CharLootCount(loot) + "/" + ws.CharLootEquip(loot));
            return sheet;
        }

        [Fact]
        public void SavedCharacterLoadsBackWithItsSetting()
        {
            var ws = Hero();
            string path = Save(ws);
            var loaded = RulesDatabaseTests.Open();
            Assert.True(loaded.Load(path));
            List<string> hero = Sheet(ws);
            // Reloading must rebuild the same sheet as the hero in memory, including the retrain,
            // the custom build and the loot.
            Assert.Equal(hero, Sheet(loaded));
            Assert.Contains("Brom", Sheet(loaded));
            Assert.Contains("Greataxe 2/1", Sheet(loaded));
            Assert.Contains("Iron Oath", Sheet(loaded));
            Assert.Contains("power Spark Bolt", Sheet(loaded));
            Assert.DoesNotContain("power Sweeping Cut", Sheet(loaded));
            // The dropped language's comment is kept as the first user edit of level 2, and the
            // restricted feat reads back with restrict set to 1.
            Assert.Equal("Forgot it", loaded.GetUserEditComment(loaded.GetLevel(2), 0));
            Assert.Equal("Iron Oath", loaded.RulesElementName(loaded.CampaignSetting.Houserule(0)));
            Assert.Equal(1, loaded.FindRulesElement("Quick Reflexes", loaded.StockTypeFeat())->restrict);
            File.Delete(path);
            loaded.Delete();
            ws.Delete();
        }

        [Fact]
        public void StatUserEditCountsFromItsLevelOn()
        {
            var ws = Hero();
            string path = Save(ws);
            // A stat edit for level 2 is spliced in just before the closing tag, so the loaded
            // character has Initiative 3 higher.
            File.WriteAllText(path, File.ReadAllText(path).Replace("</D20Character>", "<UserEdit Level=\"2\" ><statadd name=\"Initiative\" value=\"+3\" /></UserEdit></D20Character>"));
            var loaded = RulesDatabaseTests.Open();
            Assert.True(loaded.Load(path));
            Assert.Equal(ws.GetCharStat("Initiative") + 3, loaded.GetCharStat("Initiative"));
            // After History(1) on both characters their Initiative matches again, so the edit
            // counts only from level 2 on.
            Assert.True(ws.History(1) && loaded.History(1));
            Assert.Equal(ws.GetCharStat("Initiative"), loaded.GetCharStat("Initiative"));
            File.Delete(path);
            loaded.Delete();
            ws.Delete();
        }

        [Fact]
        public void CampaignSettingMovesOntoAnotherCharacter()
        {
            var ws = Hero();
            string path = Save(ws);
            // The hero is deleted before the setting is loaded, so only the file carries the
            // setting.
            ws.Delete();
            var other = CharacterTests.NewCharacter("Human", "Wizard");
            List<string> before = Sheet(other);
            Assert.True(other.CampaignSetting.LoadFromCharacter(other, path));
            Assert.True(other.Update());
            // Loading the setting leaves the sheet unchanged but brings in the house rule build
            // and the restriction, which makes Quick Reflexes illegal for this character's feat
            // choice. Unlink then takes the custom build away again.
            Assert.Equal(before, Sheet(other));
            Assert.Equal(1u, other.CampaignSetting.HouseruleCount());
            Assert.True(other.FindRulesElement("Iron Oath", other.StockTypeClassBuild()) != null);
            M_D20Choice feat = other.IterateCharChoices((M_D20Choice)null, other.StockTypeFeat());
            Assert.False(feat.Legal(other.RulesElementIndex(other.FindRulesElement("Quick Reflexes", other.StockTypeFeat()))));
            other.CampaignSetting.Unlink(other);
            Assert.True(other.FindRulesElement("Iron Oath", other.StockTypeClassBuild()) == null);
            File.Delete(path);
            other.Delete();
        }

        [Fact]
        public void PreservedCharacterComesBackAfterAnother()
        {
            var ws = Hero();
            List<string> hero = Sheet(ws);
            CharSave saved = ws.Preserve();
            // Reset and a new name change the character between Preserve and Restore; after
            // Restore and Update, the sheet matches the hero again.
            Assert.True(ws.Reset());
            ws.SetTextString("Name", "Ilsa");
            Assert.True(ws.Update());
            ws.Restore(saved);
            Assert.True(ws.Update());
            Assert.Equal(hero, Sheet(ws));
            ws.Delete();
        }

        /// <summary>
        /// Collects everything Save writes, both whole strings and single characters, into one
        /// buffer.
        /// </summary>
        class Collector : D20CharIO
        {
            public StringBuilder text = new StringBuilder();
            public override bool Output(char* str) { text.Append(new string(str)); return true; }
            public override bool Output(char single_char) { text.Append(single_char); return true; }
        }

        // The one path the file tests do not take: Save with no file, to a caller's Output override.
        [Fact]
        public void SaveWithoutAFileReachesTheCallersOutputOverride()
        {
            var ws = Hero();
            var collector = new Collector();
            Assert.True(collector.Save(ws, null));
            // The root carries the game system attribute, and exactly 2 RulesElement entries sit
            // directly under it.
            XElement character = XDocument.Parse(collector.text.ToString()).Root;
            Assert.Equal("Generic", (string)character.Attribute(RULE.GAME_SYSTEM));
            Assert.Equal(2, character.Elements(RULE.RULES_ELEMENT).Count());
            ws.Delete();
        }

        [Fact]
        public void FileThatIsNotACharacterIsRefused()
        {
            var ws = Hero();
            List<string> hero = Sheet(ws);
            string path = Path.GetTempFileName();
            // An unclosed loot tag, a rules file in place of a character, and a missing file each
            // make Load return false, and the character in the workspace is left as it was.
            File.WriteAllText(path, "<D20Character game-system=\"Generic\"><loot count=\"1\"></D20Character>");
            Assert.False(ws.Load(path));
            File.WriteAllText(path, "<D20Rules game-system=\"Generic\"></D20Rules>");
            Assert.False(ws.Load(path));
            Assert.False(ws.Load(path + ".missing"));
            Assert.True(ws.Update());
            Assert.Equal(hero, Sheet(ws));
            File.Delete(path);
            ws.Delete();
        }

        [Fact]
        public void LightLoadLeavesOutLootEditsAndSetting()
        {
            var ws = Hero();
            string path = Save(ws);
            var light = RulesDatabaseTests.Open();
            // A light load keeps the name, level and elements but brings in no loot, no level 2
            // user edits and no house rules.
            Assert.True(light.LoadLight(path));
            Assert.Equal("Brom", light.GetTextString("Name"));
            Assert.Equal(2u, light.Level());
            Assert.True(light.IterateCharLoot(null) == null);
            Assert.Equal(0u, light.UserEditCount(light.GetLevel(2)));
            Assert.Equal(0u, light.CampaignSetting.HouseruleCount());
            Assert.Contains("Heavy Blow", Sheet(light));
            File.Delete(path);
            light.Delete();
            ws.Delete();
        }
    }
}
