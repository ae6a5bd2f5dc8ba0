/*
 * Builds characters on a freshly opened rules workspace and checks the character model. It covers
 * choices made through IterateNeededChoices or IterateCharChoices followed by Update, the elements
 * those choices grant, and how removing a choice or a level takes grants away. NewCharacter is
 * shared with the loot and save tests: it resets the workspace, sets six ability scores and can
 * fill the race and class choices. Each test ends by calling Delete on the workspace it made.
 */
using System.Collections.Generic;
using Xunit;

namespace D20RulesEngine.Tests
{
    public unsafe class CharacterTests
    {
        /// <summary>
        /// Passing null for race or class leaves that choice open, as the first test does to see
        /// Race as the first needed choice. The race is chosen by element pointer and the class by
        /// name, so both of those Choose overloads run here.
        /// </summary>
        internal static D20Workspace NewCharacter(string race, string cls)
        {
            var ws = RulesDatabaseTests.Open();
            Assert.True(ws.Reset());
            // The scores go to indexes 0 to 5 in order. Index 0 is the score the feat test later
            // lowers to 8 to fail a Strength 13 prerequisite.
            uint[] scores = { 16, 14, 13, 11, 10, 12 };
            for (uint i = 0; i < scores.Length; i++)
                ws.set_score(i, scores[i]);
            // Update runs after the scores and again after the choices, and both runs must report
            // success before the workspace is returned.
            Assert.True(ws.Update());
            if (race != null)
                ws.IterateNeededChoices((M_D20Choice)null, ws.StockTypeRace(), false).Choose(ws, ws.FindRulesElement(race, ws.StockTypeRace()));
            if (cls != null)
                ws.IterateNeededChoices((M_D20Choice)null, ws.StockTypeClass(), false).Choose(ws, cls);
            Assert.True(ws.Update());
            return ws;
        }

        /// <summary>
        /// A null level lists the elements of every level. The loop starts from null and passes
        /// each element back to get the next one, ending at null.
        /// </summary>
        static List<string> Elements(D20Workspace ws, D20Type* type, CharLevel* level)
        {
            var names = new List<string>();
            for (CharElement* e = ws.IterateCharElements(null, type, level); e != null; e = ws.IterateCharElements(e, type, level))
                names.Add(ws.RulesElementName(e));
            return names;
        }

        /// <summary>
        /// Returns the first character choice of the type, whether or not it still needs filling.
        /// This lets tests re-choose or remove a level or class choice that is already filled.
        /// </summary>
        static M_D20Choice Choice(D20Workspace ws, D20Type* type)
        {
            return ws.IterateCharChoices((M_D20Choice)null, type);
        }

        [Fact]
        public void ChosenRaceAndClassGrantTheirElementsAndCompleteTheCharacter()
        {
            var ws = NewCharacter(null, null);
            Assert.False(ws.complete);
            Assert.Equal("Race", ws.D20TypeName(ws.IterateNeededChoices((M_D20Choice)null, null, false).type));
            M_D20Choice race = ws.IterateNeededChoices((M_D20Choice)null, ws.StockTypeRace(), false);
            // Here the race goes in as an element index cast to int, a third Choose form alongside
            // the pointer and name forms.
            race.Choose(ws, (int)ws.RulesElementIndex(ws.FindRulesElement("Human", ws.StockTypeRace())));
            ws.IterateNeededChoices((M_D20Choice)null, ws.StockTypeClass(), false).Choose(ws, ws.FindRulesElement("Fighter", ws.StockTypeClass()));
            Assert.True(ws.Update());
            Assert.Contains("Human", Elements(ws, ws.StockTypeRace(), null));
            Assert.Contains("Weapon Drill", Elements(ws, ws.StockTypeClassFeature(), null));
            // With race and class chosen, the character is still incomplete because a feat choice
            // remains open. AutoUpdate then fills it, leaving no needed choice of any type.
            Assert.False(ws.complete);
            Assert.True(ws.IterateNeededChoices((M_D20Choice)null, ws.StockTypeFeat(), false) != null);
            Assert.True(ws.AutoUpdate());
            Assert.True(ws.IterateNeededChoices((M_D20Choice)null, null, false) == null);
            Assert.True(ws.complete);
            Assert.True(ws.legal);
            // A fighter needs no deity; the last test shows that a wizard does.
            Assert.False(ws.ShouldChooseDeity());
            ws.Delete();
        }

        [Fact]
        public void GrantIsAppliedOnceHoweverManyRebuildsRun()
        {
            var ws = NewCharacter("Dwarf", "Fighter");
            // Updating twice more must not add the race's grants again: the dwarf element keeps
            // exactly 4 children, and Common is listed only once.
            CharElement* dwarf = ws.RulesToCharElement(ws.FindRulesElement("Dwarf", ws.StockTypeRace()));
            Assert.True(ws.Update());
            Assert.True(ws.Update());
            int children = 0;
            for (CharElement* c = dwarf->mFirstChild; c != null; c = c->mNextElem)
                children++;
            Assert.Equal(4, children);
            Assert.Single(Elements(ws, ws.StockTypeLanguage(), null).FindAll(n => n == "Common"));
            ws.Delete();
        }

