/*
 * Stores settings as JSON strings through RegistryHelper, behind the same ILocalStorageService
 * calls as LocalStorageService. A failed read or deserialization gives the type's default, and a
 * failed write is swallowed, but Delete and Clear let exceptions through.
 */
using System;
using System.Threading.Tasks;
using GarnoRix.Common.Services;
using GarnoRix.Helpers;
using Newtonsoft.Json;

namespace GarnoRix.Services
{
    class RegistryStorageService : ILocalStorageService
    {
        /// <summary>
        /// No await occurs in these methods, so each runs synchronously and returns an already
        /// finished task.
        /// </summary>
        public async Task<T> GetAsync<T>(string name)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(RegistryHelper.GetRegistrySetting(name));
            }
            catch (Exception)
            {
                return default(T);
            }
        }

        public async Task SetAsync<T>(string name, T value)
        {
            try
            {
                var stringValue = JsonConvert.SerializeObject(value);
                RegistryHelper.UpdateRegistrySetting(name, stringValue);
            }
            catch (Exception)
            {
            }
        }

        public async Task DeleteAsync(string name)
        {
            RegistryHelper.DeleteRegistrySettings(name);
        }

        public void Clear()
        {
            // Called without a name, unlike DeleteAsync, so the helper decides which settings go.
            RegistryHelper.DeleteRegistrySettings();
        }
    }
}
