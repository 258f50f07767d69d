/*
 * Payload reporting a grid's size in tiles: width along x, depth along z.
 */
namespace Phalanx.Grid.Events
{
    public readonly struct GridBuiltEvent
    {
        public readonly int Width;
        public readonly int Depth;

        public GridBuiltEvent(int width, int depth)
        {
            Width = width;
            Depth = depth;
        }
    }
}
