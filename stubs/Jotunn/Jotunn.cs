// Stand-in for the Jotunn modding library: its plug-in, prefab, piece, localization and render managers, and their configs.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.0.0")]
    public class Main : BaseUnityPlugin
    {
        /// <summary>
        /// Jotunn's own GUID is com.jotunn.jotunn, so a BepInDependency on that GUID does not find
        /// this stub.
        /// </summary>
        public const string ModGuid = "jotunn";
        /// <summary>Vanilla prefabs are available once the game's prefab scene is up; each new scene fires the event again.</summary>
        private void Update() => PrefabManager.Instance.CheckScene();
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibility : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibility(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { EnforceModOnClients = enforceModOnClients; EnforceSameVersion = enforceSameVersion; }
    }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item;
        public int Amount = 1;
    }

    public class PieceConfig
    {
        public string Name;
        public string Description;
        public string Category;
        public string PieceTable;
        public Sprite Icon;
        public bool AllowedInDungeons;
        public RequirementConfig[] Requirements = Array.Empty<RequirementConfig>();

        /// <summary>Writes the config's values onto the prefab's Piece.</summary>
        internal void Apply(Piece piece)
        {
            if (Name != null) piece.m_name = Name;
            if (Description != null) piece.m_description = Description;
            if (Icon) piece.m_icon = Icon;
            piece.m_allowedInDungeons = AllowedInDungeons;
            // Requirement items are looked up at once, so an item not yet in ObjectDB leaves
            // m_resItem null; Jotunn resolves them later, once the game's items are loaded.
            piece.m_resources = Requirements.Select(r => new Piece.Requirement { m_resItem = ObjectDB.instance?.GetItemPrefab(r.Item)?.GetComponent<ItemDrop>(), m_amount = r.Amount }).ToArray();
            if (!string.IsNullOrEmpty(Category)) piece.m_category = PieceManager.Instance.AddPieceCategory(Category);
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
        /// <summary>
        /// FixReference is stored but never acted on here; Jotunn uses it to swap the prefab's mock
        /// references for the real game objects.
        /// </summary>
        public bool FixReference { get; }

        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            FixReference = fixReference;
            Piece = piecePrefab ? piecePrefab.GetComponent<Piece>() : null;
            PieceTable = pieceConfig.PieceTable;
            if (Piece) pieceConfig.Apply(Piece);
        }
    }

    public class CustomLocalization
    {
        /// <summary>Adds the words to the game's texts for that language.</summary>
        public void AddTranslation(string language, Dictionary<string, string> words)
        {
            // Words are written into the game's localization at once; Jotunn stores them and
            // applies them whenever the game loads the matching language.
            foreach (var word in words) Localization.instance.AddWord(language, word.Key, word.Value);
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        readonly Dictionary<string, GameObject> custom = new Dictionary<string, GameObject>();
        GameObject container;
        ZNetScene scene;

        internal void CheckScene()
        {
            if (!ZNetScene.instance || ZNetScene.instance == scene) return;
            scene = ZNetScene.instance;
            OnVanillaPrefabsAvailable?.Invoke();
        }

        /// <summary>A prefab made by this library, else one of the game's prefabs or items.</summary>
        public GameObject GetPrefab(string name)
        {
            if (custom.TryGetValue(name, out GameObject prefab) && prefab) return prefab;
            if (ZNetScene.instance && ZNetScene.instance.GetPrefab(name) is GameObject scenePrefab && scenePrefab) return scenePrefab;
            return ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        }

        /// <summary>Copies the base prefab under an inactive container, so the copy never wakes up.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (!container) { container = new GameObject("JotunnPrefabs"); container.SetActive(false); }
            GameObject clone = UnityEngine.Object.Instantiate(baseObject, container.transform);
            clone.name = name;
            custom[name] = clone;
            return clone;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        readonly Dictionary<string, Piece.PieceCategory> categories = new Dictionary<string, Piece.PieceCategory>();

        /// <summary>A category by name: a vanilla one, or a new one shown with the text jotunn_cat_&lt;name in lower case&gt;.</summary>
        public Piece.PieceCategory AddPieceCategory(string name)
        {
            if (Enum.TryParse(name, out Piece.PieceCategory vanilla) && Enum.IsDefined(typeof(Piece.PieceCategory), vanilla)) return vanilla;
            if (!categories.TryGetValue(name, out Piece.PieceCategory category))
            {
                category = (Piece.PieceCategory)(Enum.GetValues(typeof(Piece.PieceCategory)).Cast<int>().Max() + 1 + categories.Count);
                categories[name] = category;
            }
            Piece.CategoryLabels[category] = "$jotunn_cat_" + name.ToLowerInvariant();
            return category;
        }

        /// <summary>Puts the piece into its table and the game's prefab list; false on a duplicate or a prefab without a Piece.</summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            // Without a ZNetScene the piece is refused with false; Jotunn accepts pieces added
            // before the game's prefabs exist and registers them when they load.
            if (customPiece?.PiecePrefab == null || !customPiece.Piece || !ZNetScene.instance) return false;
            GameObject prefab = customPiece.PiecePrefab;
            if (ZNetScene.instance.GetPrefab(prefab.name)) return false;
            PieceTable table = ObjectDB.instance?.GetItemPrefab(customPiece.PieceTable)?.GetComponentInChildren<PieceTable>(true);
            if (!table) return false;
            table.m_pieces.Add(prefab);
            ZNetScene.instance.m_prefabs.Add(prefab);
            return true;
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        readonly CustomLocalization localization = new CustomLocalization();
        public CustomLocalization GetLocalization() => localization;
        /// <summary>The text of a $token in the game's current language.</summary>
        public string TryTranslate(string word) => Localization.instance.Localize(word);
    }

    /// <summary>A plain renderer stand-in: no image is drawn, each request gets a blank sprite of its own.</summary>
    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(30f, 45f, 0f);
        readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();

        public class RenderRequest
        {
            public GameObject Target { get; }
            public Quaternion Rotation = Quaternion.identity;
            public bool UseCache;
            public BepInPlugin TargetPlugin;
            public int Width = 128, Height = 128;
            public RenderRequest(GameObject target) { Target = target; }
        }

        public Sprite Render(RenderRequest request)
        {
            if (!request.Target) return null;
            string key = request.TargetPlugin?.GUID + "/" + request.Target.name;
            if (request.UseCache && cache.TryGetValue(key, out Sprite cached) && cached) return cached;
            var texture = new Texture2D(request.Width, request.Height) { name = request.Target.name };
            var sprite = Sprite.Create(texture, new Rect(0, 0, request.Width, request.Height), new Vector2(0.5f, 0.5f));
            sprite.name = request.Target.name;
            if (request.UseCache) cache[key] = sprite;
            return sprite;
        }
    }
}
