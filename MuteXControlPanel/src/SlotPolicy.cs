using System.Collections.Generic;

namespace MuteXControlPanel
{
    /// <summary>The effect slots this PC puts the driver in: 5, 6 and 7.</summary>
    internal static class SlotPolicy
    {
        public static readonly int[] Slots = { 5, 6, 7 };

        /// <summary>True when every slot the policy uses holds the driver.</summary>
        public static bool Complete(bool s5, bool s6, bool s7)
        {
            return s5 && s6 && s7;
        }

        /// <summary>The slots that hold the driver, as "5 and 7", or "none".</summary>
        public static string Have(bool s5, bool s6, bool s7)
        {
            var have = new List<int>();
            if (s5) have.Add(5);
            if (s6) have.Add(6);
            if (s7) have.Add(7);
            return Join(have);
        }

        public static string Describe()
        {
            return "slots " + Join(Slots);
        }

        static string Join(IList<int> slots)
        {
            if (slots.Count == 0) return "none";
            string s = slots[0].ToString();
            for (int i = 1; i < slots.Count; i++)
                s += (i == slots.Count - 1 ? " and " : ", ") + slots[i];
            return s;
        }
    }
}
