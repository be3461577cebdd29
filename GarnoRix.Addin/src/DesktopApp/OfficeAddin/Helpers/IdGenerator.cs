/*
 * Hands out increasing string IDs from one static counter, where Interlocked gives concurrent
 * callers distinct values, the first being "1".
 */
using System.Runtime.InteropServices;
using System.Threading;

namespace DesktopApp.OfficeAddin.Helpers {
    [ComVisible(false)]
    public class IdGenerator {
        private static long _lastId = 0;

        public static string GetId() {
            return Interlocked.Increment(ref _lastId).ToString();
        }
    }
}
