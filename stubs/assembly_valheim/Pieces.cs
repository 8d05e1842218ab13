// Stand-in for the game's building pieces: pieces and piece tables, wear and support, armor stands and their slot switches.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, Building, Furniture }
    /// <summary>The text each build-menu tab shows.</summary>
    public static readonly Dictionary<PieceCategory, string> CategoryLabels = new Dictionary<PieceCategory, string> {
        { PieceCategory.Misc, "$hud_misc" }, { PieceCategory.Crafting, "$hud_crafting" }, { PieceCategory.Building, "$hud_building" }, { PieceCategory.Furniture, "$hud_furniture" } };

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public GameObject m_craftingStation;
    public Requirement[] m_resources = Array.Empty<Requirement>();
    public bool m_enabled = true;
    public bool m_canBeRemoved = true;
    public bool m_groundPiece;
    public bool m_groundOnly;
    public bool m_noInWater;
    public bool m_notOnWood;
    public bool m_notOnTiltingSurface;
    public bool m_onlyInTeleportArea;
    public bool m_allowedInDungeons;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    [NonSerialized] public readonly List<Piece> m_availablePieces = new List<Piece>();

    /// <summary>Rebuilds the build menu from the table's prefabs, in category order.</summary>
    public void UpdateAvailable(Player player)
    {
        m_availablePieces.Clear();
        // The player argument is ignored, so every enabled piece is offered. The game also filters
        // by the player's known recipes and keeps one list per category.
        m_availablePieces.AddRange(m_pieces.Select(prefab => prefab.GetComponent<Piece>()).Where(piece => piece.m_enabled).OrderBy(piece => piece.m_category));
    }
}

public class HitData
{
    /// <summary>
    /// Damage is a single float here. The game's HitData carries a set of damage types and more.
    /// </summary>
    public float m_damage;
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    /// <summary>A piece that wears without support breaks soon after it loses it.</summary>
    public bool m_noSupportWear = true;
    [NonSerialized] ZNetView m_nview;
    [NonSerialized] float m_unsupported;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    /// <summary>The ground (height 0) carries a piece that stands on it.</summary>
    public bool HaveSupport() => transform.position.y <= 0.1f;

    private void Update()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        // Support here is only the height above the ground. The game computes support from what
        // lies beneath the piece.
        if (!m_noSupportWear || HaveSupport()) { m_unsupported = 0f; return; }
        m_unsupported += Time.deltaTime;
        if (m_unsupported >= 1f) Remove();
    }

    public float GetHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : m_health;

    /// <summary>Damage goes to the piece's owner, which applies it.</summary>
    public void Damage(HitData hit) { if (m_nview && m_nview.IsValid()) RPC_Damage(0L, hit); }

    /// <summary>
    /// Damage calls this directly instead of sending it over the network as the game does. A hit on
    /// a piece that another peer owns therefore does nothing.
    /// </summary>
    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        // Raw damage is subtracted here. The game first applies the piece's resistances.
        float health = GetHealth() - hit.m_damage;
        m_nview.GetZDO().Set("health", health);
        if (health <= 0f) Remove();
    }

    public void Remove() { ZNetScene.instance.Destroy(gameObject); }
}

public class Switch : MonoBehaviour, Interactable, Hoverable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);
    public string m_name = "";
    public string m_hoverText = "";
    [NonSerialized] public Callback m_onUse;

    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(this, user, null);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);
    public string GetHoverText() => Localization.instance.Localize(m_hoverText);
    public string GetHoverName() => Localization.instance.Localize(m_name);
}

/// <summary>A stand whose slots hold items; the items live in the ZDO ("&lt;slot&gt;_item"), and the stand's VisEquipment shows them.</summary>
public class ArmorStand : MonoBehaviour
{
    [Serializable]
    public class ArmorStandSlot
    {
        public Switch m_switch;
        public VisSlot m_slot;
        public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
        [NonSerialized] public string m_visualName = "";
        [NonSerialized] public int m_visualHash;
    }

    public string m_name = "$piece_armorstand";
    public List<ArmorStandSlot> m_slots = new List<ArmorStandSlot>();
    public VisEquipment m_visEquipment;
    [NonSerialized] ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || m_nview.GetZDO() == null) return;
        foreach (ArmorStandSlot slot in m_slots) if (slot.m_switch) slot.m_switch.m_onUse = UseItem;
        for (int i = 0; i < m_slots.Count; i++)
        {
            string item = m_nview.GetZDO().GetString(i + "_item");
            if (item != m_slots[i].m_visualName) SetVisualItem(i, item, m_nview.GetZDO().GetInt(i + "_variant"));
        }
    }

    public bool HaveAttachment(int index) => index >= 0 && index < m_slots.Count && m_nview && m_nview.IsValid() && m_nview.GetZDO().GetString(index + "_item") != "";

    public bool CanAttach(ArmorStandSlot slot, ItemDrop.ItemData item) => slot.m_supportedTypes.Contains(item.m_shared.m_itemType);

    /// <summary>With an item, puts it into the caller's slot; without one, gives the slot's item back to the user.</summary>
    public bool UseItem(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        int index = m_slots.FindIndex(s => s.m_switch == caller);
        if (index < 0 || !m_nview || !m_nview.IsValid()) return false;
        ZDO zdo = m_nview.GetZDO();
        if (item == null)
        {
            if (!HaveAttachment(index)) return false;
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(zdo.GetString(index + "_item")) : null;
            if (prefab && user)
            {
                ItemDrop.ItemData back = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                back.m_dropPrefab = prefab;
                back.m_variant = zdo.GetInt(index + "_variant");
                user.GetInventory().Add(back);
            }
            zdo.Set(index + "_item", "");
            SetVisualItem(index, "", 0);
            return true;
        }
        if (HaveAttachment(index) || !CanAttach(m_slots[index], item) || !item.m_dropPrefab) return false;
        if (user) user.GetInventory().Remove(item);
        zdo.Set(index + "_item", item.m_dropPrefab.name);
        zdo.Set(index + "_variant", item.m_variant);
        SetVisualItem(index, item.m_dropPrefab.name, item.m_variant);
        return true;
    }

    public void SetVisualItem(int index, string itemName, int variant)
    {
        ArmorStandSlot slot = m_slots[index];
        slot.m_visualName = itemName;
        slot.m_visualHash = string.IsNullOrEmpty(itemName) ? 0 : itemName.GetStableHashCode();
        if (m_visEquipment) m_visEquipment.SetItem(slot.m_slot, itemName);
    }
}
