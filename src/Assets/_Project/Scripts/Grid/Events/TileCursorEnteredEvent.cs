/*
 * Payload naming the tile the cursor has just moved onto.
 */
namespace Phalanx.Grid.Events
{
    public readonly struct TileCursorEnteredEvent
    {
        public readonly Tile Tile;

        public TileCursorEnteredEvent(Tile tile)
        {
            Tile = tile;
        }
    }
}
