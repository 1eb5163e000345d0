/*
 * Lets other code save and restore a value with ProperSave through a key and two delegates.
 * Register checks whether ProperSave is loaded, then builds a handler. The handler writes the save
 * delegate's result under the key when a save is gathered, and passes the stored value to the load
 * delegate when loading ends. Every direct use of ProperSave's types sits in its own non-inlined
 * method, so those types are only reached once ProperSave is known to be loaded.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using ProperSave;

namespace ServerSideTweaks
{
    // Registers data to be saved and restored with ProperSave, when it is installed.
    public static class ModCompatibilityProperSave
    {
        /// <summary>
        /// Null until first read; after that the plugin lookup's answer is cached.
        /// </summary>
        private static bool? _enabled;

        public static bool enabled
        {
            get
            {
                _enabled ??= Chainloader.PluginInfos.ContainsKey("com.KingEnderBrine.ProperSave");
                return _enabled.Value;
            }
        }

        public static void Register(string key, Func<object> save, Action<object> load)
        {
            if (!enabled)
            {
                return;
            }

            try
            {
                // A failure here is logged rather than thrown, so the caller carries on without
                // saving.
                RegisterWithProperSave(key, save, load);
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not register " + key + " with ProperSave - " + e.Message);
            }
        }

        /// <summary>
        /// Not inlined, so ProperSave's types stay out of Register's body and are only reached when
        /// ProperSave is loaded.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static void RegisterWithProperSave(string key, Func<object> save, Action<object> load)
        {
            var handler = new SaveDataHandler
            {
                key = key,
                save = save,
                load = load
            };

            SaveFile.OnGatherSaveData += handler.GatherSaveData;
            // Bound by reflection to OnLoadingEnded, which takes an object, as an
            // Action<SaveFile>.
            Loading.OnLoadingEnded += (Action<SaveFile>) Delegate.CreateDelegate(typeof(Action<SaveFile>), handler,
                typeof(SaveDataHandler).GetMethod("OnLoadingEnded"));
        }

        private class SaveDataHandler
        {
            public string key;
            public Func<object> save;
            public Action<object> load;

            public void GatherSaveData(Dictionary<string, object> data)
            {
                // A value already under this key is overwritten.
                data[key] = save();
            }

            public void OnLoadingEnded(object saveFile)
            {
                if (saveFile == null)
                {
                    return;
                }

                object data;
                try
                {
                    data = GetModdedData(saveFile);
                }
                catch (KeyNotFoundException)
                {
                    return;
                }

                load(data);
            }

            /// <summary>
            /// Keeps the SaveFile cast and lookup out of OnLoadingEnded's own body.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            private object GetModdedData(object saveFile)
            {
                return ((SaveFile) saveFile).GetModdedData<object>(key);
            }
        }
    }
}
