/*
 * Checks the loot model on a level 1 fighter. It covers buying and auto-equipping gear with
 * carried money; adding, equipping and unequipping items through AddLoot; and the loot listing and
 * lookup. It also covers power stats for an enchanted weapon, a race that modifies a power field,
 * currency arithmetic, and the naming and weight of enchanted items. Changes made through AddLoot
 * only show in stats such as AC after Update runs.
 */
using Xunit;

namespace D20RulesEngine.Tests
{
    public unsafe class LootTests
    {
        // A level 1 fighter with Strength 16, made through the class choice and Update.
        static D20Workspace Fighter()
        {
            var ws = RulesDatabaseTests.Open();
            Assert.True(ws.Reset());
            ws.set_score(0, 16);
            ws.Update();
            ws.IterateCharChoices((M_D20Choice)null, ws.StockTypeClass()).Choose(ws, ws.FindRulesElement("Fighter", ws.StockTypeClass()));
            Assert.True(ws.Update());
            return ws;
        }

        /// <summary>
        /// Looks the name up across all types, since null is passed for the type, and fails the
        /// test if nothing is found.
        /// </summary>
        static RulesElement* Item(D20Workspace ws, string name)
        {
            RulesElement* elem = ws.FindRulesElement(name, null);
            Assert.True(elem != null);
            return elem;
        }

        [Fact]
        public void LootIsBoughtEquippedListedAndFoundAgain()
        {
            var ws = Fighter();
            ws.SetPerLevelString(RULE.CARRIED_MONEY, 0, "100 gp");
            ws.AutoEquip(true);
            // AutoEquip spends from the level 0 money string: 100 gp falling to 86 gp, 5 sp means
            // the auto-equipped gear cost 13 gp, 5 sp.
            Assert.Equal("86 gp, 5 sp", ws.GetPerLevelString(RULE.CARRIED_MONEY, 0));
            CharLoot* dagger = ws.FindLoot(Item(ws, "Dagger"), null);
            Assert.Equal(1, ws.CharLootEquip(dagger));

            int ac = ws.GetCharStat(RULE.AC);
            // The third and fourth AddLoot arguments act as changes to count and to equipped
            // count. The dagger, auto-equipped in the main hand, blocks an equipped sword. After
            // the dagger's call with 0 and -1, it still counts 1 but is listed as not equipped.
            Assert.True(ws.AddLoot(Item(ws, "Sword"), Item(ws, "Flaming Weapon +1"), 1, 1, false) == null);
            ws.AddLoot(Item(ws, "Dagger"), null, 0, -1, false);
            CharLoot* blade = ws.AddLoot(Item(ws, "Sword"), Item(ws, "Flaming Weapon +1"), 1, 1, false);
            CharLoot* armor = ws.AddLoot(Item(ws, "Padded Armor"), null, 1, 1, false);
            // AddLoot returns null for the rope here, so the rope does not appear in the listing
            // below.
            Assert.True(ws.AddLoot(Item(ws, "Hempen Rope"), null, 1, 1, false) == null);
            Assert.True(ws.Update());
            // Only the equipped padded armor changes AC, raising it by 2 once Update has run.
            Assert.Equal(ac + 2, ws.GetCharStat(RULE.AC));

            var names = new System.Collections.Generic.List<string>();
            for (CharLoot* loot = ws.IterateCharLoot(null); loot != null; loot = ws.IterateCharLoot(loot))
                names.Add(ws.CharLootName(loot) + ":" + ws.CharLootCount(loot) + ":" + ws.CharLootEquip(loot) + ":" + ws.CharLootWeight(loot) + ":" + ws.CharLootSlot(loot));
            // Each entry reads name, count, equipped count, weight and slot. The kit has an empty
            // slot, and the enchanted sword is named from both its parts.
            Assert.Equal(new[] { "Adventurer's Kit:1:0:25:", "Dagger:1:0:1:Main Hand", "Flaming Sword +1:1:1:4:Main Hand", "Padded Armor:1:1:12:Armor" }, names);
            // A loot id read from XML finds the sword by internal id and the enchantment by name.
            // It resolves to the same loot as the pointer AddLoot returned.
            Assert.True(ws.FindLoot(CharLootID.FromXML("<loot><RulesElement internal-id=\"ID_CORE_WEAPON_SWORD\" /><RulesElement name=\"Flaming Weapon +1\" /></loot>")) == blade);

            var coin = new StringTableStr("Lucky Coin");
            var rite = new StringTableStr("Rite of Calm Waters");
            var url = default(StringTableStr);
            // Custom loot takes its count from the argument, 2 here, while a custom ritual counts
            // as 1. Both take pointers to StringTableStr values, with the url left at its default.
            Assert.Equal("Lucky Coin", ws.CharLootName(ws.CustomLoot(&coin, &url, 2, 0)));
            Assert.Equal(1, ws.CharLootCount(ws.CustomRitual(&rite, &url)));
            ws.Delete();
        }

