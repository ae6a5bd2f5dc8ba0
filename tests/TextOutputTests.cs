/*
 * Checks that D20TextRWIO passes text and single characters straight to a TextWriter. Once the
 * writer is disposed, both Output overloads return false instead of throwing.
 */
using System.IO;
using D20RulesEngine;
using Xunit;

namespace D20RulesEngine.Tests
{
    public unsafe class TextOutputTests
    {
        [Fact]
        public void TextWriterOutputCollectsTextAndFailsOnceClosed()
        {
            var writer = new StringWriter();
            var io = new D20TextRWIO(writer);
            fixed (char* text = "Fighter")
            {
                Assert.True(io.Write(text));
                Assert.True(io.Output('!'));
                // The writer already holds the text when the calls return.
                Assert.Equal("Fighter!", writer.ToString());
                writer.Dispose();
                Assert.False(io.Output(text));
                Assert.False(io.Output('?'));
            }
        }
    }
}
