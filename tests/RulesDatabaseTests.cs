/*
 * Checks opening a workspace and the rules database behind it. It covers loading a game system,
 * finding elements by name or internal id, and reading their fields, rules, prerequisite trees and
 * categories. It also checks whether entitlements make an element usable. Open is the common entry
 * point for every test file: it creates a "Generic" workspace, acquires rights and asserts that
 * InitDatabase succeeded.
 */
using System.Collections.Generic;
using Xunit;

namespace D20RulesEngine.Tests
{
    public unsafe class RulesDatabaseTests
    {
        /// <summary>
        /// Rights are acquired before InitDatabase; the next test shows HasRights stays false until
        /// the database has been initialized.
        /// </summary>
        internal static D20Workspace Open()
        {
            var ws = new D20Workspace("Generic");
            ws.AcquireRights("anyone", "anything");
            Assert.True(ws.InitDatabase());
            return ws;
        }

        [Fact]
        public void WorkspaceOpensLoadsItsSystemAndIsDeleted()
        {
            var ws = new D20Workspace("Generic");
            Assert.False(ws.Failed());
            Assert.Equal("Generic", ws.RulesSystem());
            Assert.True(ws.AcquireRights("anyone", "anything"));
            Assert.False(ws.HasRights());
            var progress = new List<int>();
            // The callback receives progress values, and the last one is 100.
            Assert.True(ws.InitDatabase(p => progress.Add(p)));
            Assert.True(ws.HasRights());
            Assert.Equal(100, progress[progress.Count - 1]);
            // An unknown name gives a null element rather than a failure.
            Assert.True(ws.FindRulesElement("Stranger", ws.StockTypeClass()) == null);
            ws.Delete();

            // With an unknown game system, InitDatabase returns false and Failed reports it, yet
            // the workspace can still be deleted.
            var other = new D20Workspace("No Such System");
            Assert.False(other.InitDatabase());
            Assert.True(other.Failed());
            other.Delete();
        }

        [Fact]
        public void ElementIsFoundAndReadsBackWhatTheFileSays()
        {
            var ws = Open();
            RulesElement* fighter = ws.FindRulesElement("Fighter", ws.StockTypeClass());
            Assert.True(fighter != null);
            Assert.Equal("Fighter", ws.RulesElementName(fighter));
            Assert.Equal("ID_CORE_CLASS_FIGHTER", ws.RulesElementID(fighter));
            Assert.Equal("Class", ws.D20TypeName(ws.RulesElement_type(fighter)));
            Assert.Equal("Guardian", ws.RulesElementField(fighter, "Role"));
            Assert.Equal(6, ws.RulesElementSpecificCount(fighter));
            Assert.Equal("A trained warrior who stands in front and holds the line.", ws.RulesElementDescription(fighter));
            // RulesElement_rules gives the element's first internal rule; the fighter's has rule
            // type 0 and names Fortitude Defense.
            InternalRule* rule = ws.RulesElement_rules(fighter);
            Assert.Equal(0, ws.InternalRule_rule_type(rule));
            Assert.Equal("Fortitude Defense", ws.InternalRule_name(rule));

            RulesElement* hardy = ws.FindRulesElement("Hardy Frame", ws.StockTypeFeat());
            Assert.Equal("Combat", ws.RulesElementCategory(hardy));
            // The prerequisite text reads back as written, and a parsed prerequisite tree is
            // attached as well.
            Assert.Equal("Dwarf or fighter, Con 13", ws.RulesElementPrereqs(hardy));
            Assert.True(ws.RulesElement_internal_prereqs(hardy) != null);

            var feats = new List<string>();
            for (RulesElement* feat = ws.IterateRulesElements(null, ws.StockTypeFeat()); feat != null; feat = ws.IterateRulesElements(feat, ws.StockTypeFeat()))
                feats.Add(ws.RulesElementName(feat));
            // Iteration returns the feats in this fixed order, starting from null and ending at
            // null.
            Assert.Equal(new[] { "Heavy Blow", "Hardy Frame", "Quick Reflexes", "Arcane Focus", "Trail Endurance" }, feats);
            Assert.True(ws.FindRulesElement("No Such Feat", ws.StockTypeFeat()) == null);
            ws.Delete();
        }

