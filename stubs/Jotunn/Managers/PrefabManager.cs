// Stand-in for the Jotunn mod library: PrefabManager (mods' prefabs; hands them to ZNetScene).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Managers
{
    public partial class PrefabManager
    {
        private static PrefabManager instance;

        public static PrefabManager Instance => instance ?? (instance = new PrefabManager());

        // Fires when the game's content (ObjectDB, ZNetScene) is ready.
        public static event Action OnVanillaPrefabsAvailable;

        public static bool VanillaPrefabsAvailable { get; private set; }

        // Prefabs made or added through this manager, by name.
        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

        // Prefabs to hand to ZNetScene (AddPrefab).
        private readonly List<GameObject> netPrefabs = new List<GameObject>();

        private GameObject container;

        // An inactive holder, so clones sit outside the frame loop.
        private Transform Container
        {
            get
            {
                if (container == null)
                {
                    container = new GameObject("PrefabContainer");
                    container.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(container);
                }
                return container.transform;
            }
        }

        // The host calls this when the game's content is ready: the event fires, then everything the
        // mods registered is handed to the game (after the whole pass, so pieces and recipes find the
        // items made later in it). Content added after this is handed on at once.
        public static void RaiseVanillaPrefabsAvailable()
        {
            VanillaPrefabsAvailable = false;
            Action handlers = OnVanillaPrefabsAvailable;
            if (handlers != null)
            {
                foreach (Action handler in handlers.GetInvocationList())
                {
                    try
                    {
                        handler();
                    }
                    catch (Exception e)
                    {
                        Logger.LogError("OnVanillaPrefabsAvailable handler failed: " + e);
                    }
                }
            }
            VanillaPrefabsAvailable = true;
            HandOnAll();
        }

        // Hands everything registered so far to the game, where the game is there.
        internal static void HandOnAll()
        {
            Instance.HandOn();
            ItemManager.Instance.HandOn();
            PieceManager.Instance.HandOn();
            LocalizationManager.HandOn();
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (source == null)
            {
                Logger.LogWarning("Cannot clone '" + baseName + "' as '" + name + "': not found.");
                return null;
            }
            return CreateClonedPrefab(name, source);
        }

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (prefab == null || string.IsNullOrEmpty(name))
            {
                Logger.LogWarning("Cannot clone a null prefab as '" + name + "'.");
                return null;
            }
            if (prefabs.TryGetValue(name, out GameObject existing) && existing != null)
            {
                Logger.LogWarning("A prefab named '" + name + "' was already made; it is reused.");
                return existing;
            }
            GameObject clone = UnityEngine.Object.Instantiate(prefab, Container);
            clone.name = name;
            // The clone is an item of its own: it gets its own shared item data, not its source's.
            foreach (ItemDrop drop in clone.GetComponentsInChildren<ItemDrop>(true))
            {
                drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)CopyOf(drop.m_itemData.m_shared, 0);
            }
            prefabs[name] = clone;
            return clone;
        }

        private static readonly System.Reflection.MethodInfo memberwiseClone =
            typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        // A copy of a plain serializable object with its plain serializable parts copied too.
        private static object CopyOf(object value, int depth)
        {
            if (value == null || depth > 5)
            {
                return value;
            }
            object copy = memberwiseClone.Invoke(value, null);
            foreach (var field in value.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
            {
                Type type = field.FieldType;
                if (type.IsClass && type.IsSerializable && type != typeof(string) && !typeof(UnityEngine.Object).IsAssignableFrom(type)
                    && !typeof(System.Collections.IEnumerable).IsAssignableFrom(type) && !typeof(Delegate).IsAssignableFrom(type))
                {
                    field.SetValue(copy, CopyOf(field.GetValue(value), depth + 1));
                }
            }
            return copy;
        }

        public void AddPrefab(GameObject prefab)
        {
            if (prefab == null)
            {
                Logger.LogWarning("Cannot add a null prefab.");
                return;
            }
            Register(prefab);
            if (!netPrefabs.Contains(prefab))
            {
                netPrefabs.Add(prefab);
            }
            if (VanillaPrefabsAvailable)
            {
                HandOn();
            }
        }

        // Mods' prefabs first, then the game's.
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (prefabs.TryGetValue(name, out GameObject prefab) && prefab != null)
            {
                return prefab;
            }
            return FindVanilla(name);
        }

        internal void Register(GameObject prefab)
        {
            if (prefab != null)
            {
                prefabs[prefab.name] = prefab;
            }
        }

        private void HandOn()
        {
            foreach (GameObject prefab in netPrefabs)
            {
                AddToScene(prefab);
            }
        }

        internal static void AddToScene(GameObject prefab)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || prefab == null)
            {
                return;
            }
            if (!scene.m_prefabs.Contains(prefab))
            {
                scene.m_prefabs.Add(prefab);
            }
        }

        // The game's prefab of that name: ZNetScene, then ObjectDB's items.
        internal static GameObject FindVanilla(string name)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene != null)
            {
                foreach (GameObject prefab in scene.m_prefabs)
                {
                    if (prefab != null && prefab.name == name)
                    {
                        return prefab;
                    }
                }
            }
            ObjectDB db = ObjectDB.instance;
            if (db != null)
            {
                foreach (GameObject item in db.m_items)
                {
                    if (item != null && item.name == name)
                    {
                        return item;
                    }
                }
            }
            return null;
        }

        // Looks prefabs up by name and type: the game's prefabs and ObjectDB's items, then the ones
        // made through the PrefabManager (including ones made in the same pass).
        public static class Cache
        {
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object
            {
                if (string.IsNullOrEmpty(name))
                {
                    return null;
                }
                GameObject prefab = FindVanilla(name);
                if (prefab == null)
                {
                    Instance.prefabs.TryGetValue(name, out prefab);
                }
                if (prefab == null)
                {
                    return null;
                }
                if (typeof(T) == typeof(GameObject))
                {
                    return prefab as T;
                }
                return prefab.GetComponent(typeof(T)) as T;
            }
        }
    }
}
