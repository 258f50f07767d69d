/*
 * Holds seven integer stats as a serializable value type, so copies are independent and Unity can
 * edit it in the inspector. Blocks combine field by field: + adds matching stats, * scales each
 * stat by an integer, and Defaults builds a block of all fives.
 */
using System;

namespace Phalanx.Units
{
    /// <summary>
    /// The 7 base stats. Flat value type — no MonoBehaviour dependencies.
    /// </summary>
    [Serializable]
    public struct StatBlock
    {
        /// <summary>
        /// new StatBlock() or default leaves every field at 0, not 5; Defaults gives the starting
        /// values. Example: Defaults * 2 + Defaults gives 15 in each field.
        /// </summary>
        public int Strength;
        public int Resilience;
        public int Spellpower;
        public int Warding;
        public int Resolve;
        public int Conditioning;
        public int Precision;

        /// <summary>Sum of two stat blocks.</summary>
        public static StatBlock operator +(StatBlock a, StatBlock b) => new StatBlock
        {
            Strength    = a.Strength    + b.Strength,
            Resilience  = a.Resilience  + b.Resilience,
            Spellpower  = a.Spellpower  + b.Spellpower,
            Warding     = a.Warding     + b.Warding,
            Resolve     = a.Resolve     + b.Resolve,
            Conditioning= a.Conditioning+ b.Conditioning,
            Precision   = a.Precision   + b.Precision,
        };

        /// <summary>Scale all stats by an integer multiplier.</summary>
        public static StatBlock operator *(StatBlock a, int k) => new StatBlock
        {
            Strength    = a.Strength    * k,
            Resilience  = a.Resilience  * k,
            Spellpower  = a.Spellpower  * k,
            Warding     = a.Warding     * k,
            Resolve     = a.Resolve     * k,
            Conditioning= a.Conditioning* k,
            Precision   = a.Precision   * k,
        };

        /// <summary>
        /// Base Stats default: every stat starts at 5.
        /// </summary>
        public static StatBlock Defaults => new StatBlock
        {
            Strength    = 5,
            Resilience  = 5,
            Spellpower  = 5,
            Warding     = 5,
            Resolve     = 5,
            Conditioning= 5,
            Precision   = 5,
        };
    }
}
