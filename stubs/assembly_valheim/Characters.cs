// Stand-in for the game's characters: humanoids with an inventory, the player's build mode and hover, and equipment visuals.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Humanoid : MonoBehaviour
{
    [NonSerialized] readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public List<ItemDrop.ItemData> GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    /// <summary>
    /// This stub has only two statuses. The game's enum also names the reasons a placement fails,
    /// such as a blocked or private area.
    /// </summary>
    public enum PlacementStatus { Valid, Invalid }
    public static Player m_localPlayer;
    public const float EyeHeight = 1.6f;
    [NonSerialized] public PieceTable m_buildPieces;
    [NonSerialized] Piece m_selectedPiece;
    [NonSerialized] GameObject m_placementGhost;
    [NonSerialized] PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    [NonSerialized] bool m_placementGhostValid;
    [NonSerialized] GameObject m_hovering;
    [NonSerialized] Piece m_hoveringPiece;
    /// <summary>Where the crosshair meets the ground, or null when it meets nothing (what the physics raycast would find).</summary>
    [NonSerialized] Vector3? m_aimPoint;

    public void SetLocalPlayer() { m_localPlayer = this; }
    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; if (m_placementGhost) Destroy(m_placementGhost); }

    private void Update()
    {
        if (this != m_localPlayer) return;
        Camera camera = Camera.main;
        // In this stub the player moves the main camera itself. In the game, a separate camera
        // component follows the player.
        if (camera) camera.transform.SetPositionAndRotation(transform.position + Vector3.up * EyeHeight, transform.rotation);
        if (!m_hovering) { m_hovering = null; m_hoveringPiece = null; }
        if (m_selectedPiece) UpdatePlacementGhost(false);
    }

    public void SetSelectedPiece(Piece piece) { m_selectedPiece = piece; }
    public void Aim(Vector3? groundPoint) { m_aimPoint = groundPoint; }
    public GameObject GetPlacementGhost() => m_placementGhost;
    public PlacementStatus GetPlacementStatus() => m_placementStatus;
    public void SetHover(GameObject target) { m_hovering = target; m_hoveringPiece = target ? target.GetComponentInParent<Piece>() : null; }
    public GameObject GetHoverObject() => m_hovering;

    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (!m_selectedPiece) { if (m_placementGhost) Destroy(m_placementGhost); m_placementGhost = null; return; }
        if (!m_placementGhost || m_placementGhost.name != m_selectedPiece.gameObject.name)
        {
            if (m_placementGhost) Destroy(m_placementGhost);
            ZNetView.m_forceDisableInit = true;
            try { m_placementGhost = Instantiate(m_selectedPiece.gameObject); }
            finally { ZNetView.m_forceDisableInit = false; }
            m_placementGhost.name = m_selectedPiece.gameObject.name;
        }
        if (m_aimPoint == null)
        {
            m_placementGhost.SetActive(false);
            m_placementStatus = PlacementStatus.Invalid;
            SetPlacementGhostValid(false);
            return;
        }
        m_placementGhost.SetActive(true);
        m_placementGhost.transform.SetPositionAndRotation(m_aimPoint.Value, Quaternion.Euler(0f, transform.rotation.eulerAngles.y, 0f));
        // Only the ground-only rule is checked, and only by height. The game also raycasts, snaps,
        // and checks water, build zones, support and tilt.
        m_placementStatus = m_selectedPiece.m_groundOnly && m_aimPoint.Value.y > 0.1f ? PlacementStatus.Invalid : PlacementStatus.Valid;
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    /// <summary>The ghost's look: valid or not.</summary>
    private void SetPlacementGhostValid(bool valid) { m_placementGhostValid = valid; }

    /// <summary>Places the selected piece where its ghost stands, if the ghost is there and valid.</summary>
    public bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(false);
        if (!piece || !m_placementGhost || !m_placementGhost.activeSelf || m_placementStatus != PlacementStatus.Valid) return false;
        // Build resources are neither checked nor taken here, unlike the game.
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        return true;
    }

    private void PlacePiece(Piece piece, Vector3 position, Quaternion rotation) { Instantiate(piece.gameObject, position, rotation); }

    /// <summary>Removes the hovered piece with the hammer.</summary>
    public bool RemovePiece()
    {
        Piece piece = m_hoveringPiece;
        if (!piece || !CheckCanRemovePiece(piece)) return false;
        // The piece's resources are not given back here. The game drops them when a piece is
        // removed.
        ZNetScene.instance.Destroy(piece.gameObject);
        m_hovering = null; m_hoveringPiece = null;
        return true;
    }

    private bool CheckCanRemovePiece(Piece piece) => piece.m_canBeRemoved && piece.GetComponent<ZNetView>() && piece.GetComponent<ZNetView>().IsValid();

    /// <summary>Uses an inventory item on the hovered object.</summary>
    public bool UseItemOnHover(ItemDrop.ItemData item)
    {
        Interactable target = m_hovering ? m_hovering.GetComponentInParent<Interactable>() : null;
        return target != null && target.UseItem(this, item);
    }

    public bool Interact(bool hold, bool alt)
    {
        Interactable target = m_hovering ? m_hovering.GetComponentInParent<Interactable>() : null;
        return target != null && target.Interact(this, hold, alt);
    }
}

