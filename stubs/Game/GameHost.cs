// Stand-in for the game's own assembly: GameHost, the host's entry to start and stop the stand-in world and to load
// the placeholder vanilla content (VanillaPrefabs.txt).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

public static class GameHost
{
    private static GameObject s_main;

    // Creates the world's singletons on one GameObject: ZNet (with ZDOMan and ZRoutedRpc), ZNetScene, ObjectDB, ZoneSystem, EnvMan, Game.
    public static void StartWorld()
    {
        if (s_main != null)
        {
            return;
        }
        WorldGenerator.instance = new WorldGenerator();
        s_main = new GameObject("_GameMain");
        UnityEngine.Object.DontDestroyOnLoad(s_main);
        s_main.AddComponent<ZNet>();
        s_main.AddComponent<ZNetScene>();
        s_main.AddComponent<ObjectDB>();
        s_main.AddComponent<ZoneSystem>();
        s_main.AddComponent<EnvMan>();
        s_main.AddComponent<RandEventSystem>();
        s_main.AddComponent<Game>();
        ZoneSystem.instance.AddLocation("StartTemple", PlayerProfile.m_originalSpawnPoint);
    }

    // Destroys the singletons and forgets every ZDO and the lists of live pieces, stations and locations.
    public static void StopWorld()
    {
        if (s_main != null)
        {
            UnityEngine.Object.DestroyImmediate(s_main);
            s_main = null;
        }
        ZNet.instance = null;
        ZNetScene.instance = null;
        ObjectDB.instance = null;
        ZoneSystem.instance = null;
        EnvMan.instance = null;
        RandEventSystem.instance = null;
        Game.instance = null;
        ZRoutedRpc.instance = null;
        ZDOMan.instance = null;
        WorldGenerator.instance = null;
        Piece.ForgetAll();
        CraftingStation.ForgetAll();
        Location.ForgetAll();
    }

    // The placeholder vanilla prefabs, made once and kept under an inactive holder so they stay prefabs.
    private static GameObject s_vanillaHolder;
    private static readonly List<GameObject> s_vanillaPrefabs = new List<GameObject>();
    private static readonly List<GameObject> s_vanillaItems = new List<GameObject>();
    private static readonly List<StatusEffect> s_vanillaEffects = new List<StatusEffect>();
    private static Mesh s_placeholderMesh;

    // Makes a placeholder for each line of VanillaPrefabs.txt (name, kind, optional link, parts, values) and registers them:
    // every prefab in ZNetScene, items in ObjectDB.m_items, status effects in ObjectDB.m_StatusEffects. Call after
    // StartWorld; the placeholders are made on the first call and registered again in each new world.
    public static void LoadVanillaContent()
    {
        if (s_vanillaHolder == null)
        {
            BuildVanillaContent();
        }
        if (ZNetScene.instance != null)
        {
            foreach (GameObject prefab in s_vanillaPrefabs)
            {
                if (!ZNetScene.instance.m_prefabs.Contains(prefab))
                {
                    ZNetScene.instance.m_prefabs.Add(prefab);
                }
            }
        }
        if (ObjectDB.instance != null)
        {
            foreach (GameObject item in s_vanillaItems)
            {
                if (!ObjectDB.instance.m_items.Contains(item))
                {
                    ObjectDB.instance.m_items.Add(item);
                }
            }
            foreach (StatusEffect se in s_vanillaEffects)
            {
                if (!ObjectDB.instance.m_StatusEffects.Contains(se))
                {
                    ObjectDB.instance.m_StatusEffects.Add(se);
                }
            }
            ObjectDB.instance.UpdateRegisters();
        }
    }