        [Fact]
        public void NamesAndIdsMatchIgnoringCase()
        {
            var ws = Open();
            RulesElement* fighter = ws.FindRulesElement("Fighter", ws.StockTypeClass());
            Assert.True(ws.FindRulesElement("fIGHTER", ws.StockTypeClass()) == fighter);
            // Internal ids also match ignoring case, and a null type searches every type. Asking
            // for a type that does not hold the element gives null.
            Assert.True(ws.FindRulesElement("id_core_class_fighter", null) == fighter);
            Assert.True(ws.FindRulesElement("Fighter", ws.StockTypeFeat()) == null);
            ws.Delete();
        }

        [Fact]
        public void AndOrPrerequisiteIsParsedIntoItsTree()
        {
            var ws = Open();
            RulesElement* hardy = ws.FindRulesElement("Hardy Frame", ws.StockTypeFeat());
            Prereq* tree = ws.RulesElement_internal_prereqs(hardy);
            // IsPrereq is true for each element the tree names, on either side of the and-or, and
            // false for the wizard, which is not named.
            Assert.True(ws.IsPrereq(hardy, ws.FindRulesElement("Dwarf", ws.StockTypeRace())));
            Assert.True(ws.IsPrereq(hardy, ws.FindRulesElement("Fighter", ws.StockTypeClass())));
            Assert.False(ws.IsPrereq(hardy, ws.FindRulesElement("Wizard", ws.StockTypeClass())));
            Assert.True(ws.IsPrereq(hardy, ws.FindRulesElement("Constitution", ws.StockTypeAbilityScore())));
            // The root of the tree and its left child must hold 1 and 0, respectively, in the byte
            // at offset 12 of each node.
            Assert.Equal(1, *((byte*)tree + 12));
            Prereq* either = ws.Prereq_left(tree);
            Assert.Equal(0, *((byte*)either + 12));
            Assert.True(Module1.PrereqMatches(ws, hardy, ws.FindRulesElement("Dwarf", ws.StockTypeRace())));
            ws.Delete();
        }

        [Fact]
        public void CategoryNamesElementsAndMatchesByThem()
        {
            var ws = Open();
            RulesElement* heavy = ws.FindRulesElement("Heavy Blow", ws.StockTypeFeat());
            RulesElement* combat = ws.FindRulesElement("Combat", null);
            Assert.True(combat != null);
            // Heavy Blow is in the Combat category and Quick Reflexes is not.
            Assert.True(Module1.IsInCategory(heavy, combat));
            Assert.False(Module1.IsInCategory(ws.FindRulesElement("Quick Reflexes", ws.StockTypeFeat()), combat));
            CategoryMatch match;
            // The string is pinned so a char pointer can be passed. It parses into a match of 2
            // categories.
            fixed (char* text = "!Combat|General")
                Module1.InitializeCategoryMatch(&match, ws.table, ws.db, text);
            Assert.Equal(2, match.mValidCat.mCatLen);
            Assert.Equal(3, match.mValidCat.mValue[0]);
            Assert.True(Module1.MatchesCategory(&match));
            ws.Delete();
        }

        [Fact]
        public void ElementOutsideTheEntitlementsIsNotUsable()
        {
            var ws = Open();
            RulesElement* supplement = ws.FindRulesElement("Trail Endurance", ws.StockTypeFeat());
            RulesElement* core = ws.FindRulesElement("Heavy Blow", ws.StockTypeFeat());
            // With default entitlements, the supplement feat is usable. An empty entitlement list
            // makes it unusable while the core feat stays usable, and UseAllContent makes it
            // usable again.
            Assert.True(Module1.IsElementUsable(ws, supplement));
            ws.SetEntitlements(new List<string>());
            Assert.False(Module1.IsElementUsable(ws, supplement));
            Assert.True(Module1.IsElementUsable(ws, core));
            ws.UseAllContent = true;
            Assert.True(Module1.IsElementUsable(ws, supplement));
            ws.Delete();
        }
    }
}
