using GarnoRix.Common.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;

namespace GarnoRix.Services
{
    public class LocalStorageService : ILocalStorageService
    {
        private static string fileName => Path.Combine(AppConfig.AppDataFolder, "settings.json");

        private ConcurrentDictionary<string, string> _list;

        public LocalStorageService()
        {
            try
            {
                // load from file
                if (File.Exists(fileName))
                {
                    _list = JsonConvert.DeserializeObject<ConcurrentDictionary<string, string>>(File.ReadAllText(fileName));
                }
            }
            catch { }
            if (_list == null)
            {
                _list = new ConcurrentDictionary<string, string>();
            }
        }

        public async Task<T> GetAsync<T>(string name)
        {
            if (_list.TryGetValue(name, out string value))
            {
                try
                {
                    return await Task.FromResult(JsonConvert.DeserializeObject<T>(value));
                }
                catch (Exception)
                { }
            }
            return default(T);
        }

        public async Task SetAsync<T>(string name, T value)
        {
            var stringValue = JsonConvert.SerializeObject(value);

            _list.TryGetValue(name, out string currentValue);

            if (currentValue != stringValue)
            {
                _list[name] = stringValue;
                Save();
            }
        }

        public async Task DeleteAsync(string name)
        {

        }

        private void Save()
        {
            // Save to file
            File.WriteAllText(fileName, JsonConvert.SerializeObject(_list));
        }

        public void Clear()
        {
            _list = new ConcurrentDictionary<string, string>();
        }
    }
}
