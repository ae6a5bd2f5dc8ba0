/*
 * Checks the rules XML reader against a small UTF-8 file and a missing path. Describe turns each
 * returned Tag into a short string read from raw fields: a leading '/' for an end tag, the name,
 * each attribute as name=value, a trailing '/' for a self-closing tag, and ':' plus the text if
 * there is any. The main test opens the file and reads tags until null, describing and releasing
 * each one. It then destroys the parser and compares the list.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using D20XML;
using Xunit;

namespace D20RulesEngine.Tests
{
    public unsafe class XmlReaderTests
    {
        static string Describe(Tag* tag)
        {
            var s = new StringBuilder();
            // The flags at offsets 12 and 16 give the leading and trailing slash, as the expected
            // list shows on end and self-closing tags.
            if (*(int*)((byte*)tag + 12) != 0)
                s.Append('/');
            s.Append(new string(*(char**)tag));
            // Attributes form a linked list whose first field points to the next attribute.
            for (var a = *(TagAttribute**)((byte*)tag + 4); a != null; a = *(TagAttribute**)a)
                s.Append(' ').Append(new string(*(char**)((byte*)a + 4))).Append('=').Append(new string(*(char**)((byte*)a + 8)));
            if (*(int*)((byte*)tag + 16) != 0)
                s.Append('/');
            if (*(char**)((byte*)tag + 8) != null)
                s.Append(':').Append(new string(*(char**)((byte*)tag + 8)));
            return s.ToString();
        }

        [Fact]
        public void ReaderReturnsTagsAttributesAndTextInOrder()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<D20Rules>\n  <RulesElement name=\"Fighter\" type='Class'>\n" +
                "    <Flavor>Caf\u00e9 &lt;steel&gt; &amp; &quot;shield&apos;s&quot;</Flavor>\n    <Category/>\n  </RulesElement>\n</D20Rules>\n", new UTF8Encoding(false));
            var tags = new List<string>();
            fixed (char* fname = path)
            {
                XMLParse* parse = Module1.OpenXmlParse(fname);
                for (Tag* tag = Module1.ReadTag(parse); tag != null; tag = Module1.ReadTag(parse))
                {
                    tags.Add(Describe(tag));
                    Module1.ReleaseTag(tag, 1u);
                }
                Module1.DestroyXmlParse(parse, 1u);
            }
            File.Delete(path);
            // The declaration yields no tag and whitespace between tags gives no text, so only
            // Flavor carries a ':' part.
            Assert.Equal(new[] { "D20Rules", "RulesElement name=Fighter type=Class", "Flavor:Caf\u00e9 <steel> & \"shield's\"",
                "/Flavor", "Category/", "/RulesElement", "/D20Rules" }, tags);
        }

        [Fact]
        public void MissingFileIsReported()
        {
            fixed (char* fname = Path.Combine(Path.GetTempPath(), "no-such-rules-file.xml"))
            {
                // A missing file gives a null parser and a hash of 0.
                Assert.True(Module1.OpenXmlParse(fname) == null);
                Assert.Equal(0u, Module1.FileHash(fname));
            }
        }
    }
}