        [Fact]
        public void FeatWhosePrerequisiteFailsIsOfferedButIllegal()
        {
            var ws = NewCharacter("Human", "Fighter");
            // Lowering score 0 to 8 after the class is chosen makes Heavy Blow fail, with
            // "Strength 13" as the explanation.
            ws.set_score(0, 8);
            Assert.True(ws.Update());
            M_D20Choice feat = Choice(ws, ws.StockTypeFeat());
            uint heavy = ws.RulesElementIndex(ws.FindRulesElement("Heavy Blow", ws.StockTypeFeat()));
            uint general = ws.RulesElementIndex(ws.FindRulesElement("Quick Reflexes", ws.StockTypeFeat()));
            Assert.False(feat.Legal(heavy));
            Assert.Equal("Strength 13", feat.LegalExplanation(ws, heavy));
            Assert.False(feat.Legal(general));
            // An illegal feat can still be chosen and survives Update, but the choice reports
            // illegal and so does the whole character.
            feat.Choose(ws, "Heavy Blow");
            Assert.True(ws.Update());
            Assert.False(feat.IsLegalChoice(ws));
            Assert.False(ws.legal);
            ws.Delete();
        }

        [Fact]
        public void ElementsOfALaterLevelAreHeldUntilThatLevelIsTakenBack()
        {
            var ws = NewCharacter("Dwarf", "Fighter");
            Assert.True(ws.AutoUpdate());
            // Hit points are taken at level 1 so that dropping level 2 later can be checked
            // against them.
            int hitPoints = ws.GetCharStat("Hit Points");
            Choice(ws, ws.StockTypeLevel()).Choose(ws, ws.FindRulesElement("2", ws.StockTypeLevel()));
            Assert.True(ws.Update());
            RulesElement* hardy = ws.FindRulesElement("Hardy Frame", ws.StockTypeFeat());
            ws.IterateNeededChoices((M_D20Choice)null, ws.StockTypeFeat(), false).Choose(ws, hardy);
            Assert.True(ws.Update());
            // The feats come back in level order: Heavy Blow from level 1 before Hardy Frame from
            // level 2.
            Assert.Equal(new[] { "Heavy Blow", "Hardy Frame" }, Elements(ws, ws.StockTypeFeat(), null));
            Assert.True(ws.HasRulesElement(hardy) && ws.HasRulesElement(ws.FindRulesElement("Heavy Blow", ws.StockTypeFeat())));

            // Removing the level choice takes back level 2 along with the feat chosen there. The
            // level reads 1, hit points return to their level 1 value, and no feat choice is left
            // pending.
            Assert.True(Choice(ws, ws.StockTypeLevel()).Remove(ws));
            Assert.True(ws.Update());
            Assert.Equal(1u, ws.Level());
            Assert.Equal(hitPoints, ws.GetCharStat("Hit Points"));
            Assert.False(ws.HasRulesElement(hardy));
            Assert.True(ws.IterateNeededChoices((M_D20Choice)null, ws.StockTypeFeat(), false) == null);
            ws.Delete();
        }

        [Fact]
        public void RemovedChoiceTakesItsGrantsAwayAndALostPowerGoesAtItsLevel()
        {
            var ws = NewCharacter("Dwarf", "Fighter");
            Assert.True(ws.AutoUpdate());
            Assert.Equal(1u, ws.Level());
            Choice(ws, ws.StockTypeLevel()).Choose(ws, ws.FindRulesElement("2", ws.StockTypeLevel()));
            Assert.True(ws.Update());
            Assert.Equal(2u, ws.Level());
            RulesElement* sweep = ws.FindRulesElement("Sweeping Cut", ws.StockTypePower());
            // The replace choice works in two steps: ChooseToLose names the power given up, and
            // Choose names its replacement.
            M_D20Choice retrain = ws.IterateReplaceChoices((M_D20Choice)null);
            retrain.ChooseToLose(ws, sweep);
            retrain.Choose(ws, ws.FindRulesElement("Spark Bolt", ws.StockTypePower()));
            Assert.True(ws.Update());
            // The lost power stays listed at level 1 and is gone only from level 2 on, where Spark
            // Bolt takes its place.
            Assert.Contains("Sweeping Cut", Elements(ws, ws.StockTypePower(), ws.GetLevel(1)));
            Assert.DoesNotContain("Sweeping Cut", Elements(ws, ws.StockTypePower(), ws.GetLevel(2)));
            Assert.Contains("Spark Bolt", Elements(ws, ws.StockTypePower(), ws.GetLevel(2)));

            // Removing the class choice strips its class features and leaves the character
            // incomplete until another class is chosen.
            Assert.True(Choice(ws, ws.StockTypeClass()).Remove(ws));
            Assert.True(ws.Update());
            Assert.Empty(Elements(ws, ws.StockTypeClass(), null));
            Assert.DoesNotContain("Weapon Drill", Elements(ws, ws.StockTypeClassFeature(), null));
            Assert.False(ws.complete);
            Choice(ws, ws.StockTypeClass()).Choose(ws, "Wizard");
            Assert.True(ws.Update());
            Assert.True(ws.ShouldChooseDeity());
            ws.Delete();
        }
    }
}
