// Stand-in for the game's assets: its vanilla prefabs, built in code as plain placeholders.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

internal static class VanillaPrefabs
{
    /// <summary>Builds every vanilla prefab under an inactive "_Prefabs" container and registers it with the scene and, for items, the item database.</summary>
    internal static void Build(Transform main, ObjectDB db, ZNetScene scene) => new Builder(main, db, scene).Run();

    static GameObject Node(string name, Transform parent)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go;
    }

    /// <summary>Collects boxes and quads (each vertex weighted 1.0 to one bone) into a readable mesh.</summary>
    sealed class MeshBuilder
    {
        readonly List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
        readonly List<Vector2> uv = new List<Vector2>();
        readonly List<BoneWeight> w = new List<BoneWeight>();
        readonly List<int> tris = new List<int>();

        /// <summary>A quad facing normal, spanning center ± halfU ± halfV, its UVs covering the rectangle.</summary>
        public MeshBuilder Quad(Vector3 center, Vector3 halfU, Vector3 halfV, Vector3 normal, Rect r, int bone = 0)
        {
            int b = v.Count;
            Vector3[] c = { center - halfU - halfV, center + halfU - halfV, center + halfU + halfV, center - halfU + halfV };
            Vector2[] t = { new Vector2(r.xMin, r.yMin), new Vector2(r.xMax, r.yMin), new Vector2(r.xMax, r.yMax), new Vector2(r.xMin, r.yMax) };
            for (int i = 0; i < 4; i++) { v.Add(c[i]); n.Add(normal); uv.Add(t[i]); w.Add(new BoneWeight { boneIndex0 = bone, weight0 = 1f }); }
            // Front faces: the triangle's cross product points along the face normal.
            bool flip = Vector3.Dot(Vector3.Cross(c[1] - c[0], c[2] - c[0]), normal) < 0f;
            tris.AddRange(flip ? new[] { b, b + 2, b + 1, b, b + 3, b + 2 } : new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
            return this;
        }

        /// <summary>A box of 24 vertices with per-face normals; every face maps onto the UV rectangle.</summary>
        public MeshBuilder Box(Vector3 center, Vector3 size, Quaternion rotation, Rect r, int bone = 0)
        {
            for (int axis = 0; axis < 3; axis++)
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    Vector3 normal = Vector3.zero, u = Vector3.zero, s = Vector3.zero;
                    normal[axis] = sign; u[(axis + 1) % 3] = 1f; s[(axis + 2) % 3] = 1f;
                    Quad(center + rotation * Vector3.Scale(normal, size) * 0.5f, rotation * Vector3.Scale(u, size) * 0.5f,
                        rotation * Vector3.Scale(s, size) * 0.5f, rotation * normal, r, bone);
                }
            return this;
        }

        public MeshBuilder Box(Vector3 center, Vector3 size, Rect r, int bone = 0) => Box(center, size, Quaternion.identity, r, bone);

        /// <summary>A box running from a to b, width across it in the plane it turns in, depth along the other side.</summary>
        public MeshBuilder Segment(Vector3 a, Vector3 b, float width, float depth, Rect r, int bone)
            => Box((a + b) * 0.5f, new Vector3(width, (b - a).magnitude, depth), Quaternion.FromToRotation(Vector3.up, b - a), r, bone);

        public Mesh Build(string name, Matrix4x4[] bindposes = null)
        {
            var mesh = new Mesh { name = name };
            mesh.vertices = v.ToArray();
            mesh.normals = n.ToArray();
            mesh.uv = uv.ToArray();
            if (bindposes != null) { mesh.boneWeights = w.ToArray(); mesh.bindposes = bindposes; }
            mesh.triangles = tris.ToArray();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }
    }

    /// <summary>A skeleton with identity rotations, its joints placed by their position relative to the rig's root.</summary>
    sealed class Rig
    {
        readonly Transform root;
        readonly Dictionary<string, Transform> joints = new Dictionary<string, Transform>();
        readonly Dictionary<string, Vector3> at = new Dictionary<string, Vector3>();
        /// <summary>The skinning bones, in the order they were added (attach points are not bones).</summary>
        public readonly List<Transform> Bones = new List<Transform>();

        public Rig(Transform root) { this.root = root; }
        public Transform this[string name] => joints[name];
        public Vector3 At(string name) => at[name];
        public int Index(string name) => Bones.IndexOf(joints[name]);

        public Transform Add(string name, string parent, Vector3 position, bool bone = true)
        {
            Transform t = Node(name, parent == null ? root : joints[parent]).transform;
            t.localPosition = parent == null ? position : position - at[parent];
            joints[name] = t; at[name] = position;
            if (bone) Bones.Add(t);
            return t;
        }
    }

    sealed class Builder
    {
        readonly Transform container;
        readonly ObjectDB db;
        readonly ZNetScene scene;
        readonly Shader skin, stat, hair, item;
        readonly Material wood;
        readonly int pieceLayer = LayerMask.NameToLayer("piece");
        static readonly Rect Full = new Rect(0f, 0f, 1f, 1f);

        public Builder(Transform main, ObjectDB db, ZNetScene scene)
        {
            GameObject box = Node("_Prefabs", main);
            box.SetActive(false);
            container = box.transform;
            this.db = db; this.scene = scene;
            skin = Shader.Create("Standin/Skin", 2000, "_MainTex", "_Color", "_SkinColor", "_BumpMap", "_Glossiness", "_Metallic", "_EmissionColor");
            stat = Shader.Create("Standin/Static", 2000, "_MainTex", "_Color", "_BumpMap", "_Glossiness", "_Metallic");
            hair = Shader.Create("Standin/Hair", 2000, "_MainTex", "_HairColor");
            item = Shader.Create("Standin/Item", 2000, "_MainTex", "_Color", "_BumpMap", "_Glossiness", "_Metallic", "_EmissionColor");
            wood = Mat("wood", stat, new Color(0.45f, 0.3f, 0.16f), new Color(0.56f, 0.39f, 0.22f), Color.white);
        }

        public void Run()
        {
            BuildPlayer();
            GameObject stand = BuildArmorStand();
            GameObject floor = BuildPiece("wood_floor", "$piece_woodfloor", Piece.PieceCategory.Building, 100f,
                new MeshBuilder().Box(new Vector3(0f, 0.05f, 0f), new Vector3(2f, 0.1f, 2f), Full), new Bounds(new Vector3(0f, 0.05f, 0f), new Vector3(2f, 0.1f, 2f)));
            var bench = new MeshBuilder().Box(new Vector3(0f, 0.8f, 0f), new Vector3(1.2f, 0.08f, 0.6f), Full);
            foreach (float x in new[] { -0.55f, 0.55f }) foreach (float z in new[] { -0.25f, 0.25f }) bench.Box(new Vector3(x, 0.38f, z), new Vector3(0.08f, 0.76f, 0.08f), Full);
            GameObject workbench = BuildPiece("piece_workbench", "$piece_workbench", Piece.PieceCategory.Crafting, 100f, bench, new Bounds(new Vector3(0f, 0.42f, 0f), new Vector3(1.2f, 0.84f, 0.6f)));
            BuildItems(stand, floor, workbench);
        }

        /// <summary>An 8x8 two-shade checker texture named "&lt;material&gt;_d" on a material that sets every colour its shader has.</summary>
        Material Mat(string name, Shader shader, Color dark, Color light, Color tint)
        {
            var texture = new Texture2D(8, 8, TextureFormat.RGBA32, false) { name = name + "_d" };
            var pixels = new Color[64];
            for (int i = 0; i < 64; i++) pixels[i] = ((i % 8) / 2 + (i / 8) / 2) % 2 == 0 ? dark : light;
            texture.SetPixels(pixels);
            texture.Apply();
            var m = new Material(shader) { name = name };
            m.SetTexture("_MainTex", texture);
            foreach (string p in new[] { "_Color", "_SkinColor", "_HairColor" }) if (m.HasProperty(p)) m.SetColor(p, tint);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.1f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
            return m;
        }

        Material ItemMat(string name, Color dark, Color light) => Mat(name, item, dark, light, Color.white);

        Sprite Icon(string name)
        {
            var texture = new Texture2D(16, 16, TextureFormat.RGBA32, false) { name = name + "_icon" };
            var pixels = new Color[256];
            for (int i = 0; i < 256; i++) pixels[i] = i % 16 == 0 || i % 16 == 15 || i < 16 || i >= 240 ? new Color(0.2f, 0.2f, 0.2f) : new Color(0.7f, 0.6f, 0.45f);
            texture.SetPixels(pixels);
            texture.Apply();
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f));
            sprite.name = name + "_icon";
            return sprite;
        }

        GameObject Prefab(string name)
        {
            GameObject go = Node(name, container);
            scene.m_prefabs.Add(go);
            return go;
        }

        static GameObject Visual(string name, Transform parent, Mesh mesh, Material material)
        {
            GameObject go = Node(name, parent);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
            return go;
        }

        /// <summary>A skinned renderer on host over bones, with bind poses taken from the rest pose.</summary>
        static SkinnedMeshRenderer Skin(GameObject host, MeshBuilder builder, string meshName, List<Transform> bones, Transform rootBone, Material material)
        {
            var renderer = host.AddComponent<SkinnedMeshRenderer>();
            Matrix4x4[] bind = bones.Select(b => b.worldToLocalMatrix * host.transform.localToWorldMatrix).ToArray();
            renderer.sharedMesh = builder.Build(meshName, bind);
            renderer.bones = bones.ToArray();
            renderer.rootBone = rootBone;
            renderer.sharedMaterials = new[] { material };
            Bounds b = renderer.sharedMesh.bounds;
            renderer.localBounds = new Bounds(rootBone.InverseTransformPoint(host.transform.TransformPoint(b.center)), b.size + Vector3.one * 0.1f);
            return renderer;
        }

        void PieceLayer(GameObject go)
        {
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = pieceLayer;
        }

        GameObject PieceRoot(string name, string token, Piece.PieceCategory category, float health)
        {
            GameObject go = Prefab(name);
            go.AddComponent<ZNetView>().m_persistent = true;
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = token; piece.m_description = ""; piece.m_category = category; piece.m_icon = Icon(name);
            WearNTear wear = go.AddComponent<WearNTear>();
            wear.m_health = health; wear.m_noSupportWear = true;
            return go;
        }

        GameObject BuildPiece(string name, string token, Piece.PieceCategory category, float health, MeshBuilder mesh, Bounds collider)
        {
            GameObject go = PieceRoot(name, token, category, health);
            GameObject model = Visual("model", go.transform, mesh.Build(name), wood);
            BoxCollider box = model.AddComponent<BoxCollider>();
            box.center = collider.center; box.size = collider.size;
            PieceLayer(go);
            return go;
        }

        void BuildPlayer()
        {
            GameObject go = Prefab("Player");
            go.AddComponent<ZNetView>().m_persistent = false;
            // The game's Player prefab also carries a Rigidbody, a capsule collider and many more
            // components than the four added here, so anything that looks for those on this prefab
            // will not find them.
            go.AddComponent<Player>();
            VisEquipment vis = go.AddComponent<VisEquipment>();
            go.AddComponent<Animator>();
            Transform visual = Node("Visual", go.transform).transform;
            // Rest pose: standing, facing +z, the character's left at -x, arms hanging down and out.
            var rig = new Rig(Node("Armature", visual).transform);
            rig.Add("Hips", null, new Vector3(0f, 1f, 0f));
            rig.Add("Spine", "Hips", new Vector3(0f, 1.1f, 0f));
            rig.Add("Spine1", "Spine", new Vector3(0f, 1.22f, 0f));
            rig.Add("Spine2", "Spine1", new Vector3(0f, 1.34f, 0f));
            rig.Add("Neck", "Spine2", new Vector3(0f, 1.5f, 0f));
            rig.Add("Head", "Neck", new Vector3(0f, 1.6f, 0f));
            rig.Add("Helmet_attach", "Head", new Vector3(0f, 1.72f, 0f), false);
            foreach (string side in new[] { "Left", "Right" })
            {
                float s = side == "Left" ? -1f : 1f;
                Vector3 down = new Vector3(0.6f * s, -0.8f, 0f);
                Vector3 arm = new Vector3(0.17f * s, 1.45f, 0f), fore = arm + down * 0.28f, hand = fore + down * 0.25f;
                rig.Add(side + "Shoulder", "Spine2", new Vector3(0.05f * s, 1.45f, 0f));
                rig.Add(side + "Arm", side + "Shoulder", arm);
                rig.Add(side + "ForeArm", side + "Arm", fore);
                rig.Add(side + "Hand", side + "ForeArm", hand);
                rig.Add(side + "HandIndex1", side + "Hand", hand + down * 0.08f + new Vector3(0f, 0f, 0.03f));
                rig.Add(side + "HandPinky1", side + "Hand", hand + down * 0.07f + new Vector3(0f, 0f, -0.03f));
                rig.Add(side + "Hand_Attach", side + "Hand", hand + down * 0.05f, false);
            }
            foreach (string side in new[] { "Left", "Right" })
            {
                float x = side == "Left" ? -0.1f : 0.1f;
                rig.Add(side + "UpLeg", "Hips", new Vector3(x, 0.95f, 0f));
                rig.Add(side + "Leg", side + "UpLeg", new Vector3(x, 0.52f, 0f));
                rig.Add(side + "Foot", side + "Leg", new Vector3(x, 0.1f, 0f));
                rig.Add(side + "ToeBase", side + "Foot", new Vector3(x, 0.03f, 0.14f));
            }

            // UV regions stay clear of the eye rectangle, which only the eye quads use.
            Rect torso = new Rect(0.5f, 0.5f, 0.5f, 0.35f), face = new Rect(0f, 0.5f, 0.4f, 0.45f), arms = new Rect(0f, 0f, 0.5f, 0.5f), legs = new Rect(0.5f, 0f, 0.5f, 0.5f);
            var mb = new MeshBuilder()
                .Box(new Vector3(0f, 1f, 0f), new Vector3(0.32f, 0.16f, 0.2f), torso, rig.Index("Hips"))
                .Box(new Vector3(0f, 1.14f, 0f), new Vector3(0.3f, 0.12f, 0.19f), torso, rig.Index("Spine"))
                .Box(new Vector3(0f, 1.26f, 0f), new Vector3(0.32f, 0.12f, 0.2f), torso, rig.Index("Spine1"))
                .Box(new Vector3(0f, 1.4f, 0f), new Vector3(0.38f, 0.16f, 0.22f), torso, rig.Index("Spine2"))
                .Box(new Vector3(0f, 1.54f, 0f), new Vector3(0.1f, 0.12f, 0.1f), torso, rig.Index("Neck"))
                .Box(new Vector3(0f, 1.715f, 0.01f), new Vector3(0.2f, 0.23f, 0.22f), face, rig.Index("Head"));
            foreach (string side in new[] { "Left", "Right" })
            {
                Vector3 down = (rig.At(side + "Hand") - rig.At(side + "ForeArm")).normalized;
                mb.Segment(rig.At(side + "Shoulder"), rig.At(side + "Arm"), 0.1f, 0.12f, torso, rig.Index(side + "Shoulder"))
                  .Segment(rig.At(side + "Arm"), rig.At(side + "ForeArm"), 0.1f, 0.1f, arms, rig.Index(side + "Arm"))
                  .Segment(rig.At(side + "ForeArm"), rig.At(side + "Hand"), 0.08f, 0.08f, arms, rig.Index(side + "ForeArm"))
                  .Segment(rig.At(side + "Hand"), rig.At(side + "Hand") + down * 0.08f, 0.03f, 0.08f, arms, rig.Index(side + "Hand"))
                  .Segment(rig.At(side + "HandIndex1"), rig.At(side + "HandIndex1") + down * 0.07f, 0.025f, 0.025f, arms, rig.Index(side + "HandIndex1"))
                  .Segment(rig.At(side + "HandPinky1"), rig.At(side + "HandPinky1") + down * 0.05f, 0.02f, 0.02f, arms, rig.Index(side + "HandPinky1"))
                  .Segment(rig.At(side + "UpLeg"), rig.At(side + "Leg"), 0.15f, 0.15f, legs, rig.Index(side + "UpLeg"))
                  .Segment(rig.At(side + "Leg"), rig.At(side + "Foot"), 0.12f, 0.12f, legs, rig.Index(side + "Leg"));
                float x = rig.At(side + "Foot").x;
                mb.Box(new Vector3(x, 0.05f, 0.035f), new Vector3(0.1f, 0.1f, 0.21f), legs, rig.Index(side + "Foot"))
                  .Box(new Vector3(x, 0.03f, 0.18f), new Vector3(0.1f, 0.06f, 0.08f), legs, rig.Index(side + "ToeBase"));
            }
            // Two eye quads on the front of the head (its face is at z = 0.12), UVs inside the eye rectangle.
            foreach (float x in new[] { -0.045f, 0.045f })
                mb.Quad(new Vector3(x, 1.74f, 0.122f), new Vector3(0.015f, 0f, 0f), new Vector3(0f, 0.008f, 0f), Vector3.forward,
                    new Rect(x < 0f ? 0.462f : 0.482f, 0.907f, 0.016f, 0.011f), rig.Index("Head"));

            Material material = Mat("PlayerMaterial", skin, new Color(0.8f, 0.62f, 0.5f), new Color(0.86f, 0.7f, 0.58f), Color.white);
            GameObject bodyObject = Node("body", visual);
            SkinnedMeshRenderer body = Skin(bodyObject, mb, "body", rig.Bones, rig["Hips"], material);
            // A small breathing delta on the front of the chest, half-way on by default.
            Mesh mesh = body.sharedMesh;
            Vector3[] vertices = mesh.vertices;
            BoneWeight[] weights = mesh.boneWeights;
            int chest = rig.Index("Spine2");
            var deltas = new Vector3[vertices.Length];
            for (int i = 0; i < vertices.Length; i++) if (weights[i].boneIndex0 == chest && vertices[i].z > 0f) deltas[i] = new Vector3(0f, 0f, 0.012f);
            mesh.AddBlendShapeFrame("Breathe", 100f, deltas, null, null);
            body.SetBlendShapeWeight(0, 25f);

            vis.m_bodyModel = body;
            vis.m_helmet = rig["Helmet_attach"];
            vis.m_leftHand = rig["LeftHand_Attach"];
            vis.m_rightHand = rig["RightHand_Attach"];
            vis.m_models = new[] { new VisEquipment.PlayerModel { m_mesh = mesh, m_baseMaterial = material } };
        }

        GameObject BuildArmorStand()
        {
            GameObject go = PieceRoot("ArmorStand", "$piece_armorstand", Piece.PieceCategory.Furniture, 400f);
            var standMesh = new MeshBuilder()
                .Box(new Vector3(0f, 0.03f, 0f), new Vector3(0.5f, 0.06f, 0.5f), Full)
                .Box(new Vector3(0f, 0.5f, 0f), new Vector3(0.06f, 0.88f, 0.06f), Full);
            GameObject standObject = Visual("stand", go.transform, standMesh.Build("armorstand_stand"), wood);
            BoxCollider standBox = standObject.AddComponent<BoxCollider>();
            standBox.center = new Vector3(0f, 0.9f, 0f); standBox.size = new Vector3(0.5f, 1.8f, 0.4f);

            GameObject mannequin = Node("mannequin", go.transform);
            mannequin.AddComponent<Animator>();
            VisEquipment vis = mannequin.AddComponent<VisEquipment>();
            var rig = new Rig(Node("Armature", mannequin.transform).transform);
            rig.Add("Hips", null, new Vector3(0f, 1f, 0f));
            rig.Add("Spine", "Hips", new Vector3(0f, 1.15f, 0f));
            rig.Add("Neck", "Spine", new Vector3(0f, 1.5f, 0f));
            rig.Add("Head", "Neck", new Vector3(0f, 1.6f, 0f));
            rig.Add("Helmet_attach", "Head", new Vector3(0f, 1.72f, 0f), false);
            rig.Add("RightHand", "Spine", new Vector3(0.24f, 1.1f, 0.12f));
            rig.Add("RightHand_Attach", "RightHand", new Vector3(0.24f, 1.1f, 0.12f), false);
            var mb = new MeshBuilder()
                .Box(new Vector3(0f, 1f, 0f), new Vector3(0.3f, 0.14f, 0.18f), Full, rig.Index("Hips"))
                .Box(new Vector3(0f, 1.275f, 0f), new Vector3(0.36f, 0.41f, 0.2f), Full, rig.Index("Spine"))
                .Box(new Vector3(0f, 1.54f, 0f), new Vector3(0.08f, 0.12f, 0.08f), Full, rig.Index("Neck"))
                .Box(new Vector3(0f, 1.715f, 0.01f), new Vector3(0.18f, 0.23f, 0.2f), Full, rig.Index("Head"))
                .Segment(new Vector3(0.18f, 1.4f, 0f), rig.At("RightHand"), 0.06f, 0.06f, Full, rig.Index("RightHand"));
            Material material = Mat("ArmorStandMat", stat, new Color(0.5f, 0.42f, 0.32f), new Color(0.6f, 0.5f, 0.38f), Color.white);
            SkinnedMeshRenderer body = Skin(Node("body", mannequin.transform), mb, "armorstand_body", rig.Bones, rig["Hips"], material);
            vis.m_isArmorStand = true;
            vis.m_bodyModel = body;
            vis.m_helmet = rig["Helmet_attach"];
            vis.m_rightHand = rig["RightHand_Attach"];

            Transform slotRoot = Node("slots", go.transform).transform;
            var slots = new List<ArmorStand.ArmorStandSlot>();
            void Slot(string name, VisSlot slot, Vector3 position, params ItemType[] types)
            {
                GameObject s = Node(name, slotRoot);
                s.transform.localPosition = position;
                Switch sw = s.AddComponent<Switch>();
                sw.m_name = "$piece_armorstand";
                sw.m_hoverText = "[<color=yellow><b>$KEY_Use</b></color>] Take";
                s.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.25f, 0.3f);
                slots.Add(new ArmorStand.ArmorStandSlot { m_switch = sw, m_slot = slot, m_supportedTypes = types.ToList() });
            }
            Slot("helmet", VisSlot.Helmet, new Vector3(0f, 1.72f, 0f), ItemType.Helmet);
            Slot("chest", VisSlot.Chest, new Vector3(0f, 1.3f, 0f), ItemType.Chest);
            Slot("legs", VisSlot.Legs, new Vector3(0f, 0.7f, 0f), ItemType.Legs);
            Slot("shoulder", VisSlot.Shoulder, new Vector3(0f, 1.45f, -0.1f), ItemType.Shoulder);
            Slot("weapon", VisSlot.HandRight, rig.At("RightHand"), ItemType.OneHandedWeapon, ItemType.TwoHandedWeapon, ItemType.Tool);

            ArmorStand stand = go.AddComponent<ArmorStand>();
            stand.m_name = "$piece_armorstand";
            stand.m_visEquipment = vis;
            stand.m_slots = slots;
            PieceLayer(go);
            return go;
        }

        GameObject Item(string name, ItemType type)
        {
            GameObject go = Prefab(name);
            go.AddComponent<ZNetView>().m_persistent = true;
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            drop.m_itemData.m_shared.m_itemType = type;
            drop.m_itemData.m_dropPrefab = go;
            db.m_items.Add(go);
            return go;
        }

        /// <summary>An item whose drop mesh sits on its root.</summary>
        GameObject DropItem(string name, ItemType type, Mesh mesh, Material material)
        {
            GameObject go = Item(name, type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
            return go;
        }

        /// <summary>An item shown through its "attach" child, the part equipment puts on a joint.</summary>
        GameObject AttachItem(string name, ItemType type, MeshBuilder mesh, Material material)
        {
            GameObject go = Item(name, type);
            Visual("attach", go.transform, mesh.Build(name.ToLowerInvariant() + "_attach"), material);
            return go;
        }

        static MeshBuilder AxeHead(MeshBuilder mb, Vector3 at, int bone)
            => mb.Box(at + new Vector3(0f, 0f, 0.2f), new Vector3(0.035f, 0.035f, 0.7f), Full, bone)
                 .Box(at + new Vector3(0f, 0.08f, 0.5f), new Vector3(0.02f, 0.22f, 0.18f), Full, bone);

        void BuildItems(GameObject stand, GameObject floor, GameObject workbench)
        {
            DropItem("Wood", ItemType.Material, new MeshBuilder().Box(new Vector3(0f, 0.06f, 0f), new Vector3(0.5f, 0.12f, 0.12f), Full).Build("wood_log"), wood);
            DropItem("Stone", ItemType.Material, new MeshBuilder().Box(new Vector3(0f, 0.1f, 0f), new Vector3(0.2f, 0.2f, 0.2f), Full).Build("stone_chunk"),
                Mat("stone", stat, new Color(0.42f, 0.42f, 0.44f), new Color(0.55f, 0.55f, 0.57f), Color.white));
            DropItem("Entrails", ItemType.Material, new MeshBuilder().Box(new Vector3(0f, 0.04f, 0f), new Vector3(0.2f, 0.08f, 0.12f), Full)
                    .Box(new Vector3(0.08f, 0.03f, 0.08f), new Vector3(0.1f, 0.06f, 0.1f), Full).Build("entrails"),
                Mat("entrails_mat", stat, new Color(0.45f, 0.12f, 0.12f), new Color(0.62f, 0.25f, 0.24f), Color.white));

            GameObject hammer = AttachItem("Hammer", ItemType.Tool, new MeshBuilder()
                .Box(new Vector3(0f, 0.12f, 0f), new Vector3(0.04f, 0.45f, 0.04f), Full)
                .Box(new Vector3(0f, 0.36f, 0f), new Vector3(0.18f, 0.1f, 0.1f), Full), ItemMat("hammer", new Color(0.4f, 0.28f, 0.15f), new Color(0.5f, 0.5f, 0.52f)));
            hammer.AddComponent<PieceTable>().m_pieces = new List<GameObject> { stand, floor, workbench };

            Material hairMat = Mat("hair", hair, new Color(0.5f, 0.5f, 0.5f), new Color(0.62f, 0.62f, 0.62f), new Color(0.35f, 0.24f, 0.14f));
            // Hair caps sit above the helmet point (the middle of the head), longer styles hang down the back.
            for (int i = 1; i <= 4; i++)
            {
                var mb = new MeshBuilder().Box(new Vector3(0f, 0.1f + 0.01f * i, 0.01f), new Vector3(0.22f, 0.04f + 0.02f * i, 0.24f), Full);
                if (i > 1) mb.Box(new Vector3(0f, 0.1f - 0.05f * i, -0.115f), new Vector3(0.2f, 0.1f * i, 0.03f), Full);
                AttachItem("Hair" + i, ItemType.Customization, mb, hairMat);
            }
            // Beards hang below and in front of it, under the chin.
            for (int i = 1; i <= 3; i++)
            {
                float height = 0.08f + 0.04f * i;
                AttachItem("Beard" + i, ItemType.Customization, new MeshBuilder().Box(new Vector3(0f, -0.06f - height * 0.5f, 0.12f), new Vector3(0.14f, height, 0.04f), Full), hairMat);
            }

            GameObject leather = AttachItem("HelmetLeather", ItemType.Helmet, new MeshBuilder()
                .Box(new Vector3(0f, 0.06f, 0.01f), new Vector3(0.24f, 0.16f, 0.26f), Full), ItemMat("helmetleather", new Color(0.4f, 0.26f, 0.14f), new Color(0.48f, 0.32f, 0.18f)));
            SetHides(leather, ItemDrop.ItemData.HelmetHairType.Default);
            GameObject iron = AttachItem("HelmetIron", ItemType.Helmet, new MeshBuilder()
                .Box(new Vector3(0f, 0.04f, 0.01f), new Vector3(0.25f, 0.2f, 0.27f), Full)
                .Box(new Vector3(0f, -0.08f, 0.13f), new Vector3(0.2f, 0.14f, 0.02f), Full), ItemMat("helmetiron", new Color(0.45f, 0.45f, 0.47f), new Color(0.58f, 0.58f, 0.6f)));
            SetHides(iron, ItemDrop.ItemData.HelmetHairType.Hidden);
            // Chest pieces go on the body's own transform, so the shell sits at torso height.
            AttachItem("ArmorIronChest", ItemType.Chest, new MeshBuilder().Box(new Vector3(0f, 1.3f, 0f), new Vector3(0.42f, 0.42f, 0.26f), Full),
                ItemMat("armorironchest", new Color(0.45f, 0.45f, 0.47f), new Color(0.58f, 0.58f, 0.6f)));

            // Weapons point along +z from the grip at the hand.
            AttachItem("SwordBlackmetal", ItemType.OneHandedWeapon, new MeshBuilder()
                .Box(new Vector3(0f, 0f, -0.02f), new Vector3(0.03f, 0.03f, 0.14f), Full)
                .Box(new Vector3(0f, 0f, 0.06f), new Vector3(0.16f, 0.03f, 0.03f), Full)
                .Box(new Vector3(0f, 0f, 0.45f), new Vector3(0.05f, 0.01f, 0.75f), Full), ItemMat("swordblackmetal", new Color(0.15f, 0.15f, 0.17f), new Color(0.25f, 0.25f, 0.28f)));
            Material arrowMat = ItemMat("arrowiron", new Color(0.45f, 0.33f, 0.2f), new Color(0.55f, 0.55f, 0.57f));
            Mesh arrow = new MeshBuilder()
                .Box(Vector3.zero, new Vector3(0.01f, 0.01f, 0.7f), Full)
                .Box(new Vector3(0f, 0f, 0.38f), new Vector3(0.03f, 0.01f, 0.06f), Full)
                .Box(new Vector3(0f, 0f, -0.3f), new Vector3(0.005f, 0.04f, 0.08f), Full).Build("arrow");
            DropItem("ArrowIron", ItemType.Ammo, arrow, arrowMat);
            AttachItem("SpearSplitner", ItemType.OneHandedWeapon, new MeshBuilder()
                .Box(new Vector3(0f, 0f, 0.3f), new Vector3(0.03f, 0.03f, 1.8f), Full)
                .Box(new Vector3(0f, 0f, 1.32f), new Vector3(0.06f, 0.015f, 0.25f), Full), ItemMat("spearsplitner", new Color(0.4f, 0.28f, 0.15f), new Color(0.55f, 0.55f, 0.57f)));

            Material axeMat = ItemMat("axeberzerkr", new Color(0.35f, 0.24f, 0.13f), new Color(0.5f, 0.5f, 0.52f));
            GameObject axe = AttachItem("AxeBerzerkr", ItemType.TwoHandedWeapon, AxeHead(new MeshBuilder(), Vector3.zero, 0), axeMat);
            // The two-handed visual: one axe per hand, each wholly weighted to its hand bone.
            Transform skinRoot = Node("attach_skin", axe.transform).transform;
            var hands = new Rig(Node("Armature", skinRoot).transform);
            hands.Add("LeftHand", null, new Vector3(-0.25f, 0f, 0f));
            hands.Add("RightHand", null, new Vector3(0.25f, 0f, 0f));
            var axes = AxeHead(AxeHead(new MeshBuilder(), hands.At("LeftHand"), 0), hands.At("RightHand"), 1);
            Skin(Node("axes", skinRoot), axes, "axeberzerkr_dual", hands.Bones, hands["RightHand"], axeMat);

            // In the game an arrow projectile carries a Projectile component that moves it and
            // deals its hit. This one has only a ZNetView and the arrow mesh, so it neither flies
            // nor hits anything.
            GameObject projectile = Prefab("bow_projectile_iron");
            projectile.AddComponent<ZNetView>();
            Visual("arrow", projectile.transform, arrow, arrowMat);
        }

        static void SetHides(GameObject helmet, ItemDrop.ItemData.HelmetHairType type)
        {
            ItemDrop.ItemData.SharedData shared = helmet.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_helmetHideHair = type;
            shared.m_helmetHideBeard = type;
        }
    }
}
