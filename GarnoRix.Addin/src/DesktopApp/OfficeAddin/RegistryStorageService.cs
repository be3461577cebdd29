/*
 * Implements the local storage service on top of registry settings, storing each value as a JSON
 * string under its name. None of the methods await anything, so each runs synchronously and
 * returns an already completed task.
 */
using DesktopApp.Common.Helpers;
using Newtonsoft.Json;
using Shared.Common.Services;
using System;
using System.Threading.Tasks;

namespace DesktopApp.OfficeAddin
{
    internal class RegistryStorageService : ILocalStorageService
    {

        public async Task<T> GetAsync<T>(string name)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(RegistryHelper.GetRegistrySetting(name));
            }
            catch (Exception)
            {
              
            }
            // Reached when reading or deserializing fails; callers then get default(T), such as
            // null for a class or 0 for an int.
            return default(T);
        }

        public async Task SetAsync<T>(string name, T value)
        {
            try
            {
                string jsonString = JsonConvert.SerializeObject(value);
                RegistryHelper.UpdateRegistrySetting(name, jsonString);
            }
            catch (Exception)
            {
               
            }
        }

        public async Task<T> GetFreshAsync<T>(string name)
        {
            return await GetAsync<T>(name);
        }

        public  async Task DeleteAsync(string name)
        {
            // Unlike the other methods, exceptions here are not caught and surface through the
            // returned task.
            RegistryHelper.DeleteRegistrySettings(name);
        }

        public void Clear()
        {
            RegistryHelper.DeleteRegistrySettings();
        }
    }
}