    private static void BuildVanillaContent()
    {
        s_vanillaHolder = new GameObject("_VanillaPrefabs");
        s_vanillaHolder.SetActive(false);
        EngineHost.MarkAssetHolder(s_vanillaHolder);
        UnityEngine.Object.DontDestroyOnLoad(s_vanillaHolder);
        s_vanillaPrefabs.Clear();
        s_vanillaItems.Clear();
        s_vanillaEffects.Clear();
        // One mesh for every placeholder's renderers: no vertices, a 1 m box as its bounds, so borrowed models measure.
        s_placeholderMesh = new Mesh();
        s_placeholderMesh.name = "VanillaPlaceholder";
        s_placeholderMesh.bounds = new Bounds(new Vector3(0f, 0.5f, 0f), Vector3.one);

        var links = new List<KeyValuePair<GameObject, string>>();
        foreach (string[] entry in ReadVanillaList())
        {
            string name = entry[0];
            string kind = entry[1];
            string link = null;
            var parts = new List<string>();
            var values = new List<string>();
            for (int i = 2; i < entry.Length; i++)
            {
                if (entry[i].StartsWith("+") || entry[i].StartsWith("*") || entry[i].StartsWith("^") || entry[i].StartsWith("@"))
                {
                    parts.Add(entry[i]);
                }
                else if (entry[i].Contains("="))
                {
                    values.Add(entry[i]);
                }
                else if (link == null)
                {
                    link = entry[i];
                }
            }
            if (kind == "statuseffect")
            {
                s_vanillaEffects.Add(MakeStatusEffect(name, link));
                continue;
            }
            GameObject go = MakeVanillaPrefab(name, kind, link);
            var bones = new List<Transform>();
            foreach (string part in parts)
            {
                if (part[0] == '^')
                {
                    DeclareParameter(go.GetComponentInChildren<Animator>(true), part.Substring(1), AnimatorControllerParameterType.Bool);
                    continue;
                }
                if (part[0] == '@')
                {
                    AddBones(go.transform.Find("Visual"), part.Substring(1), bones);
                    continue;
                }
                GameObject child = PathChild(go, part.Substring(1));
                if (part[0] == '+')
                {
                    child.AddComponent<MeshFilter>().sharedMesh = s_placeholderMesh;
                    var material = new Material(Shader.Find("Standard"));
                    material.name = name + "_mat";
                    child.AddComponent<MeshRenderer>().sharedMaterial = material;
                }
                else
                {
                    child.AddComponent<ParticleSystem>();
                }
            }
            if (bones.Count > 0)
            {
                SkinBody(go.GetComponentInChildren<SkinnedMeshRenderer>(true), bones);
            }
            foreach (string value in values)
            {
                SetValue(go, value);
            }
            s_vanillaPrefabs.Add(go);
            if (go.GetComponent<ItemDrop>() != null)
            {
                s_vanillaItems.Add(go);
            }
            if (link != null)
            {
                links.Add(new KeyValuePair<GameObject, string>(go, link));
            }
        }

        // Linked prefabs (a pickable's item, a plant's grown form, a staff's projectile...) once all exist.
        foreach (KeyValuePair<GameObject, string> pair in links)
        {
            if (pair.Value.Contains(">"))
            {
                AddConversions(pair.Key, pair.Value);
                continue;
            }
            Humanoid humanoid = pair.Key.GetComponent<Humanoid>();
            if (humanoid != null)
            {
                var items = new List<GameObject>();
                foreach (string itemName in pair.Value.Split(','))
                {
                    GameObject item = s_vanillaPrefabs.Find(p => p.name == itemName);
                    if (item != null)
                    {
                        items.Add(item);
                    }
                }
                humanoid.m_defaultItems = items.ToArray();
                // The creature's animator knows the triggers of its items' attacks.
                foreach (GameObject item in items)
                {
                    string trigger = item.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackAnimation;
                    if (trigger != "")
                    {
                        DeclareParameter(humanoid.m_animator, trigger, AnimatorControllerParameterType.Trigger);
                    }
                }
                continue;
            }
            GameObject target = s_vanillaPrefabs.Find(p => p.name == pair.Value);
            if (target == null)
            {
                continue;
            }
            Pickable pickable = pair.Key.GetComponent<Pickable>();
            if (pickable != null)
            {
                pickable.m_itemPrefab = target;
            }
            Plant plant = pair.Key.GetComponent<Plant>();
            if (plant != null)
            {
                plant.m_grownPrefabs = new[] { target };
            }
            ItemDrop drop = pair.Key.GetComponent<ItemDrop>();
            if (drop != null)
            {
                drop.m_itemData.m_shared.m_attack.m_attackProjectile = target;
            }
            Turret turret = pair.Key.GetComponent<Turret>();
            if (turret != null)
            {
                turret.m_defaultAmmo = target.GetComponent<ItemDrop>();
            }
            Beehive hive = pair.Key.GetComponent<Beehive>();
            if (hive != null)
            {
                hive.m_honeyItem = target.GetComponent<ItemDrop>();
            }
        }
    }

