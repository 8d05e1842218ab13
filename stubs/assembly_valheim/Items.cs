// Stand-in for the game's items: item drops with their data, and the item database.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public enum VisSlot { Helmet, Chest, Legs, Shoulder, HandRight }

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        /// <summary>
        /// This stub has fewer item types than the game, which also has shields, bows, trophies,
        /// torches and more.
        /// </summary>
        public enum ItemType { None, Material, Misc, OneHandedWeapon, TwoHandedWeapon, Ammo, Helmet, Chest, Legs, Shoulder, Tool, Customization }
        public enum HelmetHairType { Default, Hidden }
        public enum AccessoryType { Hair, Beard }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public HelmetHairType m_helmetHideHair;
            public HelmetHairType m_helmetHideBeard;
        }

        public SharedData m_shared = new SharedData();
        public int m_variant;
        [NonSerialized] public GameObject m_dropPrefab;
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i && i.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i && i.name.GetStableHashCode() == hash);
}
