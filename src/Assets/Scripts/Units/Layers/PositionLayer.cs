using System.Collections.Generic;
using UnityEngine;

namespace Phalanx.Units
{
    /// <summary>
    /// Logical grid position: anchor cell, facing, elevation, and footprint size.
    /// The anchor *is* the origin — footprint = [x, x+size) × [z, z+size).
    /// </summary>
    public class PositionLayer : IStateLayer
    {
        public Vector2Int Coord { get; private set; }
        public Facing Facing { get; private set; } = Facing.South;
        public int Elevation { get; private set; }

        /// <summary>Side length of the square footprint. 1 = 1×1, 2 = 2×2.</summary>
        public int FootprintSize { get; private set; } = 1;

        public void SetCoord(Vector2Int coord) { Coord = coord; }
        public void SetFacing(Facing facing) { Facing = facing; }
        public void SetElevation(int elevation) { Elevation = elevation; }
        public void SetFootprint(int size) { FootprintSize = Mathf.Max(1, size); }

        /// <summary>Every cell this unit occupies, given its anchor.</summary>
        public IEnumerable<Vector2Int> OccupiedCells(Vector2Int anchor)
        {
            for (int dx = 0; dx < FootprintSize; dx++)
                for (int dz = 0; dz < FootprintSize; dz++)
                    yield return new Vector2Int(anchor.x + dx, anchor.y + dz);
        }
        public IEnumerable<Vector2Int> OccupiedCells() => OccupiedCells(Coord);

        // ExecuteDamageStep flow — computes the facing relation of the attacker against
        // our own facing and applies the 1.25× rear multiplier.
        public void Process(object context)
        {
            if (context is DamageReceiveContext rcv && rcv.Packet != null)
            {
                rcv.FacingRelation = ComputeFacingRelation(rcv.Packet.SourceCoord);
                if (rcv.FacingRelation == FacingRelation.Back) rcv.IncomingDamage *= 1.25f;
            }
        }

        private FacingRelation ComputeFacingRelation(Vector2Int attackerCoord)
        {
            Vector2Int delta = attackerCoord - Coord;
            if (delta == Vector2Int.zero) return FacingRelation.Front; // same cell, e.g. own DoT tick — not directional
            int attackNumeric = ((int)DominantFacing(delta) - (int)Facing + 4) % 4;
            return attackNumeric switch { 0 => FacingRelation.Front, 2 => FacingRelation.Back, _ => FacingRelation.Side };
        }

        /// <summary>Dominant 4-way direction (x=East, z=North) of a planar offset.</summary>
        private static Facing DominantFacing(Vector2Int dir) =>
            Mathf.Abs(dir.x) >= Mathf.Abs(dir.y)
                ? (dir.x > 0 ? Facing.East : Facing.West)
                : (dir.y > 0 ? Facing.North : Facing.South);
    }
}
