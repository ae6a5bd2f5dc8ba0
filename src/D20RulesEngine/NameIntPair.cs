namespace D20RulesEngine
{
    /// <summary>
    /// A named bonus and its value, as listed in a power's hit and damage components.
    /// </summary>
    public class NameIntPair
    {
        public string Name;
        public int Value;
    }
}
