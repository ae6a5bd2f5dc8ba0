using System;

namespace D20RulesEngine
{
    /// <summary>
    /// The members of D20Workspace that its other half calls.
    /// </summary>
    public unsafe partial class D20Workspace
    {
        public delegate void PROGRESS(int percent);
    }
}