/// <summary>Shows what a character or stand wears: each slot's item is attached to its joint, the helmet at m_helmet.</summary>
public class VisEquipment : MonoBehaviour
{
    [Serializable]
    public class PlayerModel
    {
        public Mesh m_mesh;
        public Material m_baseMaterial;
    }

    public SkinnedMeshRenderer m_bodyModel;
    public Transform m_helmet;
    public Transform m_leftHand;
    public Transform m_rightHand;
    public PlayerModel[] m_models = Array.Empty<PlayerModel>();
    /// <summary>Set on a stand's mannequin.</summary>
    public bool m_isArmorStand;
    readonly Dictionary<VisSlot, string> m_items = new Dictionary<VisSlot, string>();
    readonly Dictionary<VisSlot, int> m_current = new Dictionary<VisSlot, int>();
    readonly Dictionary<VisSlot, GameObject> m_instances = new Dictionary<VisSlot, GameObject>();

    public void SetItem(VisSlot slot, string itemName) { m_items[slot] = itemName ?? ""; }

    private void LateUpdate() { UpdateVisuals(); }

    public void UpdateVisuals()
    {
        foreach (var item in m_items.ToArray())
        {
            int hash = item.Value.Length == 0 ? 0 : item.Value.GetStableHashCode();
            if (m_current.TryGetValue(item.Key, out int current) && current == hash) continue;
            if (item.Key == VisSlot.Helmet) SetHelmetEquipped(hash);
            else SetItemEquipped(item.Key, hash);
        }
    }

    private void SetHelmetEquipped(int hash)
    {
        Equip(VisSlot.Helmet, hash, m_helmet);
    }

    private void SetItemEquipped(VisSlot slot, int hash)
    {
        Equip(slot, hash, slot == VisSlot.HandRight ? m_rightHand : m_bodyModel ? m_bodyModel.transform : transform);
    }

    void Equip(VisSlot slot, int hash, Transform joint)
    {
        if (m_instances.TryGetValue(slot, out GameObject old) && old) Destroy(old);
        m_instances.Remove(slot);
        m_current[slot] = hash;
        if (hash != 0 && joint) m_instances[slot] = AttachItem(hash, 0, joint);
    }

    /// <summary>The hair or beard to show under a helmet: the item itself unless the helmet hides it.</summary>
    public int GetHairItem(ItemDrop.ItemData.HelmetHairType type, int itemHash, ItemDrop.ItemData.AccessoryType accessory)
        => type == ItemDrop.ItemData.HelmetHairType.Default ? itemHash : 0;

    /// <summary>Puts a copy of the item's "attach" child under the joint.</summary>
    public GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true, bool backAttach = false)
    {
        // The variant and backAttach arguments are ignored. The game uses them for the item's
        // style and for its back attach point.
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        Transform attach = prefab ? prefab.transform.Find("attach") : null;
        if (!attach || !joint) return null;
        GameObject instance = Instantiate(attach.gameObject, joint);
        instance.transform.localPosition = Vector3.zero;
        instance.transform.localRotation = Quaternion.identity;
        foreach (Transform t in instance.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = joint.gameObject.layer;
        return instance;
    }
}
