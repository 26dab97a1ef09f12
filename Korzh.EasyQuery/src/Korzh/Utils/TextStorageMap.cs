/*
 * Keeps one TextStorage per storage ID, by default one per thread, each built over a
 * ResourceManager for the same resource name and assembly. GetStorage builds a missing storage on
 * first request under a lock on the map, and ReloadNativeResources refills a storage from a new
 * ResourceManager.
 */
using System.Collections.Generic;
using System.Resources;
using System.Reflection;
using System.Threading;

namespace Korzh.Utils
{
    public class TextStorageMap : Dictionary<string, TextStorage>
    {
        private string _defaultResourceName;
        private Assembly _assembly;

        public TextStorageMap(string resourceName, Assembly assembly = null)
        {
            _defaultResourceName = resourceName;
            _assembly = assembly;
            // Seeds the still empty map with the constructing thread's storage, so Add cannot meet
            // a duplicate key here.
            CreateTextStorage(null);
        }

        /// <summary>
        /// A thread with managed ID 7 gets "T7", so each thread calling without an ID has its own
        /// storage.
        /// </summary>
        private string GetDefaultStorageId() => "T" + Thread.CurrentThread.ManagedThreadId;

        private TextStorage CreateTextStorage(string storageID = null) {
            if (storageID == null) storageID = GetDefaultStorageId();
            ResourceManager resManager = null;
            // With no resource name the storage gets a null ResourceManager.
            if (_defaultResourceName != null)
                resManager = new ResourceManager(_defaultResourceName, _assembly);
            var storage = new TextStorage(resManager);
            Add(storageID, storage);
            return storage;
        }

        public TextStorage GetStorage(string storageId = null)
        {
            if (storageId == null) storageId = GetDefaultStorageId(); 
            // Request threads come here at once, so the map is locked.
            lock (this) {
                TryGetValue(storageId, out TextStorage storage);
                if (storage == null)
                    storage = CreateTextStorage(storageId);
                return storage;
            }
        }

        public void ReloadNativeResources(string storageId = null)
        {
            var storage = GetStorage(storageId);
            var resManager = new ResourceManager(_defaultResourceName, _assembly);
            storage.LoadFromResources(resManager);
        }

    }
}
