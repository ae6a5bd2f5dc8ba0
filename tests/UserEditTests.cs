/*
 * Checks user edits on a character built by CharacterTests.NewCharacter: dropping a rules element,
 * deleting the edit, grab bag elements, stat edits, notes and per-level text. Most tests make
 * their changes, run Update, and then read back the character's elements at its latest level or
 * its note lists. Each test deletes its workspace at the end.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace D20RulesEngine.Tests
{
    public unsafe class UserEditTests
    {
        // The elements of the type that the character holds at its latest level.
        static List<string> Elements(D20Workspace ws, D20Type* type)
        {
            var names = new List<string>();
            // IterateCharElements takes the previous element and returns the next one of the type
            // at the given level. It starts from null and ends at null.
            for (CharElement* e = ws.IterateCharElements(null, type, ws.LatestLevel()); e != null; e = ws.IterateCharElements(e, type, ws.LatestLevel()))
                names.Add(ws.RulesElementName(e));
            return names;
        }

        [Fact]
        public void DroppedElementIsGoneUntilItsEditIsDeletedAndAGrabBagElementIsHeld()
        {
            var ws = CharacterTests.NewCharacter("Dwarf", "Fighter");
            int fortitude = ws.GetCharStat(RULE.FORTITUDE_DEFENSE);
            Assert.True(ws.UserEditDropRulesElement(ws.FindRulesElement("Stubborn", ws.StockTypeRacialTrait()), "no stubbornness"));
            Assert.True(ws.Update());
            Assert.DoesNotContain("Stubborn", Elements(ws, ws.StockTypeRacialTrait()));
            // Dropping Stubborn lowers Fortitude by 1 after Update, and the edit is stored with
            // its comment at index 0.
            Assert.Equal(fortitude - 1, ws.GetCharStat(RULE.FORTITUDE_DEFENSE));
            Assert.Equal(1u, ws.UserEditCount());
            Assert.Equal("no stubbornness", ws.GetUserEditComment(0));
            // A dropped element is not a stat edit, so index 0 is not reported as one.
            Assert.False(ws.IsStatUserEdit(ws.LatestLevel(), 0));

            // Deleting the edit and updating brings Stubborn back and empties the edit list.
            Assert.True(ws.DeleteUserEdit(0));
            Assert.True(ws.Update());
            Assert.Contains("Stubborn", Elements(ws, ws.StockTypeRacialTrait()));
            Assert.Equal(0u, ws.UserEditCount());

            RulesElement* feat = ws.FindRulesElement("Quick Reflexes", ws.StockTypeFeat());
            // HasGrabbagElement is true right away, but the feat shows among the character's
            // elements only after Update.
            ws.AddGrabbagElement(feat);
            Assert.True(ws.HasGrabbagElement(feat));
            Assert.True(ws.Update());
            Assert.Contains("Quick Reflexes", Elements(ws, ws.StockTypeFeat()));
            ws.Delete();
        }

        [Fact]
        public void NotesShowHouseRulesStatEditsAndItemNotesAndResetClearsThem()
        {
            var ws = CharacterTests.NewCharacter("Dwarf", "Fighter");
            // ChooseCustom on the first needed feat choice makes a new element named Iron Stomach,
            // which is then registered as a house rule.
            RulesElement* custom = ws.IterateNeededChoices((M_D20Choice)null, ws.StockTypeFeat(), false).ChooseCustom(ws, "Iron Stomach", null);
            ws.CampaignSetting.AddHouserule(custom);
            // The record's fields are written by byte offset. The strings at 8, 12 and 604 come
            // back in the stat note as its text, its stat name and its +1 amount.
            InternalRule* edit = Module1.CreateRuleRecord(ws);
            *(int*)((byte*)edit + 4) = 0;
            Module1.AssignStringRef((StringTableStr*)((byte*)edit + 8), "blessed", ws.table);
            Module1.AssignStringRef((StringTableStr*)((byte*)edit + 12), RULE.WILL_DEFENSE, ws.table);
            Module1.AssignStringRef((StringTableStr*)((byte*)edit + 604), "1", ws.table);
            Module1.AddRuleToLevel(ws.LatestLevel(), edit);
            CharLoot* dagger = ws.AddLoot(ws.FindRulesElement("Dagger", null), null, 1, 1, false);
            // The note is stored under the key that CharLootNoteKey gives for this dagger, and it
            // reappears under the item's name.
            ws.SetTextString(Module1.CharLootNoteKey(ws, dagger), "a family heirloom");
            Assert.True(ws.Update());

            // Notes are rebuilt from the workspace here. The house rule note has empty text, hence
            // the trailing colon and space.
            CharacterNote.Update(ws);
            var notes = ws.characterNotes.Select(n => n.Category + ": " + n.Name + ": " + n.Text).ToList();
            Assert.Contains("House Rules: Iron Stomach: ", notes);
            Assert.Contains("Stat Notes: +1 Will Defense: blessed", notes);
            Assert.Contains("Item Notes: " + ws.CharLootName(dagger) + ": a family heirloom", notes);

            // Reset clears both the notes and the journal entries.
            Assert.True(ws.Reset());
            Assert.Empty(ws.characterNotes);
            Assert.Empty(ws.journalEntries);
            ws.Delete();
        }

        [Fact]
        public void PerLevelTextIsReadAtItsOwnLevelOnly()
        {
            var ws = CharacterTests.NewCharacter("Dwarf", "Fighter");
            Assert.True(ws.SetTextString("Name", "Brakka"));
            Assert.True(ws.SetPerLevelString("Notes", 1, "joined the guard"));
            // Setting a text field to the empty string succeeds and reads back empty.
            Assert.True(ws.SetTextString(RULE.CUR_HP, ""));
            Assert.Equal("Brakka", ws.GetTextString("Name"));
            Assert.Equal("joined the guard", ws.GetPerLevelString("Notes", 1));
            // A level with no text set reads as an empty string.
            Assert.Equal("", ws.GetPerLevelString("Notes", 2));
            Assert.Equal("", ws.GetTextString(RULE.CUR_HP));
            ws.Delete();
        }

        [Fact]
        public void UserEditIsDeletedAtItsIndex()
        {
            var ws = CharacterTests.NewCharacter("Dwarf", "Fighter");
            ws.IterateCharChoices((M_D20Choice)null, ws.StockTypeLevel()).Choose(ws, ws.FindRulesElement("2", ws.StockTypeLevel()));
            Assert.True(ws.Update());
            ws.UserEditDropRulesElement(ws.FindRulesElement("Stubborn", ws.StockTypeRacialTrait()), "first");
            ws.UserEditDropRulesElement(ws.FindRulesElement("Stonespeak", ws.StockTypeLanguage()), "second");
            // Deleting index 1 removes the second drop, Stonespeak. The list then has one entry,
            // so index 1 is refused and its comment reads empty.
            Assert.True(ws.DeleteUserEdit(1));
            Assert.False(ws.DeleteUserEdit(1));
            Assert.True(ws.Update());
            Assert.Equal("first", ws.GetUserEditComment(0));
            Assert.Equal("", ws.GetUserEditComment(1));
            Assert.DoesNotContain("Stubborn", Elements(ws, ws.StockTypeRacialTrait()));
            Assert.Contains("Stonespeak", Elements(ws, ws.StockTypeLanguage()));
            ws.Delete();
        }
    }
}