    // A "key=value" entry: damage (a weapon's damages), eitr (a food's m_foodEitr), armor (m_armor), attack (the attack's
    // animation trigger); righthand (a creature's VisEquipment.m_rightHand, the bone at that path under "Visual").
    private static void SetValue(GameObject go, string entry)
    {
        string key = entry.Substring(0, entry.IndexOf('='));
        string value = entry.Substring(key.Length + 1);
        if (key == "righthand")
        {
            go.AddComponent<VisEquipment>().m_rightHand = go.transform.Find("Visual/" + value);
            return;
        }
        ItemDrop.ItemData.SharedData shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
        switch (key)
        {
            case "damage":
            {
                // "type:N,type:N" by the damage fields' names (blunt, slash, pierce...), in place of a weapon's 10 blunt.
                object damages = new HitData.DamageTypes();
                foreach (string part in value.Split(','))
                {
                    string[] typeAmount = part.Split(':');
                    typeof(HitData.DamageTypes).GetField("m_" + typeAmount[0]).SetValue(damages, float.Parse(typeAmount[1], System.Globalization.CultureInfo.InvariantCulture));
                }
                shared.m_damages = (HitData.DamageTypes)damages;
                break;
            }
            case "eitr":
                shared.m_foodEitr = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                break;
            case "armor":
                shared.m_armor = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                break;
            case "attack":
                shared.m_attack.m_attackAnimation = value;
                break;
            default:
                throw new InvalidDataException("VanillaPrefabs.txt: unknown value '" + key + "' for " + go.name);
        }
    }

    // A parameter declared by the animator's controller (made if it has none).
    private static void DeclareParameter(Animator animator, string name, AnimatorControllerParameterType type)
    {
        if (animator.runtimeAnimatorController == null)
        {
            animator.runtimeAnimatorController = new RuntimeAnimatorController();
        }
        if (!animator.runtimeAnimatorController.m_parameters.Exists(p => p.name == name))
        {
            animator.runtimeAnimatorController.m_parameters.Add(new AnimatorControllerParameter { name = name, type = type });
        }
    }

    // A chain of bones under a creature's "Visual", such as "Hips/Spine/Head": each step is found or made (0.1 m above
    // its parent) and counted once among the body's bones.
    private static void AddBones(Transform visual, string path, List<Transform> bones)
    {
        Transform at = visual;
        foreach (string step in path.Split('/'))
        {
            Transform next = at.Find(step);
            if (next == null)
            {
                next = Child(at.gameObject, step).transform;
                next.localPosition = new Vector3(0f, 0.1f, 0f);
            }
            if (!bones.Contains(next))
            {
                bones.Add(next);
            }
            at = next;
        }
    }

