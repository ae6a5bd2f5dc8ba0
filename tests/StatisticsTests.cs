/*
 * Checks how ability scores, race, class, levels and a class companion turn into character
 * statistics in a D20Workspace opened from the shared rules database. Make resets a workspace,
 * writes the six scores and updates. It then picks the race and then the class through the first
 * open choice of each type, and updates again. AddLevel appends one level in the same way. Each
 * test then reads derived numbers back after an Update, which is where score and choice changes
 * reach them, and compares them with fixed values.
 */
using Xunit;

namespace D20RulesEngine.Tests
{
    public unsafe class StatisticsTests
    {
        // Scores in the order of the rules files: Strength, Constitution, Dexterity, Intelligence,
        // Wisdom, Charisma.
        static D20Workspace Make(string race, string cls, params uint[] scores)
        {
            var ws = RulesDatabaseTests.Open();
            // Reset must succeed before scores are written, so a failure shows up here rather than
            // in a later assertion.
            Assert.True(ws.Reset());
            for (uint i = 0; i < scores.Length; i++)
                ws.set_score(i, scores[i]);
            ws.Update();
            // Passing null asks for the first choice of the race type, and the named element is
            // looked up by name within that same type.
            ws.IterateCharChoices((M_D20Choice)null, ws.StockTypeRace()).Choose(ws, ws.FindRulesElement(race, ws.StockTypeRace()));
            ws.IterateCharChoices((M_D20Choice)null, ws.StockTypeClass()).Choose(ws, ws.FindRulesElement(cls, ws.StockTypeClass()));
            // A second Update lets the race and class bonuses reach the derived statistics.
            ws.Update();
            return ws;
        }

        static void AddLevel(D20Workspace ws, string number)
        {
            var choice = ws.IterateCharChoices((M_D20Choice)null, ws.StockTypeLevel());
            // Level choices already filled by Make or an earlier AddLevel are skipped by passing
            // the current choice back to get the next one, so each call fills the first open slot.
            while (choice.IsChoiceMade(ws))
                choice = ws.IterateCharChoices(choice, ws.StockTypeLevel());
            choice.Choose(ws, ws.FindRulesElement(number, ws.StockTypeLevel()));
            ws.Update();
        }

        [Fact]
        public void ScoresGiveBasesModifiersPointValueAndLegality()
        {
            var ws = RulesDatabaseTests.Open();
            Assert.True(ws.Reset());
            Assert.Equal(6u, ws.num_scores());
            Assert.Equal("Strength", ws.score_name(0));
            Assert.True(ws.blank_scores());
            Assert.True(ws.legal_scores());
            uint[] scores = { 16, 14, 13, 12, 11, 10 };
            for (uint i = 0; i < 6; i++)
                ws.set_score(i, scores[i]);
            // score_base returns the value just set, here Dexterity 13.
            Assert.Equal(13u, ws.score_base(2));
            // Strength 16 gives +3 and Wisdom 11 gives 0. AbilityMod(8) checks the same rule below
            // 10 without a stored score.
            Assert.Equal(3, ws.score_mod(0));
            Assert.Equal(0, ws.score_mod(4));
            Assert.Equal(-1, ws.AbilityMod(8));
            // The point cost of 16, 14, 13, 12, 11, 10 totals 22. Raising Strength to 18 adds 7
            // for a total of 29, which is no longer legal.
            Assert.Equal(22, ws.score_pointvalue());
            Assert.True(ws.legal_scores());
            Assert.False(ws.blank_scores());
            ws.set_score(0, 18);
            Assert.Equal(29, ws.score_pointvalue());
            Assert.False(ws.legal_scores());
            ws.set_score(0, 19);
            // -1 marks a set that the point table cannot price: a score of 19, or two scores of 8
            // alongside the rest.
            Assert.Equal(-1, ws.score_pointvalue());
            ws.set_score(0, 16);
            ws.set_score(4, 8);
            ws.set_score(5, 8);
            Assert.Equal(-1, ws.score_pointvalue());
        }

        [Fact]
        public void RaceAndClassGiveScoresDefensesAndHitPoints()
        {
            var ws = Make("Human", "Fighter", 16, 14, 13, 12, 11, 10);
            // Human raises the base Charisma of 10 to 12, and GetCharStat reads the same value by
            // name.
            Assert.Equal(12u, ws.score_value(5));
            Assert.Equal(12, ws.GetCharStat("Charisma"));
            Assert.Equal(16, ws.StockStatSTR());
            Assert.Equal(10, ws.GetCharStat("Armor Class"));
            Assert.Equal(14, ws.GetCharStat("Fortitude Defense"));
            Assert.Equal(11, ws.GetCharStat("Reflex Defense"));
            Assert.Equal(10, ws.GetCharStat("Will Defense"));
            // These are the level 1 Human Fighter values for these scores. The later tests reuse
            // 28 as the known level 1 hit point figure.
            Assert.Equal(28, ws.GetCharStat("Hit Points"));
            Assert.Equal(10, ws.GetCharStat("Healing Surges"));
            Assert.Equal(2, ws.GetCharStat("Initiative"));
            Assert.Equal(6, ws.GetCharStat("Speed"));
            Assert.Equal(1, ws.StockStatBaseActionPoints());
            Assert.False(ws.HasBeast());
        }

