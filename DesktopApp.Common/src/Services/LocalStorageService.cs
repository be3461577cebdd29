using Shared.Common.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;

namespace DesktopApp.Common.Services
{
    /// <summary>
    /// The settings.json store that the desktop app and the Office add-in share. Values are kept
    /// as JSON strings; every write first re-reads the file, so a key the other process wrote is
    /// not lost.
    /// </summary>
    public class LocalStorageService : ILocalStorageService
    {
        private readonly string fileName;
        private readonly object fileLock = new object();

        private ConcurrentDictionary<string, string> _list;

        public LocalStorageService(string filePath)
        {
            fileName = filePath;
            _list = Load();
        }

        /// <summary>
        /// A missing or unreadable file gives an empty store.
        /// </summary>
        private ConcurrentDictionary<string, string> Load()
        {
            try
            {
                // load from file
                if (File.Exists(fileName))
                {
                    return JsonConvert.DeserializeObject<ConcurrentDictionary<string, string>>(File.ReadAllText(fileName)) ?? new ConcurrentDictionary<string, string>();
                }
            }
            catch { }
            return new ConcurrentDictionary<string, string>();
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

        /// <summary>
        /// Re-reads the file, because the other process may have written it since.
        /// </summary>
        public async Task<T> GetFreshAsync<T>(string name)
        {
            lock (fileLock)
            {
                _list = Load();
            }
            return await GetAsync<T>(name);
        }

        public async Task SetAsync<T>(string name, T value)
        {
            var stringValue = JsonConvert.SerializeObject(value);

            lock (fileLock)
            {
                _list = Load();
                _list.TryGetValue(name, out string currentValue);

                if (currentValue != stringValue)
                {
                    _list[name] = stringValue;
                    Save();
                }
            }
        }

        public async Task DeleteAsync(string name)
        {
            lock (fileLock)
            {
                _list = Load();
                if (_list.TryRemove(name, out _))
                {
                    Save();
                }
            }
        }

        private void Save()
        {
            // Save to file
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
            File.WriteAllText(fileName, JsonConvert.SerializeObject(_list));
        }

        public void Clear()
        {
            lock (fileLock)
            {
                _list = new ConcurrentDictionary<string, string>();
                Save();
            }
        }
    }
}
