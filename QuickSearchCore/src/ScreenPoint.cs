/*
 * Immutable pair of integer X and Y coordinates, set only through the constructor.
 */
namespace QuickSearchCore
{
    public struct ScreenPoint
    {
        public ScreenPoint(int x, int y)
        {
            X = x;
            Y = y;
        }

        public int X { get; }

        public int Y { get; }
    }
}