        [Fact]
        public void BasicAttackWithTheEnchantedSwordAddsItsParts()
        {
            var ws = Fighter();
            CharLoot* blade = ws.AddLoot(Item(ws, "Sword"), Item(ws, "Flaming Weapon +1"), 1, 1, false);
            Assert.True(ws.Update());
            RulesElement* basic = ws.FindRulesElement("Basic Attack", ws.StockTypePower());
            Assert.True(ws.DefaultWeapon(basic) == blade);
            Assert.True(ws.DefaultPower(blade) == basic);

            // PowerStats is disposable, so the using block releases it before the workspace is
            // deleted.
            using (D20PowerStats stats = ws.PowerStats(blade, basic))
            {
                // The attack of 7 is the sum of the three bonuses below: 3 Strength, 3 proficiency
                // and 1 enhancement. The first two damage bonuses sum to the +4 in "1d8+4".
                Assert.Equal(7, stats.attack);
                Assert.Equal("1d8+4", stats.damage);
                Assert.Equal("Armor Class", stats.defense);
                Assert.Equal(3u, stats.AttBonusCount());
                Assert.Equal(new[] { "Strength", "Proficiency", "Enhancement" }, new[] { stats.AttBonusName(0), stats.AttBonusName(1), stats.AttBonusName(2) });
                Assert.Equal(new[] { 3, 3, 1 }, new[] { stats.AttBonus(0), stats.AttBonus(1), stats.AttBonus(2) });
                Assert.Equal(4, stats.DmgBonus(0) + stats.DmgBonus(1));
            }
            ws.Delete();
        }

