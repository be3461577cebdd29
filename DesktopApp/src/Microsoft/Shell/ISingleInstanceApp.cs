using System.Collections.Generic;

namespace Microsoft.Shell
{
    /// <summary>
    /// Implement this interface in the main application/interface class in your application.
    /// </summary>
    public interface ISingleInstanceApp
    {
        /// <summary>
        /// Called when the first instance of this application receives a command from the next instance
        /// that tries to start. The return value specifies whether the arguments specified on the second
        /// instance were processed.
        /// </summary>
        /// <param name="args">The command line arguments the second instance was run with</param>
        /// <returns>True if we can process the command line arguments on the first instance, otherwise false</returns>
        bool SignalExternalCommandLineArgs(IList<string> args);
    }
}
