/*
 * Runs Newtonsoft.Json deserialization and serialization inside Task.Run, so callers can await
 * them without blocking their own thread while the JSON is processed.
 */
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace DesktopApp.Helpers
{
    /// <summary>
    /// Provides methods for manipulating Json objects.
    /// </summary>
    public static class Json
    {
        public static async Task<T> ToObjectAsync<T>(string value)
        {
            return await Task.Run(() => JsonConvert.DeserializeObject<T>(value));
        }

        public static async Task<string> StringifyAsync(object value)
        {
            return await Task.Run(() => JsonConvert.SerializeObject(value));
        }
    }
}