        [Fact]
        public void ModifyRuleGivesItsHolderTheNewFieldValueWhileItHoldsIt()
        {
            // A race of the user's own rules file changes what the basic attack uses.
            string file = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(D20Workspace).Assembly.Location), "Rules", "Elfkin.xml");
            // The file goes into the Rules folder next to the engine's assembly before
            // NewCharacter opens the database, so the new race loads along with it. The finally
            // block deletes the file even if building the character fails.
            System.IO.File.WriteAllText(file, "<D20Rules game-system=\"Generic\"><RulesElement name=\"Elfkin\" type=\"Race\" internal-id=\"ID_TEST_RACE_ELFKIN\"><rules>" +
                "<modify name=\"ID_CORE_POWER_BASIC_ATTACK\" type=\"Power\" Field=\"Attack\" value=\"Dexterity vs. Reflex Defense\" /></rules></RulesElement></D20Rules>");
            D20Workspace ws;
            try { ws = CharacterTests.NewCharacter("Elfkin", "Fighter"); }
            finally { System.IO.File.Delete(file); }
            RulesElement* basic = ws.FindRulesElement("Basic Attack", ws.StockTypePower());
            // While the character holds Elfkin, the basic attack's Attack field reads the modified
            // value. Its stats then use Dexterity against Reflex Defense, with a bonus of 1.
            Assert.Equal("Dexterity vs. Reflex Defense", ws.RulesElementField(basic, RULE.ATTACK));
            CharLoot* sword = ws.AddLoot(Item(ws, "Sword"), null, 1, 1, false);
            Assert.True(ws.Update());
            using (D20PowerStats stats = ws.PowerStats(sword, basic))
            {
                Assert.Equal("Reflex Defense", stats.defense);
                Assert.Equal("Dexterity", stats.AttBonusName(0));
                Assert.Equal(1, stats.AttBonus(0));
            }
            Assert.True(ws.IterateCharChoices((M_D20Choice)null, ws.StockTypeRace()).Remove(ws));
            Assert.True(ws.Update());
            // Removing the race choice restores the field's value from the rules file.
            Assert.Equal("Strength vs. Armor Class", ws.RulesElementField(basic, RULE.ATTACK));
            ws.Delete();
        }

        [Fact]
        public void CurrencyComputesInGoldSilverAndCopperAndRefusesAMalformedPrice()
        {
            var money = new D20Currency();
            var price = new D20Currency();
            Assert.True(money.FromString("10 gp, 2 sp"));
            Assert.True(price.FromString("1 gp 5 sp 3 cp"));
            // Worked numbers, at 10 cp to the sp and 10 sp to the gp: 1 gp 5 sp 3 cp doubled is 2
            // gp 10 sp 6 cp, carried to 3 gp 0 sp 6 cp, and the zero amount is left out of the
            // text. Likewise, 10 gp 2 sp is 1020 cp, and taking away 306 cp leaves 714 cp, or 7
            // gp, 1 sp, 4 cp.
            price.Multiply(2);
            Assert.Equal("3 gp, 6 cp", price.ToString());
            money.Subtract(price);
            Assert.Equal("7 gp, 1 sp, 4 cp", money.ToString());
            Assert.True(price.IsLess(money));
            Assert.False(money.IsLess(price));
            // A word in place of a number, or an unknown coin, makes FromString return false.
            Assert.False(price.FromString("3 gp, five sp"));
            Assert.False(price.FromString("3 xp"));

            var ws = RulesDatabaseTests.Open();
            // LootCost writes the cost of the item, with no enchantment, into the currency passed
            // in.
            Assert.True(ws.LootCost(Item(ws, "Trail Rations"), null, price));
            Assert.Equal("5 sp, 2 cp", price.ToString());
            ws.Delete();
        }

        [Fact]
        public void EnchantedItemTakesTheBaseIntoItsNameAndKeepsItsWeight()
        {
            var ws = RulesDatabaseTests.Open();
            Assert.Equal("Flaming Sword +1", ws.CharLootName(Item(ws, "Sword"), Item(ws, "Flaming Weapon +1")));
            Assert.Equal("Warding Padded Armor +1", ws.CharLootName(Item(ws, "Padded Armor"), Item(ws, "Warding Armor +1")));
            // The enchanted sword weighs 4, the same weight shown in the first test's listing.
            Assert.Equal(4.0, ws.LootWeight(Item(ws, "Sword"), Item(ws, "Flaming Weapon +1")));
            // An armor enchantment is not valid loot on a sword.
            Assert.False(ws.IsValidLoot(Item(ws, "Sword"), Item(ws, "Warding Armor +1")));
            ws.Delete();
        }

        [Fact]
        public void TwoHandedWeaponIsRefusedWhileAnOffHandItemIsEquipped()
        {
            var ws = Fighter();
            CharLoot* shield = ws.AddLoot(Item(ws, "Light Shield"), null, 1, 1, false);
            Assert.True(shield != null);
            // While the shield is equipped, a greataxe added as equipped is refused, and one added
            // unequipped comes back with an equipped count of 0. Once the shield is unequipped,
            // the same greataxe can be equipped with a count change of 0. After that, the shield
            // can no longer be equipped.
            Assert.True(ws.AddLoot(Item(ws, "Greataxe"), null, 1, 1, false) == null);
            Assert.Equal(0, ws.CharLootEquip(ws.AddLoot(Item(ws, "Greataxe"), null, 1, 0, false)));
            ws.AddLoot(Item(ws, "Light Shield"), null, 0, -1, false);
            Assert.Equal(1, ws.CharLootEquip(ws.AddLoot(Item(ws, "Greataxe"), null, 0, 1, false)));
            Assert.True(ws.AddLoot(Item(ws, "Light Shield"), null, 0, 1, false) == null);
            ws.Delete();
        }
    }
}
