/*
 * Output sink over a managed TextWriter: both Output overloads write to it and turn any exception
 * into false, so a failing writer does not throw to the caller; Save is not supported and always
 * returns false.
 */
using System;
using System.IO;

namespace D20RulesEngine
{
    internal class D20TextRWIO : D20CharIO
    {
        public System.IO.TextWriter writer;

        public D20TextRWIO(TextWriter _writer)
        {
            writer = _writer;
        }

        public override unsafe bool Output(char* text)
        {       
            try
            {
                // The native text is copied up to its terminator into a managed string first.
                writer.Write(new String(text));
            }
            catch (System.Exception)
            {
                return false;
            }
            return true;
        }

        public override bool Output(char single_char)
        {
            try
            {
                writer.Write(single_char);
            }
            catch (System.Exception)
            {
                return false;
            }
            return true;
        }

        public override unsafe bool Save(D20Workspace ws, char* filename)
        {
            return false;
        }
    }
}