    // Skins a creature's body to its bones: the first is its root bone, and its own mesh holds a 0.1 m box at each
    // bone, weighted wholly to that bone, with the bones' bind poses; its bounds stay the placeholder's.
    private static void SkinBody(SkinnedMeshRenderer body, List<Transform> bones)
    {
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        var weights = new List<BoneWeight>();
        int[] faces = { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        for (int b = 0; b < bones.Count; b++)
        {
            Vector3 at = body.transform.InverseTransformPoint(bones[b].position);
            int first = vertices.Count;
            for (int corner = 0; corner < 8; corner++)
            {
                vertices.Add(at + new Vector3((corner & 1) == 0 ? -0.05f : 0.05f, (corner & 2) == 0 ? -0.05f : 0.05f, (corner & 4) == 0 ? -0.05f : 0.05f));
                weights.Add(new BoneWeight { boneIndex0 = b, weight0 = 1f });
            }
            foreach (int corner in faces)
            {
                triangles.Add(first + corner);
            }
        }
        var mesh = new Mesh();
        mesh.name = body.transform.root.name + "_body";
        mesh.vertices = vertices.ToArray();
        mesh.triangles = triangles.ToArray();
        mesh.RecalculateNormals();
        mesh.boneWeights = weights.ToArray();
        mesh.bindposes = bones.ConvertAll(b => b.worldToLocalMatrix * body.transform.localToWorldMatrix).ToArray();
        mesh.bounds = s_placeholderMesh.bounds;
        body.sharedMesh = mesh;
        body.bones = bones.ToArray();
        body.rootBone = bones[0];
    }

    // A smelter's or fermenter's conversions, "From>To,From>To".
    private static void AddConversions(GameObject go, string list)
    {
        foreach (string pairText in list.Split(','))
        {
            string[] ends = pairText.Split('>');
            GameObject from = s_vanillaPrefabs.Find(p => p.name == ends[0]);
            GameObject to = s_vanillaPrefabs.Find(p => p.name == ends[1]);
            if (from == null || to == null)
            {
                continue;
            }
            Smelter smelter = go.GetComponent<Smelter>();
            if (smelter != null)
            {
                smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = from.GetComponent<ItemDrop>(), m_to = to.GetComponent<ItemDrop>() });
            }
            CookingStation cooker = go.GetComponent<CookingStation>();
            if (cooker != null)
            {
                cooker.m_conversion.Add(new CookingStation.ItemConversion { m_from = from.GetComponent<ItemDrop>(), m_to = to.GetComponent<ItemDrop>() });
            }
            Fermenter fermenter = go.GetComponent<Fermenter>();
            if (fermenter != null)
            {
                fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = from.GetComponent<ItemDrop>(), m_to = to.GetComponent<ItemDrop>() });
            }
        }
    }

    // The embedded list: one prefab a line, "name kind [link] [parts] [key=value]"; '#' starts a comment; a line
    // that starts with a space goes on with the entry above.
    private static IEnumerable<string[]> ReadVanillaList()
    {
        Assembly assembly = typeof(GameHost).Assembly;
        using (Stream stream = assembly.GetManifestResourceStream("VanillaPrefabs.txt"))
        using (var reader = new StreamReader(stream))
        {
            var entry = new List<string>();
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                int comment = line.IndexOf('#');
                if (comment >= 0)
                {
                    line = line.Substring(0, comment);
                }
                string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                {
                    continue;
                }
                if (!char.IsWhiteSpace(line[0]))
                {
                    if (entry.Count >= 2)
                    {
                        yield return entry.ToArray();
                    }
                    entry.Clear();
                }
                entry.AddRange(parts);
            }
            if (entry.Count >= 2)
            {
                yield return entry.ToArray();
            }
        }
    }

    private static StatusEffect MakeStatusEffect(string name, string type)
    {
        StatusEffect se = type == "SE_Wet" ? ScriptableObject.CreateInstance<SE_Wet>() : ScriptableObject.CreateInstance<SE_Stats>();
        se.name = name;
        se.m_name = "$se_" + name.ToLowerInvariant() + "_name";
        se.m_icon = BlankSprite(name);
        return se;
    }

    private static Sprite BlankSprite(string name)
    {
        var texture = new Texture2D(1, 1);
        texture.name = name + "_icon";
        return Sprite.Create(texture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    // The child at a path such as "new/high", made (with the steps to it) where missing.
    private static GameObject PathChild(GameObject root, string path)
    {
        Transform at = root.transform;
        foreach (string step in path.Split('/'))
        {
            Transform next = at.Find(step);
            at = next != null ? next : Child(at.gameObject, step).transform;
        }
        return at.gameObject;
    }

    // A child holding a mesh renderer with the placeholder mesh.
    private static GameObject MeshChild(GameObject parent, string name)
    {
        GameObject child = Child(parent, name);
        child.AddComponent<MeshFilter>().sharedMesh = s_placeholderMesh;
        var material = new Material(Shader.Find("Standard"));
        material.name = parent.name + "_mat";
        child.AddComponent<MeshRenderer>().sharedMaterial = material;
        return child;
    }

    private static GameObject MakeVanillaPrefab(string name, string kind, string link)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_vanillaHolder.transform, false);
        string lower = name.ToLowerInvariant();
        switch (kind)
        {
            case "vfx":
                break;
            case "sfx":
                go.AddComponent<AudioSource>();
                go.AddComponent<ZSFX>();
                break;
            case "creature":
            case "tameable":
            {
                go.AddComponent<ZNetView>();
                go.AddComponent<Rigidbody>();
                // A creature's body collider, on the characters' layer, so overlaps and casts find it.
                go.layer = LayerMask.NameToLayer("character");
                go.AddComponent<CapsuleCollider>().center = new Vector3(0f, 1f, 0f);
                GameObject visual = Child(go, "Visual");
                Animator animator = visual.AddComponent<Animator>();
                GameObject body = Child(visual, "Body");
                SkinnedMeshRenderer renderer = body.AddComponent<SkinnedMeshRenderer>();
                renderer.sharedMesh = s_placeholderMesh;
                renderer.rootBone = visual.transform;
                Humanoid humanoid = go.AddComponent<Humanoid>();
                humanoid.m_name = "$enemy_" + lower;
                // Every placeholder creature is put in ForestMonsters here, while the game's
                // creatures each carry their own faction.
                humanoid.m_faction = Character.Faction.ForestMonsters;
                humanoid.m_visual = visual;
                humanoid.m_animator = animator;
                humanoid.m_eye = Child(go, "EyePos").transform;
                go.AddComponent<ZSyncAnimation>();
                go.AddComponent<MonsterAI>();
                go.AddComponent<CharacterDrop>();
                if (kind == "tameable")
                {
                    go.AddComponent<Tameable>();
                }
                break;
            }
            case "pickable":
                go.AddComponent<ZNetView>();
                go.AddComponent<Pickable>();
                break;
            case "projectile":
                go.AddComponent<ZNetView>();
                go.AddComponent<Projectile>();
                break;
            case "plain":
                go.AddComponent<ZNetView>();
                break;
            case "model":
                go.AddComponent<ZNetView>();
                MeshChild(go, "model");
                break;
            case "log":
                go.AddComponent<ZNetView>();
                MeshChild(go, "model");
                go.AddComponent<TreeLog>();
                break;
            case "piece":
            case "chest":
            case "station":
            case "smelter":
            case "fermenter":
            case "beehive":
            case "plant":
            case "ship":
            case "cooking":
            case "fire":
            case "turret":
                MakePiece(go, name, lower, kind);
                break;
            default:
                MakeItem(go, name, lower, kind);
                break;
        }
        return go;
    }

    private static void MakePiece(GameObject go, string name, string lower, string kind)
    {
        go.AddComponent<ZNetView>();
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = "$piece_" + lower;
        piece.m_icon = BlankSprite(name);
        if (kind == "plant")
        {
            go.AddComponent<Plant>().m_name = piece.m_name;
            return;
        }
        WearNTear wear = go.AddComponent<WearNTear>();
        wear.m_new = MeshChild(go, "New");
        wear.m_worn = MeshChild(go, "Worn");
        switch (kind)
        {
            case "chest":
                go.AddComponent<Container>().m_name = piece.m_name;
                break;
            case "station":
                go.AddComponent<CraftingStation>().m_name = piece.m_name;
                break;
            case "smelter":
            {
                Smelter smelter = go.AddComponent<Smelter>();
                smelter.m_name = piece.m_name;
                smelter.m_addOreSwitch = Child(go, "add_ore").AddComponent<Switch>();
                smelter.m_addWoodSwitch = Child(go, "add_fuel").AddComponent<Switch>();
                smelter.m_outputPoint = Child(go, "output").transform;
                break;
            }
            case "fermenter":
            {
                Fermenter fermenter = go.AddComponent<Fermenter>();
                fermenter.m_name = piece.m_name;
                fermenter.m_outputPoint = Child(go, "output").transform;
                break;
            }
            case "beehive":
                go.AddComponent<Beehive>().m_name = piece.m_name;
                break;
            case "cooking":
                go.AddComponent<CookingStation>().m_name = piece.m_name;
                break;
            case "turret":
                go.AddComponent<Turret>().m_name = piece.m_name;
                break;
            case "fire":
                go.AddComponent<Fireplace>();
                Child(go, "flames").AddComponent<ParticleSystem>();
                break;
            case "ship":
                go.AddComponent<Rigidbody>();
                go.AddComponent<Ship>().m_floatCollider = go.AddComponent<BoxCollider>();
                Child(go, "OnboardTrigger").AddComponent<BoxCollider>();
                var sail = new Material(Shader.Find("Standard"));
                sail.name = name + "_sail";
                sail.mainTexture = new Texture2D(1, 1);
                MeshChild(go, "Sail").GetComponent<MeshRenderer>().sharedMaterial = sail;
                break;
        }
    }

    private static void MakeItem(GameObject go, string name, string lower, string kind)
    {
        go.AddComponent<ZNetView>();
        // A dropped item's body: a collider on the items' layer, so overlaps and casts find it, and a Rigidbody.
        go.layer = LayerMask.NameToLayer("item");
        go.AddComponent<BoxCollider>();
        go.AddComponent<Rigidbody>();
        MeshChild(go, "attach");
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = "$item_" + lower;
        shared.m_description = "$item_" + lower + "_description";
        shared.m_icons = new[] { BlankSprite(name) };
        // Stack sizes, food values, damages and armor are fixed per kind here; the game's items
        // each set their own.
        switch (kind)
        {
            case "item":
                shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
                shared.m_maxStackSize = 50;
                break;
            case "trophy":
                shared.m_itemType = ItemDrop.ItemData.ItemType.Trophy;
                shared.m_maxStackSize = 20;
                break;
            case "food":
                shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                shared.m_maxStackSize = 20;
                shared.m_food = 20f;
                shared.m_foodStamina = 20f;
                shared.m_foodBurnTime = 1200f;
                shared.m_foodRegen = 1f;
                break;
            case "potion":
                shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                shared.m_maxStackSize = 10;
                break;
            case "weapon":
                shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
                shared.m_skillType = Skills.SkillType.Clubs;
                shared.m_damages.m_blunt = 10f;
                shared.m_useDurability = true;
                break;
            case "bow":
                shared.m_itemType = ItemDrop.ItemData.ItemType.Bow;
                shared.m_skillType = Skills.SkillType.Bows;
                shared.m_animationState = ItemDrop.ItemData.AnimationState.Bow;
                shared.m_damages.m_pierce = 10f;
                shared.m_useDurability = true;
                break;
            case "ammo":
                shared.m_itemType = ItemDrop.ItemData.ItemType.Ammo;
                shared.m_maxStackSize = 100;
                shared.m_damages.m_pierce = 10f;
                break;
            case "staff":
                shared.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
                shared.m_skillType = Skills.SkillType.ElementalMagic;
                shared.m_animationState = ItemDrop.ItemData.AnimationState.Staves;
                shared.m_attack.m_attackType = Attack.AttackType.Projectile;
                break;
            case "helmet":
                shared.m_itemType = ItemDrop.ItemData.ItemType.Helmet;
                shared.m_armor = 2f;
                shared.m_useDurability = true;
                break;
            case "armor":
                shared.m_itemType = ItemDrop.ItemData.ItemType.Chest;
                shared.m_armor = 2f;
                shared.m_useDurability = true;
                break;
            case "legs":
                shared.m_itemType = ItemDrop.ItemData.ItemType.Legs;
                shared.m_armor = 2f;
                shared.m_useDurability = true;
                break;
            case "tool":
            {
                shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
                shared.m_useDurability = true;
                var table = new GameObject("_" + name + "PieceTable");
                table.transform.SetParent(s_vanillaHolder.transform, false);
                shared.m_buildPieces = table.AddComponent<PieceTable>();
                s_vanillaPrefabs.Add(table);
                break;
            }
            default:
                throw new InvalidDataException("VanillaPrefabs.txt: unknown kind '" + kind + "' for " + name);
        }
    }
}
