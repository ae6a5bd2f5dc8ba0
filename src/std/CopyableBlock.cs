/*
 * Opaque native block whose copy hook hands the copy to Module1.CopyBlock.
 */
using System.Runtime.CompilerServices;

namespace std
{
    internal struct CopyableBlock
    {
        [SpecialName]
        public static unsafe void CopyFrom(CopyableBlock* target, CopyableBlock* source) { Module1.CopyBlock(target, source); }
    }
}
