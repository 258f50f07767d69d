/*
 * Payload naming the tile that a selection landed on.
 */
namespace Phalanx.Grid.Events
{
    public readonly struct TileSelectedEvent
    {
        public readonly Tile Tile;

        public TileSelectedEvent(Tile tile)
        {
            Tile = tile;
        }
    }
}