        [Fact]
        public void HistoryShowsAnEarlierLevelAndItsNumbers()
        {
            var ws = Make("Human", "Fighter", 16, 14, 13, 12, 11, 10);
            AddLevel(ws, "2");
            AddLevel(ws, "3");
            Assert.Equal(3u, ws.Level());
            // Only levels 1 to 3 exist after two AddLevel calls, so level 4 comes back null.
            Assert.True(ws.GetLevel(3) != null && ws.GetLevel(4) == null);
            Assert.Equal(42, ws.GetCharStat("Hit Points"));
            Assert.Equal(2600, ws.StockStatXPNeeded());
            // History(2) shows the sheet as of level 2 while ActualLevel still reports 3. Hit
            // points fall by 7 to 35, and XP needed falls from 2600 to 1200.
            Assert.True(ws.History(2));
            Assert.Equal(2u, ws.Level());
            Assert.Equal(3u, ws.ActualLevel());
            Assert.Equal(35, ws.GetCharStat("Hit Points"));
            Assert.Equal(1200, ws.StockStatXPNeeded());
            Assert.Equal(1, ws.StockStatHalfLevel());
            Assert.True(ws.History(1));
            Assert.Equal(0, ws.StockStatHalfLevel());
            // -1 returns to the current level, and a level past the latest is refused.
            Assert.True(ws.History(-1));
            Assert.Equal(3u, ws.Level());
            Assert.Equal(42, ws.GetCharStat("Hit Points"));
            Assert.False(ws.History(5));
        }

        [Fact]
        public void EachWorkspaceReadsItsOwnStatisticsWhileOthersAreOpenOrDeleted()
        {
            var a = Make("Dwarf", "Fighter", 16, 14, 13, 11, 10, 12);
            AddLevel(a, "2");
            // One string key, built once, is passed by address to every workspace, so the reads
            // differ only in which workspace answers.
            var key = new StringTableStr("Hit Points");
            int hitPoints = a.GetCharStat(&key);
            var b = Make("Human", "Wizard", 10, 14, 13, 16, 12, 11);
            Assert.Equal(hitPoints, a.GetCharStat(&key));
            Assert.Equal(1, a.StockStatHalfLevel());
            Assert.Equal(16, a.StockStatSTR());
            Assert.Equal(0, b.StockStatHalfLevel());
            Assert.Equal(10, b.StockStatSTR());
            // Deleting b must leave a's numbers unchanged, and a new workspace c still computes
            // its own level 1 figure.
            b.Delete();
            Assert.Equal(hitPoints, a.GetCharStat(&key));
            var c = Make("Human", "Fighter", 16, 14, 13, 12, 11, 10);
            Assert.Equal(28, c.GetCharStat(&key));
            Assert.Equal(16, a.StockStatSTR());
        }

        [Fact]
        public void ClassWithACompanionGivesTheBeastsNumbers()
        {
            var ws = Make("Human", "Tamer", 10, 14, 13, 11, 16, 12);
            Assert.True(ws.HasBeast());
            // The beast numbers come from the Tamer class, while the character's own hit points
            // are 26 with these scores.
            Assert.Equal(14u, ws.BeastAbilityScore(0));
            Assert.Equal(16u, ws.BeastAbilityScore(2));
            Assert.Equal(4u, ws.BeastAttackBonus());
            Assert.Equal(22u, ws.BeastHitPoints());
            Assert.Equal(4u, ws.BeastHealingSurges());
            Assert.Equal(26, ws.GetCharStat("Hit Points"));
        }

        [Fact]
        public void TypedBonusesDoNotStackWhileUntypedOnesDo()
        {
            // Wisdom modifier 3, insight +2 (the wolf's insight +1 does not count) and untyped +1.
            var ws = Make("Human", "Tamer", 10, 14, 13, 11, 16, 12);
            Assert.Equal(6, ws.GetCharStat("Perception"));
        }

        [Fact]
        public void ConditionalBonusCountsOnlyWhenItsConditionHolds()
        {
            // Pack Senses gives Initiative +2 when Wisdom is 13 or more.
            var ws = Make("Human", "Tamer", 10, 14, 13, 11, 16, 12);
            // Wisdom 16 meets the condition and gives 3. Dropping Wisdom to 12 and updating
            // removes the +2, leaving 1.
            Assert.Equal(3, ws.GetCharStat("Initiative"));
            ws.set_score(4, 12);
            ws.Update();
            Assert.Equal(1, ws.GetCharStat("Initiative"));
        }
    }
}
