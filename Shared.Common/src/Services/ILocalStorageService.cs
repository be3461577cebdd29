/*
 * Asynchronous named storage with typed reads, writes and deletes, plus a synchronous clear of
 * everything.
 */
using System.Threading.Tasks;

namespace Shared.Common.Services
{
    public interface ILocalStorageService
    {
        Task<T> GetAsync<T>(string name);
        Task<T> GetFreshAsync<T>(string name);
        Task SetAsync<T>(string name, T value);
        Task DeleteAsync(string name);
        void Clear();
    }
}
