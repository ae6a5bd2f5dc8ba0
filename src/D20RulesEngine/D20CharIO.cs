using System;
using System.Runtime.InteropServices;
namespace D20RulesEngine
{
    public unsafe class D20CharIO : IDisposable
    {
        public GrowingString* output;
		[return: MarshalAs(UnmanagedType.U1)]
        public virtual bool Output(char* str) { bool tmp0 = Module1.AppendString(this.output, str); return tmp0; }
		[return: MarshalAs(UnmanagedType.U1)]
		public virtual bool Output([MarshalAs(UnmanagedType.U2)] char single_char)
		{ bool tmp0 = Module1.AppendChar(this.output, single_char); return tmp0; }
		/// <summary>
		/// Write calls the virtual Output, so a subclass that overrides Output also receives Write
		/// text.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool Write(char* text) { bool tmp0 = Output(text); return tmp0; }
		[return: MarshalAs(UnmanagedType.U1)]
		public bool WriteChar([MarshalAs(UnmanagedType.U2)] char single_char) { bool tmp0 = Output(single_char); return tmp0; }
		public virtual bool Save(D20Workspace ws, char* filename) { throw new NotImplementedException(); }
        /// <summary>
        /// DestroyGrowingString is only called for a non-null buffer; its result is ignored.
        /// </summary>
        private void ReleaseOutput() { GrowingString* current = this.output; void* result; if ((current != null)) { result = Module1.DestroyGrowingString(current, 1); } else { result = null; } }
        /// <summary>
        /// When disposing is false, nothing is released.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        { if (disposing) { ReleaseOutput(); } }
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
    }
}
