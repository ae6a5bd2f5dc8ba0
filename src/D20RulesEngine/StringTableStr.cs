/*
 * Four-byte handle to text interned in a native string table; building one from a managed string
 * interns it in Module1.ManagedStringTable, and CopyFrom constructs the target from the source
 * handle.
 */
using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;

namespace D20RulesEngine
{
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    [CLSCompliant(false)]
    public unsafe struct StringTableStr
    {
        public StringTableStr(string str)
        {
            fixed (StringTableStr* self = &this)
                Module1.AssignStringRef(self, str, Module1.ManagedStringTable);
        }

        [System.Runtime.CompilerServices.SpecialName]
        public static unsafe void CopyFrom(StringTableStr* target, StringTableStr* source) { Module1.ConstructStr(target, source); }
    }
}
