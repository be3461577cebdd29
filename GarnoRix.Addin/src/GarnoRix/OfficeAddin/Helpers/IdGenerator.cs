/*
 * Hands out process-wide numeric string IDs; Interlocked.Increment gives each concurrent caller a
 * distinct value, the first being "1".
 */
using System.Threading;
using System.Runtime.InteropServices;

namespace GarnoRix.OfficeAddin.Helpers
{
    [ComVisible(false)]
    public class IdGenerator
    {
        private static long _lastId;

        static IdGenerator()
        {
            _lastId = 0;
        }

        public static string GetId()
        {
            return Interlocked.Increment(ref _lastId).ToString();
        }
    }
}
