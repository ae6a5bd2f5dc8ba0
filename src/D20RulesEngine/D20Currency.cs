using System;

namespace D20RulesEngine
{
    /// <summary>
    /// An amount of money, as kept in the character's "Carried Money" string.
    /// </summary>
    public class D20Currency
    {
        public bool FromString(string text) { throw new NotImplementedException(); }

        public void Multiply(int count) { throw new NotImplementedException(); }

        public void Subtract(D20Currency other) { throw new NotImplementedException(); }

        public bool IsLess(D20Currency other) { throw new NotImplementedException(); }
    }
}
