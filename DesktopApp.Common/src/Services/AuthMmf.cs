using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;

namespace DesktopApp.Common.Services
{
    /// <summary>
    /// Sign-in result the desktop app hands to the add-in panes.
    /// </summary>
    public struct AuthData
    {
        [JsonConstructor]
        public AuthData(string code, string authInitiator)
        {
            Code = code;
            AuthInitiator = authInitiator;
        }

        public string Code { get; }

        /// <summary>
        /// The id a pane put in the sign-in state, so that pane comes to the front.
        /// </summary>
        public string AuthInitiator { get; }
    }

    public struct SettingsData
    {
        [JsonConstructor]
        public SettingsData(string uiLang)
        {
            UiLang = uiLang;
        }

        public string UiLang { get; }
    }

    /// <summary>
    /// The add-in mode a pane switched to (an Addin.AddInRibbonCommands value).
    /// </summary>
    public struct RibbonStateData
    {
        [JsonConstructor]
        public RibbonStateData(int activeMode)
        {
            ActiveMode = activeMode;
        }

        public int ActiveMode { get; }
    }

    /// <summary>
    /// One named shared-memory block per record type: a length, then the record as UTF-8 JSON.
    /// </summary>
    internal static class AuthMmf
    {
        internal const int Capacity = 64 * 1024;

        internal static string MapName(Type type) => "GingerMmf_" + type.Name;
    }

    /// <summary>
    /// Publishes records for other processes (and this one). The blocks live while this object
    /// does, so the owner keeps it for its lifetime.
    /// </summary>
    public class AuthMmfServer : IDisposable
    {
        private readonly Dictionary<Type, MemoryMappedFile> _maps = new Dictionary<Type, MemoryMappedFile>();

        public void SetData<T>(T data) where T : struct
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data));
            if (bytes.Length > AuthMmf.Capacity - sizeof(int))
            {
                throw new ArgumentException("Record too large for shared memory", nameof(data));
            }

            lock (_maps)
            {
                if (!_maps.TryGetValue(typeof(T), out var map))
                {
                    _maps[typeof(T)] = map = MemoryMappedFile.CreateOrOpen(AuthMmf.MapName(typeof(T)), AuthMmf.Capacity);
                }

                using (var view = map.CreateViewAccessor())
                {
                    view.Write(0, 0);
                    view.WriteArray(sizeof(int), bytes, 0, bytes.Length);
                    view.Write(0, bytes.Length);
                }
            }
        }

        public void Dispose()
        {
            lock (_maps)
            {
                foreach (var map in _maps.Values) map.Dispose();
                _maps.Clear();
            }
        }
    }

    /// <summary>
    /// Reads the last record a server published.
    /// </summary>
    public class AuthMmfClient : IDisposable
    {
        private readonly List<MemoryMappedFile> _opened = new List<MemoryMappedFile>();

        /// <summary>
        /// Null when nothing of that type was published or it cannot be read.
        /// </summary>
        public T? TryGet<T>() where T : struct
        {
            try
            {
                var map = MemoryMappedFile.OpenExisting(AuthMmf.MapName(typeof(T)), MemoryMappedFileRights.Read);
                _opened.Add(map);
                using (var view = map.CreateViewAccessor(0, AuthMmf.Capacity, MemoryMappedFileAccess.Read))
                {
                    var length = view.ReadInt32(0);
                    if (length <= 0 || length > AuthMmf.Capacity - sizeof(int)) return null;
                    var bytes = new byte[length];
                    view.ReadArray(sizeof(int), bytes, 0, length);
                    return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(bytes));
                }
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        public void Dispose()
        {
            foreach (var map in _opened) map.Dispose();
            _opened.Clear();
        }
    }
}
