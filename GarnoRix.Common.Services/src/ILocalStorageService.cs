/*
 * Declares named, typed value storage: asynchronous get, set and delete, with synchronous
 * clearing.
 */
using System.Threading.Tasks;

namespace GarnoRix.Common.Services
{
    public interface ILocalStorageService
    {
        Task<T> GetAsync<T>(string name);
        Task SetAsync<T>(string name, T value);
        Task DeleteAsync(string name);
        void Clear();
    }
}
