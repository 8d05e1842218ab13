/*
 * Gives corpse armor stands a persistent random hair, beard and tone, and keeps those accessories
 * matched to the stand's helmet. CorpseGroom.Start writes the appearance once into the ZDO as
 * "hair|beard|tone" from the owner, then parses it on every peer and calls SyncGroom until the
 * attach succeeds. SyncGroom drives both CorpseGroom.RefreshGroom, which re-attaches tinted
 * accessories through VisEquipment's private AttachItem, and CorpseStaticGroom.Sync, which only
 * toggles fixed hair renderers. CorpseInteraction routes hover, item use and interact calls to the
 * stand's non-public slot API through reflection, gated by CorpsePermissions.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using Props_Corpses;
using UnityEngine;

// Rendered like vanilla: each accessory remains a native VisEquipment child
public sealed class CorpseGroom : MonoBehaviour
{
    /// <summary>
    /// ZDO key for the saved "hair|beard|tone" string; an empty value means no appearance has been
    /// chosen yet.
    /// </summary>
    private const string Key = "corpse_groom_v1";
    /// <summary>
    /// Style pools are static and shared by all corpses, and are rebuilt only when the ObjectDB
    /// instance changes.
    /// </summary>
    private static string[] hairs = Array.Empty<string>();
    private static string[] beards = Array.Empty<string>();
    private static ObjectDB poolDatabase;
    /// <summary>
    /// Resolved lazily on the first RefreshGroom call and then reused by every instance.
    /// </summary>
    private static Func<VisEquipment, ItemDrop.ItemData.HelmetHairType, int, ItemDrop.ItemData.AccessoryType, int> getHairItem;
    /// <summary>
    /// Static, so the retry warning is logged once per process rather than once per corpse.
    /// </summary>
    private static bool warnedGroom;
    /// <summary>
    /// Stable hashes of the saved style names; 0 means no hair or no beard.
    /// </summary>
    private int originalHair;
    private int originalBeard;
    /// <summary>
    /// Together with helmetSynced, lets RefreshGroom skip rebuilding while the helmet is unchanged
    /// and the last attach fully succeeded.
    /// </summary>
    private int lastHelmet;
    private bool appearanceReady;
    private bool helmetSynced;
    /// <summary>
    /// Rebuilt on every refresh; the renderers list is what RestoreGroomTint re-tints.
    /// </summary>
    private readonly List<GameObject> groomInstances = new List<GameObject>();
    private readonly List<Renderer> groomRenderers = new List<Renderer>();
    public Transform Mount;
    public VisEquipment Visual;
    public SkinnedMeshRenderer Driver;
    public MeshRenderer BakedBody;
    private static readonly Color[] tones = {
        new Color(0.2f,0.12f,0.075f), new Color(0.36f,0.22f,0.13f), new Color(0.6f,0.42f,0.24f),
        new Color(0.78f,0.67f,0.46f), new Color(0.62f,0.6f,0.56f) };
    /// <summary>
    /// Index into tones; stays -1 until a saved appearance is parsed, which makes RestoreGroomTint
    /// do nothing.
    /// </summary>
    private int savedTone = -1;
    /// <summary>
    /// Keyed by source material and tone index and shared across corpses, so each source material
    /// is cloned at most once per tone.
    /// </summary>
    private static readonly Dictionary<(Material, int), Material> GroomMaterials
        = new Dictionary<(Material, int), Material>();

    // Mirrors ArmorStand.AttachBeard/AttachHair without mutating the persistent
    // stand: use the saved model when a helmet hides hair, otherwise Valheim's
    // empty model for that hair type. Rendering deliberately remains vanilla.
    internal static int HelmetHash(ArmorStand stand)
    {
        // Returns 0 both for a missing stand and for a stand with no helmet slot.
        if (!stand) return 0;
        var slot = stand.m_slots.FirstOrDefault(s => s.m_slot == VisSlot.Helmet);
        return slot != null ? slot.m_visualHash : 0;
    }
    internal static ItemDrop.ItemData.SharedData HelmetData(int hash)
    {
        // Null when the hash is 0, the ObjectDB is not loaded, or no prefab or ItemDrop matches
        // the hash.
        var prefab = hash != 0 && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
        var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        return drop ? drop.m_itemData.m_shared : null;
    }
    public static void SyncGroom(ArmorStand stand)
    {
        // Exceptions are swallowed here; because helmetSynced stays false, Start's loop calls this
        // again a second later.
        if (Corpse01.Headless || !stand) return;
        try
        {
            var dynamicGroom = stand.GetComponent<CorpseGroom>();
            if (dynamicGroom) dynamicGroom.RefreshGroom(stand);
            var fixedGroom = stand.GetComponent<CorpseStaticGroom>();
            if (fixedGroom) fixedGroom.Sync(stand);
        }
        catch (Exception e)
        {
            if (!warnedGroom)
            {
                warnedGroom = true;
                Log.LogWarning("Groom synchronization will retry: " + e);
            }
        }
    }
    private void RefreshGroom(ArmorStand stand)
    {
        // Does nothing until Start has parsed a saved appearance and the mount, visual and
        // ObjectDB exist.
        if (!appearanceReady || !Visual || !Mount || !ObjectDB.instance) return;
        int helmet = HelmetHash(stand);
        if (helmetSynced && lastHelmet == helmet) return;
        // A helmet whose data cannot be resolved yet returns without marking the state synced, so
        // the next pass retries.
        var data = HelmetData(helmet); if (helmet != 0 && data == null) return;
        if (getHairItem == null)
        {
            var getter = AccessTools.Method(typeof(VisEquipment), "GetHairItem",
                new[] { typeof(ItemDrop.ItemData.HelmetHairType), typeof(int), typeof(ItemDrop.ItemData.AccessoryType) });
            // Thrown into SyncGroom's catch, which logs it once.
            if (getter == null) throw new MissingMethodException("VisEquipment.GetHairItem");
            getHairItem = AccessTools.MethodDelegate<Func<VisEquipment, ItemDrop.ItemData.HelmetHairType, int, ItemDrop.ItemData.AccessoryType, int>>(getter);
        }
        var none = ItemDrop.ItemData.HelmetHairType.Default;
        // With no helmet the Default hide type is passed; the result is the model hash to attach,
        // and 0 means nothing is attached for that accessory.
        int hair = getHairItem(Visual, data == null ? none : data.m_helmetHideHair, originalHair, ItemDrop.ItemData.AccessoryType.Hair);
        int beard = getHairItem(Visual, data == null ? none : data.m_helmetHideBeard, originalBeard, ItemDrop.ItemData.AccessoryType.Beard);
        // Old accessories are removed before the new ones are attached, so a helmet change never
        // leaves two hair models on the head.
        foreach (var g in groomInstances)
            if (g) { g.SetActive(false); Destroy(g); }  // vanilla detaches beard/hair this frame
        groomInstances.Clear(); groomRenderers.Clear();
        bool coherent = true;
        foreach (var model in new[] { hair, beard })
        {
            if (model == 0) continue;
            var prefab = ObjectDB.instance.GetItemPrefab(model);
            // savedTone is always set before appearanceReady, so the index is valid here; any
            // missing prefab or failed attach leaves the state unsynced for a retry.
            if (!prefab || !AddVisual(prefab.name, tones[savedTone])) coherent = false;
        }
        RestoreGroomTint();
        lastHelmet = helmet; helmetSynced = coherent;
    }
    private static void SetTint(Material m, Color tint)
    {
        // Hair and skin colour properties are both set when present; _Color, then _BaseColor, is
        // used only when neither exists.
        bool hair = m.HasProperty("_HairColor"), skin = m.HasProperty("_SkinColor");
        if (hair) m.SetColor("_HairColor", tint);
        if (skin) m.SetColor("_SkinColor", tint);
        if (!hair && !skin) { if (m.HasProperty("_Color")) m.SetColor("_Color", tint); else if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", tint); }
    }
    private static void SetTintBlock(MaterialPropertyBlock block, Material m, Color tint)
    {
        // Picks properties from the material but writes them to the block, so per-renderer tints
        // override the shared material.
        bool hair = m.HasProperty("_HairColor"), skin = m.HasProperty("_SkinColor");
        if (hair) block.SetColor("_HairColor", tint);
        if (skin) block.SetColor("_SkinColor", tint);
        if (!hair && !skin)
        { if (m.HasProperty("_Color")) block.SetColor("_Color", tint);
          else if (m.HasProperty("_BaseColor")) block.SetColor("_BaseColor", tint); }
    }
    private void RestoreGroomTint()
    {
        // Runs before an appearance is loaded too, so a negative tone is a no-op.
        if (savedTone < 0) return;
        var tint = tones[savedTone];
        foreach (var renderer in groomRenderers)
        {
            if (!renderer) continue;
            var materials = renderer.sharedMaterials;
            var block = new MaterialPropertyBlock();
            for (int i = 0; i < materials.Length; i++)
                if (materials[i]) { block.Clear(); renderer.GetPropertyBlock(block, i); SetTintBlock(block, materials[i], tint); renderer.SetPropertyBlock(block, i); }
        }
    }

    private static string[] FindStyles(ObjectDB db, string prefix)
    {
        var result = new List<string>();
        // Probes names such as Hair1 to Hair128; gaps are allowed and results stay in ascending
        // order.
        for (int i = 1; i <= 128; i++)
        {
            string name = prefix + i;
            if (db.GetItemPrefab(name)) result.Add(name);
        }
        return result.ToArray();
    }

    private static bool PreparePools()
    {
        var db = ObjectDB.instance;
        if (!db) return false;
        // Reuses the pools only when they came from this exact ObjectDB and contain hair.
        if (poolDatabase == db && hairs.Length != 0) return true;
        var nextHairs = FindStyles(db, "Hair");
        // Without any hair prefab the catalog is treated as not ready and the previous pools are
        // kept; beards may be empty.
        if (nextHairs.Length == 0) return false;
        hairs = nextHairs;
        beards = FindStyles(db, "Beard");
        poolDatabase = db;
        if (Corpse01.DebugLogging)
            Log.LogInfo($"Appearance catalog: {hairs.Length} hair / {beards.Length} beard prefabs.");
        return true;
    }

    public void SyncBody()
    {
        if (Corpse01.Headless || !Driver || !BakedBody) return;
        // Hides the skinned driver and shows its look on the baked mesh by copying materials and
        // per-index property blocks.
        Driver.enabled = false;
        Driver.forceRenderingOff = true;
        var src = Driver.sharedMaterials;
        var dst = BakedBody.sharedMaterials;
        var block = new MaterialPropertyBlock();
        // Copies only as many slots as both renderers have.
        for (int i = 0; i < dst.Length && i < src.Length; i++)
        {
            // Upstream preserves the prefab's unique eyes material.
            if (dst[i] && dst[i].name.StartsWith("Corpse_MatteGrayEyes", StringComparison.Ordinal)) continue;
            dst[i] = src[i];
            Driver.GetPropertyBlock(block, i);
            BakedBody.SetPropertyBlock(block, i);
            block.Clear();
        }
        // sharedMaterials hands out a copy of the array, so the edited array must be assigned
        // back.
        BakedBody.sharedMaterials = dst;
        RestoreGroomTint();
    }

    private System.Collections.IEnumerator Start()
    {
        var view = GetComponent<ZNetView>();
        // Corpses without a valid networked view get no appearance at all.
        if (!view || !view.IsValid() || view.GetZDO() == null) yield break;
        SyncBody();
        if (!Corpse01.Headless && (!Mount || !Visual))
        { Log.LogWarning($"{name}: missing head mount or VisEquipment"); yield break; }
        if (!Corpse01.Headless && Attach == null) { Log.LogWarning($"{name}: vanilla AttachItem signature not found"); yield break; }
        var delay = new WaitForSecondsRealtime(1.0f);
        string applied = null;
        string invalid = null;
        // Polls once per real-time second so late ZDO data, ownership changes and ObjectDB reloads
        // are picked up.
        while (view && view.IsValid())
        {
            if (!view || !view.IsValid()) yield break;
            var zdo = view.GetZDO(); if (zdo == null) yield break;
            var value = zdo.GetString(Key, "");
            // The native stand loads later and ZDO ownership can settle after Awake.
            if (string.IsNullOrEmpty(value) && view.IsOwner() && PreparePools())
            {
                // Only the owner chooses; other peers keep waiting until the saved string
                // replicates.
                var hair = hairs[UnityEngine.Random.Range(0, hairs.Length)];
                var beard = beards.Length == 0 ? "" : beards[UnityEngine.Random.Range(0, beards.Length)];
                // Random.Range with integers excludes the maximum, so the tone is 0 to 4 with five
                // tones.
                value = $"{hair}|{beard}|{UnityEngine.Random.Range(0, tones.Length)}";
                zdo.Set(Key, value);
                if (Corpse01.DebugLogging) Log.LogInfo($"{name}: saved appearance {value}");
            }
            if (!string.IsNullOrEmpty(value) && value != applied && ObjectDB.instance)
            {
                var parts = value.Split('|');
                // A malformed value is warned about once per distinct string and retried each
                // second without being marked applied.
                if (parts.Length != 3 || !int.TryParse(parts[2], out int tone))
                { if (invalid != value) { Log.LogWarning($"{name}: invalid saved appearance {value}"); invalid = value; }
                  yield return delay; continue; }
                // Headless instances record the value but build no visuals.
                if (Corpse01.Headless) { applied = value; yield return delay; continue; }
                // Clamps out-of-range tones, for example a saved 9 becomes 4.
                savedTone = Mathf.Clamp(tone, 0, tones.Length - 1);
                originalHair = string.IsNullOrEmpty(parts[0]) ? 0 : StableHash(parts[0]);
                originalBeard = string.IsNullOrEmpty(parts[1]) ? 0 : StableHash(parts[1]);
                appearanceReady = true;
                // Forces RefreshGroom to rebuild even when the helmet has not changed.
                helmetSynced = false;
                SyncGroom(GetComponent<ArmorStand>());
                yield return null;
                // Re-tints one frame after attaching, after the accessories have been set up.
                RestoreGroomTint();
                applied = value;
            }
            // Keeps retrying until an attach pass succeeds completely.
            if (!Corpse01.Headless && appearanceReady && !helmetSynced) SyncGroom(GetComponent<ArmorStand>());
            yield return delay;
        }
    }

    private static int StableHash(string value)
    {
        unchecked
        {
            // Valheim hashes the full string and XORs adjacent UTF-16 units
            // by parity; match its 32-bit result for all saved names.
            int hash1 = 5381, hash2 = 5381;
            // Even-index characters feed hash1 and odd-index ones feed hash2; for a one-character
            // string hash2 stays 5381.
            for (int i = 0; i < value.Length; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ value[i];
                if (i == value.Length - 1) break;
                hash2 = ((hash2 << 5) + hash2) ^ value[i + 1];
            }
            // Wrapping arithmetic under unchecked makes overflow part of the hash rather than an
            // error.
            return hash1 + hash2 * 1566083941;
        }
    }

    private bool AddVisual(string prefabName, Color tint)
    {
        // Fails early when the prefab name does not resolve in the current ObjectDB.
        if (!ObjectDB.instance.GetItemPrefab(prefabName)) return false;

        try
        {
            // Keep vanilla's native inventory behavior (re-equip fallback,
            // skinned-mesh remapping and layer copying). The armor-stand
            // visibility flag causes Valheim to hide the new accessory once;
            // Pieces remains persistent, so set it only for this attach.
            var args = Attach.GetParameters(); var values = new object[args.Length];
            // Builds arguments by parameter name, so any AttachItem overload that matched the
            // search can be called.
            for (int i = 0; i < args.Length; i++)
            {
                var p = args[i];
                switch (p.Name)
                {
                    case "itemHash": values[i] = StableHash(prefabName); break;
                    case "variant": case "quality": values[i] = p.Name == "quality" ? 1 : 0; break;
                    case "joint": values[i] = Mount; break;
                    case "enableEquipEffects": case "backAttach": values[i] = false; break;
                    // Other Transform parameters also get the mount; the rest fall back to their
                    // declared default, then zero or null.
                    default: values[i] = p.ParameterType == typeof(Transform) ? Mount : p.HasDefaultValue ? p.DefaultValue : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null; break;
                }
            }
            var showField = typeof(VisEquipment).GetField("m_isArmorStand", Flags);
            object oldValue = showField != null ? showField.GetValue(Visual) : null;
            GameObject inst;
            try
            {
                // The flag is changed only when it is a bool, and the finally block restores the
                // old value even if the invoke throws.
                if (showField != null && showField.FieldType == typeof(bool)) showField.SetValue(Visual, false);
                inst = Attach.Invoke(Visual, values) as GameObject;
            }
            finally
            {
                if (showField != null && showField.FieldType == typeof(bool)) showField.SetValue(Visual, oldValue);
            }
            if (!inst) return false;
            inst.SetActive(true);
            inst.name = "CorpseAppearance_" + prefabName;
            var renderers = inst.GetComponentsInChildren<Renderer>(true);
            // An instance with no renderers cannot be tinted, so it is destroyed and counted as a
            // failure.
            if (renderers.Length == 0) { Destroy(inst); return false; }
            groomInstances.Add(inst);

            // The native accessory format carries the color-property defaults.
            // Bind Color/HairColor/SkinColor to each equipped vanilla model.
            foreach (var renderer in renderers)
            {
                var materials = renderer.sharedMaterials;
                for (int j = 0; j < materials.Length; j++)
                {
                    var source = materials[j];
                    if (!source) continue;
                    var cacheKey = (source, savedTone);
                    // A cached clone that Unity has destroyed compares as false and is recreated.
                    if (!GroomMaterials.TryGetValue(cacheKey, out Material material) || !material)
                    {
                        material = new Material(source) { name = source.name + "_CorpseTint_" + savedTone };
                        SetTint(material, tint);
                        GroomMaterials[cacheKey] = material;
                    }
                    // Sub-materials are replaced in place, so the renderer keeps its slot layout.
                    materials[j] = material;
                }
                renderer.sharedMaterials = materials;

                // Native fragment tints overwrite the material's default
                // Color.
                var block = new MaterialPropertyBlock();
                // This block is renderer-wide; RestoreGroomTint below also writes per-index
                // blocks.
                renderer.GetPropertyBlock(block);
                foreach (var material in materials)
                    if (material) SetTintBlock(block, material, tint);
                renderer.SetPropertyBlock(block);
                renderer.forceRenderingOff = false;
                groomRenderers.Add(renderer);
            }
            RestoreGroomTint();
            if (Corpse01.DebugLogging) Log.LogInfo($"{name}: applied native appearance {prefabName}, renderers={renderers.Length}");
            return true;
        }
        catch (Exception e) { Log.LogWarning($"{name}: native attachment failed for {prefabName}: {(e.InnerException ?? e)}"); return false; }
    }

    private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Corpse Appearance");
    private static readonly BindingFlags Flags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public;
    /// <summary>
    /// Resolved once; it is null when no AttachItem returns a GameObject with both a Transform
    /// parameter and an itemHash parameter, and Start then stops for that corpse.
    /// </summary>
    private static readonly MethodInfo Attach = typeof(VisEquipment).GetMethods(Flags)
        .FirstOrDefault(m => m.Name == "AttachItem" && m.ReturnType == typeof(GameObject) && m.GetParameters().Any(p => p.ParameterType == typeof(Transform)) && m.GetParameters().Any(p => p.Name == "itemHash"));
}

// Fixed face-frontal wrap. This is cosmetic, not a simulated cloth effect.
public sealed class CorpseStaticGroom : MonoBehaviour
{
    /// <summary>
    /// Fixed hair renderers shown only while the helmet leaves hair visible.
    /// </summary>
    public Renderer[] Hair = Array.Empty<Renderer>();
    private int lastHelmet;
    private bool synced;

    public void Sync(ArmorStand stand)
    {
        if (Corpse01.Headless || !stand || !ObjectDB.instance) return;
        int helmet = CorpseGroom.HelmetHash(stand);
        // Skips work while the helmet is unchanged since the last successful sync.
        if (synced && helmet == lastHelmet) return;
        var data = CorpseGroom.HelmetData(helmet);
        // An unresolvable helmet leaves the state unsynced so a later call retries.
        if (helmet != 0 && data == null) return;
        // Hair shows with no helmet or when the helmet's hide-hair type is Default.
        bool vanillaHair = data == null || data.m_helmetHideHair == ItemDrop.ItemData.HelmetHairType.Default;
        foreach (var renderer in Hair)
            if (renderer) renderer.enabled = vanillaHair;
        lastHelmet = helmet;
        synced = true;
    }

    /// <summary>
    /// Syncs once on start; later helmet changes arrive through CorpseGroom.SyncGroom.
    /// </summary>
    private void Start() { Sync(GetComponent<ArmorStand>()); }
}

public sealed class CorpseInteraction : MonoBehaviour, Hoverable, Interactable
{
    private static readonly BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    private static readonly FieldInfo SlotsField = typeof(ArmorStand).GetField("m_slots", Flags);
    private static readonly MethodInfo Have = typeof(ArmorStand).GetMethod("HaveAttachment", Flags, null, new[] { typeof(int) }, null);
    private static readonly MethodInfo NativeUse = typeof(ArmorStand).GetMethod("UseItem", Flags, null, new[] { typeof(Switch), typeof(Humanoid), typeof(ItemDrop.ItemData) }, null);
    private static readonly MethodInfo Can = typeof(ArmorStand).GetMethods(Flags).FirstOrDefault(m => m.Name == "CanAttach" && m.GetParameters().Length == 2 && m.GetParameters()[1].ParameterType == typeof(ItemDrop.ItemData));
    private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Corpse Interaction");
    public ArmorStand Stand;
    public bool HelmetOnly;
    public float GetHoverOffset() => 0f;
    /// <summary>
    /// The stand's slot list read by reflection; null when there is no stand or the field is
    /// missing.
    /// </summary>
    private System.Collections.IList Slots => Stand && SlotsField != null ? SlotsField.GetValue(Stand) as System.Collections.IList : null;
    private bool Ready() => Stand && Stand.GetComponent<ZNetView>() && Stand.GetComponent<ZNetView>().IsValid();
    /// <summary>
    /// Each slot's switch is looked up per call by reflection; null when the slot or field is
    /// missing.
    /// </summary>
    private Switch Control(object slot) => slot == null ? null : slot.GetType().GetField("m_switch", Flags)?.GetValue(slot) as Switch;
    /// <summary>
    /// Reports free whenever HaveAttachment could not be resolved.
    /// </summary>
    private bool Occupied(int index) => Have != null && (bool)Have.Invoke(Stand, new object[] { index });

    private static string Translate(string token) => LocalizationManager.Instance.TryTranslate(token);
    public string GetHoverName()
    {
        // Non-admins see no name.
        if (!CorpsePermissions.IsAdmin()) return "";
        var piece = Stand ? Stand.GetComponent<Piece>() : null;
        return Translate(piece ? piece.m_name : "$corpse_desc");
    }
    public string GetHoverText()
    {
        if (!Ready()) return "";
        // Non-admins get the permission module's hover text instead of the controls.
        if (!CorpsePermissions.IsAdmin()) return CorpsePermissions.PlayerHover();
        return $"{GetHoverName()}\n" +
            $"[<color=yellow><b>1-8</b></color>] {Translate("$corpse_attach")}\n" +
            $"[<color=yellow><b>{Translate("$KEY_Use")}</b></color>] {Translate("$corpse_take")}";
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        // HelmetOnly corpses accept only items whose type name is Helmet.
        if (!CorpsePermissions.CanEquip || !Ready() || item == null || (HelmetOnly && item.m_shared.m_itemType.ToString() != "Helmet")) return false;
        try
        {
            var slots = Slots;
            if (slots == null || NativeUse == null || Have == null || Can == null) { Log.LogError("Native ArmorStand slot API missing"); return false; }
            for (int i = 0; i < slots.Count; i++)
            {
                var sw = Control(slots[i]);
                // Takes the first slot that has a switch, is empty and accepts the item.
                if (!sw || Occupied(i) || !(bool)Can.Invoke(Stand, new object[] { slots[i], item })) continue;
                // Back to vanilla on purpose. Native slot 0 (helmet) is fully
                // visible, accepts hats/hoods and receives the blended hair/beard
                // pieces. Do not steal the helmet or show unselected slots.
                bool accepted = (bool)NativeUse.Invoke(Stand, new object[] { sw, user, item });
                if (Corpse01.DebugLogging) Log.LogInfo($"{Stand.name}: attach slot={i}, accepted={accepted}");
                // Returns the native result for that first slot; a rejection does not fall through
                // to later slots.
                return accepted;
            }
            if (Corpse01.DebugLogging) Log.LogInfo($"{Stand.name}: no free compatible equipment slot");
            return false;
        }
        catch (Exception e) { Log.LogError($"Native attach failed: {e.InnerException ?? e}"); return false; }
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Held interactions are ignored, so one press removes at most one item.
        if (!CorpsePermissions.CanInteract || hold || !Ready()) return false;
        try
        {
            var slots = Slots; if (slots == null || Have == null) return false;
            for (int i = 0; i < slots.Count; i++)
            {
                if (HelmetOnly)
                {
                    // Hat+hair removes as a pair; the native helmet slot
                    // hosts the hair, so unrelated equipment stays locked.
                    var types = slots[i].GetType().GetField("m_supportedTypes", Flags)?.GetValue(slots[i]) as System.Collections.IList;
                    // Slots without a readable supported-type list are skipped as well.
                    if (types == null || !types.Cast<object>().Any(t => t.ToString() == "Helmet")) continue;
                }
                var sw = Control(slots[i]);
                if (sw && Occupied(i))
                {
                    // The alternate action is passed through only for admins.
                    bool accepted = sw.Interact(user, false, CorpsePermissions.IsAdmin() && alt);
                    if (Corpse01.DebugLogging) Log.LogInfo($"{Stand.name}: remove slot={i}, accepted={accepted}");
                    return accepted;
                }
            }
        }
        catch (Exception e) { Log.LogError($"Native remove failed: {e.InnerException ?? e}"); }
        // Also reached when nothing is occupied or an exception was logged.
        return false;
    }
}
