using Phalanx.Core;
using UnityEngine;

namespace Phalanx.Grid
{
    /// <summary>How a unit is allowed to cross between two tiles — see Terrain.md.</summary>
    public readonly struct MovementProfile
    {
        public readonly bool IgnoresHeight;
        public readonly int MaxClimb;          // rungs of height it can climb per step
        public readonly int MaxJumpGap;        // height gap it can leap; defaults to MaxClimb
        public readonly bool ClearsObstacles;  // rise above blocking content
        public readonly bool Airborne;
        public readonly bool Teleports;        // blink to any non-blank tile sight allows

        public MovementProfile(bool ignoresHeight, int maxClimb, bool clearsObstacles = false,
                               bool airborne = false, bool teleports = false, int maxJumpGap = -1)
        {
            IgnoresHeight = ignoresHeight;
            MaxClimb = maxClimb;
            MaxJumpGap = maxJumpGap < 0 ? maxClimb : maxJumpGap;
            ClearsObstacles = clearsObstacles;
            Airborne = airborne;
            Teleports = teleports;
        }

        /// <summary>A walker with a climb tolerance — 1 for a plain walker, 2 for
        /// a climber. Both ascend as they stride.</summary>
        public static MovementProfile Walking(int maxClimb) => new MovementProfile(false, maxClimb);

        /// <summary>A climber with separate climb and jump-gap tolerances.</summary>
        public static MovementProfile Climbing(int climbHeight, int jumpGap) =>
            new MovementProfile(false, maxClimb: climbHeight, maxJumpGap: jumpGap);

        /// <summary>Blinks to any tile sight allows, ignoring height.</summary>
        public static readonly MovementProfile Teleporting = new MovementProfile(true, 0, teleports: true);

        /// <summary>Reaches everything sight allows, ignoring height and obstacles.</summary>
        public static readonly MovementProfile Flying = new MovementProfile(true, 0, clearsObstacles: true, airborne: true);

        public static readonly MovementProfile Any = new MovementProfile(true, int.MaxValue);
    }

    /// <summary>One tile of a movement-reach flood fill.</summary>
    public readonly struct ReachCell
    {
        public readonly int Steps;        // discrete steps to get there
        public readonly int MaxDrop;      // deepest fall remaining on any borderline route
        public readonly bool Standable;   // false = fly-through only (needs hover)

        public ReachCell(int steps, int maxDrop, bool standable = true)
        {
            Steps = steps;
            MaxDrop = maxDrop;
            Standable = standable;
        }
    }
}
