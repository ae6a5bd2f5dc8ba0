using System;
using System.Globalization;

namespace D20RulesEngine
{
    /// <summary>
    /// An amount of money, as kept in the character's "Carried Money" string.
    /// </summary>
    public class D20Currency
    {
        double gold, silver, copper;

        /// <summary>
        /// Reads pairs of an amount and a unit (gp, sp, cp or gold, silver, copper), separated by
        /// spaces or commas: "12 gp, 5 sp". An empty text is no money; any other shape is
        /// malformed and gives false with the amount left at zero.
        /// </summary>
        public bool FromString(string text)
        {
            gold = silver = copper = 0;
            string[] words = (text ?? "").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < words.Length; i += 2)
            {
                double value;
                if (i + 1 == words.Length || !double.TryParse(words[i], NumberStyles.Number, CultureInfo.InvariantCulture, out value))
                    return Clear();
                switch (words[i + 1].ToLowerInvariant())
                {
                    case "gp": case "gold": gold += value; break;
                    case "sp": case "silver": silver += value; break;
                    case "cp": case "copper": copper += value; break;
                    default: return Clear();
                }
            }
            return true;
        }

        bool Clear()
        {
            gold = silver = copper = 0;
            return false;
        }

        public void Multiply(int count)
        {
            gold *= count;
            silver *= count;
            copper *= count;
            Normalize();
        }

        public void Subtract(D20Currency other)
        {
            gold -= other.gold;
            silver -= other.silver;
            copper -= other.copper;
            Normalize();
        }

        public bool IsLess(D20Currency other)
        {
            return TotalInCopper() < other.TotalInCopper();
        }

        // Ten copper make a silver and ten silver a gold; a negative smaller unit borrows from the larger.
        void Normalize()
        {
            Module1.CarryOverUnits(ref copper, ref silver, 10);
            Module1.CarryOverUnits(ref silver, ref gold, 10);
        }

        double TotalInCopper()
        {
            return gold * 100 + silver * 10 + copper;
        }

        public override string ToString()
        {
            string text = Part(gold, "gp") + Part(silver, "sp") + Part(copper, "cp");
            return text.Length == 0 ? "0 gp" : text.Substring(2);
        }

        static string Part(double value, string unit)
        {
            return value == 0 ? "" : ", " + value.ToString(CultureInfo.InvariantCulture) + " " + unit;
        }
    }
}
