/*
 * Output target that holds a C stdio stream: disposing with disposing true closes it through
 * fclose before the base cleanup runs, and Save writes nothing and reports success.
 */
namespace D20RulesEngine
{
    internal class D20FileIO : D20CharIO
    {
        public unsafe _iobuf* FilePointer;

        unsafe void CloseFile()
        {
            Module1.fclose(FilePointer);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    CloseFile();
                }
                finally { base.Dispose(true); }
            }
            else base.Dispose(false);
        }

        public override unsafe bool Save(D20Workspace ws, char* filename)
        {
            return true;
        }
    }
}
