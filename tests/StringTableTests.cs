/*
 * Checks the interned string table and the growing-string output buffer through Module1's helpers.
 * The first test builds a fresh table, interns spellings that differ in case or apostrophe style,
 * compares the resulting references and then frees the table. The second gives a D20CharIO a small
 * buffer and fills it well past that size.
 */
using D20RulesEngine;
using Xunit;

namespace D20RulesEngine.Tests
{
    public unsafe class StringTableTests
    {
        [Fact]
        public void NamesDifferingInCaseOrApostropheShareOneEntry()
        {
            StringTableStruct* table = Module1.CreateStringTable();
            StringTableStr a, b, c, d, e, other;
            // Each AssignStringRef looks the text up in the same table, so equal references mean
            // the spellings folded to one entry.
            Module1.AssignStringRef(&a, "Fighter", table);
            Module1.AssignStringRef(&b, "fighter", table);
            Module1.AssignStringRef(&c, "FIGHTER", table);
            Module1.AssignStringRef(&d, "Rogue\u2019s Cunning", table);
            Module1.AssignStringRef(&e, "Rogue's Cunning", table);
            Module1.AssignStringRef(&other, "Fighters", table);

            Assert.True(Module1.StrEquals(&a, &b) && Module1.StrEquals(&a, &c));
            // The entry keeps the first spelling stored, and the curly apostrophe is read back as
            // a straight one.
            Assert.Equal("Fighter", Module1.StrToString(&c));
            Assert.True(Module1.StrEquals(&d, &e));
            Assert.Equal("Rogue's Cunning", Module1.StrToString(&d));
            // A longer word with the same start is a different entry.
            Assert.False(Module1.StrEquals(&a, &other));
            Module1.FreeStringTable(table);
        }

        [Fact]
        public void CharIOCollectsWhatItIsGivenInItsGrowingString()
        {
            var io = new D20CharIO();
            // The buffer starts from a 20-byte allocation, so the 1500-character write must grow
            // it.
            io.output = Module1.InitGrowingString((GrowingString*)Module1.@new(20));
            string longText = new string('x', 1500);
            fixed (char* text = longText)
            {
                Assert.True(io.Write(text));
            }
            Assert.True(io.Output('<'));
            Assert.True(io.WriteChar('>'));
            Assert.True(Module1.AppendNumber(io.output, -42));
            // The int at byte offset 8 of the buffer serves as the character count when the result
            // is read back.
            Assert.Equal(longText + "<>-42", new string(io.output->buf, 0, *(int*)((byte*)io.output + 8)));
            io.Dispose();
        }
    }
}
