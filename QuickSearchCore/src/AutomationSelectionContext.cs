/*
 * Plain data holder for a selection's bounds, read-only flag and optional focused process id.
 */
namespace QuickSearchCore
{
    public class AutomationSelectionContext
    {
        public double[] Bounds { get; set; }

        public bool IsSelectionReadOnly { get; set; }

        public int? FocusedProcessId { get; set; }
    }
}
