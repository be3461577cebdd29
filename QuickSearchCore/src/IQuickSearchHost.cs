using System.Threading.Tasks;

namespace QuickSearchCore
{
    /// <summary>
    /// Everything the quick-search pop-up and icon ask of the desktop app.
    /// </summary>
    public interface IQuickSearchHost : IQuickSearchHostActions, IQuickSearchHostState
    {
        /// <summary>
        /// The pop-up asks the app to quit; the app confirms with the user first.
        /// </summary>
        Task VelderixClosing();
    }
}
