/*
 * Mutable holder for horizontal and vertical DPI scale and the four integer edges of a working
 * area.
 */
namespace QuickSearchCore
{
    public class WindowPlacementInfo
    {
        public double DpiScaleX { get; set; }

        public double DpiScaleY { get; set; }

        public int WorkingAreaLeft { get; set; }

        public int WorkingAreaTop { get; set; }

        public int WorkingAreaRight { get; set; }

        public int WorkingAreaBottom { get; set; }
    }
}
