using System.Collections.Generic;
using UnityEngine;
using Phalanx.Units;

namespace Phalanx.Party
{
    /// <summary>
    /// Carries the manual deployment grid from the deploy scene into the next battle scene, as a static
    /// blackboard (pick in one scene, consume once next scene). When set, each entry names the member,
    /// its grid cell and its facing.
    /// </summary>
    public static class PendingDeployment
    {
        public struct Placement
        {
            public PartyMember Member;
            public Vector2Int  Coord;
            public Facing      Facing;
        }

        static readonly List<Placement> _placements = new();

        public static IReadOnlyList<Placement> Placements => _placements;
        public static bool HasAny => _placements.Count > 0;

        public static void Set(IEnumerable<Placement> placements)
        {
            _placements.Clear();
            if (placements != null) _placements.AddRange(placements);
        }

        public static void Clear() => _placements.Clear();
    }
}
