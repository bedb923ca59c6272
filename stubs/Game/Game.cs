// Stand-in for the game's own assembly: Game (the running session, its player profile, and the player's prefab that
// it spawns the local player from).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Game : MonoBehaviour
{
    public static Game instance;

    public static float m_localDamgeTakenRate = 1f;
    public static float m_skillReductionRate = 1f;

    // Made in Awake under an inactive holder, so nothing on it runs; each spawn is a copy.
    public GameObject m_playerPrefab;

    private PlayerProfile m_playerProfile = new PlayerProfile();

    // The rig under "Visual": bone, parent, local position, humanoid bone. The names are those the plugin looks up.
    private static readonly (string name, string parent, Vector3 at, HumanBodyBones human)[] s_rig =
    {
        ("Hips", "Armature", new Vector3(0f, 1f, 0f), HumanBodyBones.Hips),
        ("Spine", "Hips", new Vector3(0f, 0.1f, 0f), HumanBodyBones.Spine),
        ("Spine1", "Spine", new Vector3(0f, 0.15f, 0f), HumanBodyBones.Chest),
        ("Spine2", "Spine1", new Vector3(0f, 0.15f, 0f), HumanBodyBones.UpperChest),
        ("Neck", "Spine2", new Vector3(0f, 0.2f, 0f), HumanBodyBones.Neck),
        ("Head", "Neck", new Vector3(0f, 0.1f, 0f), HumanBodyBones.Head),
        ("Jaw", "Head", new Vector3(0f, 0.02f, 0.06f), HumanBodyBones.Jaw),
        ("LeftShoulder", "Spine2", new Vector3(-0.08f, 0.15f, 0f), HumanBodyBones.LeftShoulder),
        ("LeftArm", "LeftShoulder", new Vector3(-0.12f, 0f, 0f), HumanBodyBones.LeftUpperArm),
        ("LeftForeArm", "LeftArm", new Vector3(-0.28f, 0f, 0f), HumanBodyBones.LeftLowerArm),
        ("LeftHand", "LeftForeArm", new Vector3(-0.25f, 0f, 0f), HumanBodyBones.LeftHand),
        ("RightShoulder", "Spine2", new Vector3(0.08f, 0.15f, 0f), HumanBodyBones.RightShoulder),
        ("RightArm", "RightShoulder", new Vector3(0.12f, 0f, 0f), HumanBodyBones.RightUpperArm),
        ("RightForeArm", "RightArm", new Vector3(0.28f, 0f, 0f), HumanBodyBones.RightLowerArm),
        ("RightHand", "RightForeArm", new Vector3(0.25f, 0f, 0f), HumanBodyBones.RightHand),
        ("LeftUpLeg", "Hips", new Vector3(-0.1f, -0.05f, 0f), HumanBodyBones.LeftUpperLeg),
        ("LeftLeg", "LeftUpLeg", new Vector3(0f, -0.45f, 0f), HumanBodyBones.LeftLowerLeg),
        ("LeftFoot", "LeftLeg", new Vector3(0f, -0.45f, 0f), HumanBodyBones.LeftFoot),
        ("RightUpLeg", "Hips", new Vector3(0.1f, -0.05f, 0f), HumanBodyBones.RightUpperLeg),
        ("RightLeg", "RightUpLeg", new Vector3(0f, -0.45f, 0f), HumanBodyBones.RightLowerLeg),
        ("RightFoot", "RightLeg", new Vector3(0f, -0.45f, 0f), HumanBodyBones.RightFoot),
    };

    private void Awake()
    {
        instance = this;
        var holder = new GameObject("_PlayerPrefab");
        holder.SetActive(false);
        EngineHost.MarkAssetHolder(holder);
        holder.transform.SetParent(transform, false);
        // Unlike the game, where m_playerPrefab is an asset set on the component, this stub builds
        // the player in code.
        m_playerPrefab = MakePlayerPrefab(holder.transform);
    }

    private void Start()
    {
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public PlayerProfile GetPlayerProfile()
    {
        // This is a fresh profile made with the component, not one loaded from a save as in the
        // game.
        return m_playerProfile;
    }

    // A copy of the player's prefab placed in the world as the local player.
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        Player player = Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity).GetComponent<Player>();
        // Only OnSpawned runs here; the game's SpawnPlayer also makes the copy the local player
        // and loads the profile's data into it.
        player.OnSpawned();
        return player;
    }

    // The player as the plugin reads the game's: net view, body and capsule and ZSyncAnimation on the root; "Visual"
    // (the first child) with the Animator, the skinned body and the rig; the eye; the hand and helmet joints.
    private static GameObject MakePlayerPrefab(Transform holder)
    {
        var root = new GameObject("Player");
        root.transform.SetParent(holder, false);
        root.AddComponent<ZNetView>();
        root.AddComponent<Rigidbody>();
        CapsuleCollider capsule = root.AddComponent<CapsuleCollider>();
        capsule.height = 1.85f;
        capsule.radius = 0.3f;
        capsule.center = new Vector3(0f, 0.925f, 0f);
        root.layer = LayerMask.NameToLayer("character");
        GameObject visual = Child(root.transform, "Visual", Vector3.zero);
        Animator animator = visual.AddComponent<Animator>();
        GameObject body = Child(visual.transform, "body", Vector3.zero);
        Transform armature = Child(visual.transform, "Armature", Vector3.zero).transform;
        var bones = new List<Transform>();
        foreach (var bone in s_rig)
        {
            Transform parent = bone.parent == "Armature" ? armature : bones.Find(b => b.name == bone.parent);
            Transform t = Child(parent, bone.name, bone.at).transform;
            bones.Add(t);
            animator.m_boneTransforms[(int)bone.human] = t;
        }
        var models = new VisEquipment.PlayerModel[2];
        for (int i = 0; i < models.Length; i++)
        {
            var mesh = new Mesh();
            mesh.name = i == 0 ? "body_male" : "body_female";
            mesh.bounds = new Bounds(new Vector3(0f, 0.925f, 0f), new Vector3(0.6f, 1.85f, 0.3f));
            mesh.bindposes = bones.ConvertAll(b => b.worldToLocalMatrix * body.transform.localToWorldMatrix).ToArray();
            models[i] = new VisEquipment.PlayerModel { m_mesh = mesh };
        }
        SkinnedMeshRenderer renderer = body.AddComponent<SkinnedMeshRenderer>();
        renderer.sharedMesh = models[0].m_mesh;
        renderer.bones = bones.ToArray();
        renderer.rootBone = bones[0];
        var material = new Material(Shader.Find("Standard"));
        material.name = "PlayerBody";
        renderer.sharedMaterial = material;

        root.AddComponent<ZSyncAnimation>().m_animator = animator;
        VisEquipment vis = root.AddComponent<VisEquipment>();
        vis.m_isPlayer = true;
        vis.m_visual = visual;
        vis.m_bodyModel = renderer;
        vis.m_models = models;
        vis.m_rightHand = Child(bones.Find(b => b.name == "RightHand"), "RightHand_Attach", Vector3.zero).transform;
        vis.m_helmet = Child(bones.Find(b => b.name == "Head"), "Helmet_attach", Vector3.zero).transform;
        Player player = root.AddComponent<Player>();
        player.m_visual = visual;
        player.m_animator = animator;
        player.m_zanim = root.GetComponent<ZSyncAnimation>();
        player.m_eye = Child(root.transform, "EyePos", new Vector3(0f, 1.6f, 0.1f)).transform;
        return root;
    }

    private static GameObject Child(Transform parent, string name, Vector3 localPosition)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent, false);
        child.transform.localPosition = localPosition;
        return child;
    }
}
