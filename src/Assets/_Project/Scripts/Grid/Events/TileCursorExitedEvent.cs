/*
 * Payload naming the tile the cursor has just left.
 */
namespace Phalanx.Grid.Events
{
    public readonly struct TileCursorExitedEvent
    {
        public readonly Tile Tile;

        public TileCursorExitedEvent(Tile tile)
        {
            Tile = tile;
        }
    }
}
