/*
 * Registers a set of posed body pieces for the build hammer. Each piece is cloned from the game's
 * armor stand prefab and given a static, baked copy of the player model. Awake binds config,
 * installs Harmony patches and translations, then subscribes Register to the vanilla-prefab event.
 * Register builds one piece per retained pose: pose 6 goes through RegisterStatic, and the rest go
 * through RegisterSingle and BuildVisual. BuildVisual copies the player rig, poses it, fits limbs
 * to the floor, bakes the meshes and adds interaction boxes. The static patch methods then find
 * CorpseInteraction, CorpseHelmetMount and CorpseGroom on those stands to limit attachments,
 * realign helmets and skip visual updates on headless hosts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Utils;
using Jotunn.Managers;
using Jotunn.Entities;
using Jotunn.Configs;

namespace Props_Corpses
{
    /// <summary>
    /// Every connecting peer must have this plugin at a matching patch version, and the plugin
    /// loads only after Jotunn.
    /// </summary>
    [BepInPlugin("telledex.corpse01.preview","Props_Corpses","0.9.0")]
    [BepInDependency(Jotunn.Main.ModGuid)][NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod,VersionStrictness.Patch)]
    public sealed class Corpse01 : BaseUnityPlugin
    {
        private const string Category="LootBodies";
        /// <summary>
        /// DebugLogging reads false until Awake binds the entry. ExportBlender is forced false on a
        /// headless host whatever the config says, and it throws if read before exportBlender is
        /// bound.
        /// </summary>
        internal static bool DebugLogging{get{return debugLogging!=null&&debugLogging.Value;}}private Harmony harmony;private ConfigEntry<bool> exportBlender;private bool ExportBlender{get{return !Headless&&exportBlender.Value;}} private static ConfigEntry<bool> debugLogging;
        /// <summary>
        /// Set once in Awake. It decides icon rendering, whether baked renderers are enabled,
        /// whether weapon and eye visuals are added, and whether corpse VisEquipment updates are
        /// skipped.
        /// </summary>
        internal static bool Headless{get;private set;}
        /// <summary>
        /// Each id serves as the prefab suffix, the localization key suffix and the pose index
        /// passed to BuildVisual. Id 6 takes the static registration path. Register compares its
        /// success count against this length (20).
        /// </summary>
        private static readonly int[] RetainedPoses={1,2,3,4,5,6,7,8,9,10,11,12,13,14,15,16,17,18,19,20};
        /// <summary>
        /// Dedicated log sources for the static Harmony callbacks, which cannot reach the instance
        /// Logger.
        /// </summary>
        private static readonly BepInEx.Logging.ManualLogSource HelmetLog=BepInEx.Logging.Logger.CreateLogSource("Corpse Helmet");
        private static readonly BepInEx.Logging.ManualLogSource StandLog=BepInEx.Logging.Logger.CreateLogSource("Corpse ArmorStand");
        /// <summary>
        /// Counts pieces added by the current Register run. It is reset at the start of each run
        /// and compared against RetainedPoses.Length at the end.
        /// </summary>
        private int registeredCount;
        /// <summary>
        /// Passed as a delegate into helpers so that their diagnostics obey the DebugLogging
        /// setting.
        /// </summary>
        private void DebugInfo(string message){if(DebugLogging)Logger.LogInfo(message);}
        /// <summary>
        /// Order matters: the config entries must be bound before ExportBlender is evaluated for
        /// PoseBridge. Patches and translations must be in place before Register can run from the
        /// prefab event.
        /// </summary>
        private void Awake()
        {
            // A Null graphics device means no renderer is present, as on a dedicated server.
            Headless=SystemInfo.graphicsDeviceType==UnityEngine.Rendering.GraphicsDeviceType.Null;
            debugLogging=Config.Bind("Logging","DebugLogging",false,"Write detailed body, weapon, appearance and equipment diagnostics.");
            exportBlender=Config.Bind("Blender","ExportRigsOnStartup",false,"Enable only when refreshing Blender assets from Valheim. Overrides the obsolete ExportRigs setting.");
            Logger.LogInfo("Props_Corpses 0.9.0 loaded.");
            // ExportBlender is read here, so exportBlender must already be bound on the line above
            // or the property would dereference null.
            PoseBridge.Initialize(ExportBlender,DebugInfo,delegate(string m){Logger.LogWarning(m);});
            harmony=new Harmony("telledex.corpse01.armorstand");
            CorpsePermissions.Bind(Config);
            // All three installers receive this Harmony instance. OnDestroy unpatches by its id.
            CorpsePermissions.Install(harmony,DebugInfo,delegate(string m){Logger.LogWarning(m);});CorpseAdminBuild.Install(harmony,DebugInfo,delegate(string m){Logger.LogWarning(m);});CorpseServerGuard.Install(harmony,DebugInfo,delegate(string m){Logger.LogWarning(m);});
            // Only the parameterless UpdateVisuals overload is patched, as a prefix that can skip
            // it.
            MethodInfo visual=AccessTools.Method(typeof(VisEquipment),"UpdateVisuals",Type.EmptyTypes,null);
            // If the method is missing, the guard is absent and headless hosts run the normal
            // visual update for corpses.
            if(visual!=null)harmony.Patch(visual,new HarmonyMethod(typeof(Corpse01).GetMethod("UpdateServerVisuals",BindingFlags.Static|BindingFlags.NonPublic)));
            else Logger.LogWarning("Headless equipment visual guard unavailable: VisEquipment.UpdateVisuals missing");
            HarmonyMethod standVisual=new HarmonyMethod(typeof(Corpse01).GetMethod("StandVisualChanged",BindingFlags.Static|BindingFlags.NonPublic));
            // Adds a postfix to every overload named SetVisualItem. A failure on one overload is
            // logged and the remaining overloads are still patched.
            foreach(MethodInfo m in typeof(ArmorStand).GetMethods(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic).Where(delegate(MethodInfo m){return m.Name=="SetVisualItem";}))
            {
                try{harmony.Patch(m,null,standVisual);}catch(Exception ex){Logger.LogWarning("ArmorStand visual hook: "+ex.Message);}
            }
            HarmonyMethod alignHelmet=new HarmonyMethod(typeof(Corpse01).GetMethod("AlignStaticHelmet",BindingFlags.Static|BindingFlags.NonPublic));
            // Adds a prefix to every SetHelmetEquipped overload so that the static body's helmet
            // joint is set before the original runs.
            foreach(MethodInfo m in typeof(VisEquipment).GetMethods(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic).Where(delegate(MethodInfo m){return m.Name=="SetHelmetEquipped";}))
            {
                try{harmony.Patch(m,alignHelmet);}catch(Exception ex){Logger.LogWarning("Helmet alignment hook: "+ex.Message);}
            }
            // Picks the first CanAttach that returns bool and takes two parameters, the second an
            // ItemData. The first parameter's type is not named, so the prefix takes it as object
            // (__0) and reads its slot fields by reflection.
            MethodInfo canAttach=typeof(ArmorStand).GetMethods(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic).FirstOrDefault(delegate(MethodInfo m){return m.Name=="CanAttach" && m.ReturnType==typeof(bool) && m.GetParameters().Length==2 && m.GetParameters()[1].ParameterType==typeof(ItemDrop.ItemData);});
            if(canAttach!=null)
            {
                try{harmony.Patch(canAttach,new HarmonyMethod(typeof(Corpse01).GetMethod("RestrictStaticEquipment",BindingFlags.Static|BindingFlags.NonPublic)));}
                catch(Exception ex){Logger.LogWarning("Helmet restriction hook: "+ex);}
            }
            Jotunn.Entities.CustomLocalization localization=LocalizationManager.Instance.GetLocalization();
            Dictionary<string,string> en=new Dictionary<string,string>{{"jotunn_cat_lootbodies","Loot bodies"},{"corpse_desc","Decorative body"},{"corpse_attach","Attach equipment"},{"corpse_take","Remove equipment"},{"corpse_search","Search"}};
            Dictionary<string,string> ru=new Dictionary<string,string>{{"jotunn_cat_lootbodies","Лут-тела"},{"corpse_desc","Декоративное тело"},{"corpse_attach","Прикрепить снаряжение"},{"corpse_take","Снять снаряжение"},{"corpse_search","Обыскать"}};
            // Adds one display name per retained pose, keyed corpse_body_N to match the
            // $corpse_body_N names used at registration.
            foreach(int p in RetainedPoses){en["corpse_body_"+p]="prop boby "+p;ru["corpse_body_"+p]="Тело "+p;}
            // Register is subscribed last and removes itself only after a run that does not throw.
            localization.AddTranslation("English",en);localization.AddTranslation("Russian",ru);PrefabManager.OnVanillaPrefabsAvailable+=Register;
        }
        /// <summary>
        /// Removes the prefab handler and every patch owned by this Harmony id.
        /// </summary>
        private void OnDestroy(){PrefabManager.OnVanillaPrefabsAvailable-=Register;if(harmony!=null)harmony.UnpatchAll(harmony.Id);}
        /// <summary>
        /// Harmony prefix on ArmorStand.CanAttach. Returning true lets the original decide;
        /// returning false with __result=false rejects the item outright. It only acts on stands
        /// whose CorpseInteraction has HelmetOnly set, which RegisterStatic does. Example: a sword
        /// offered to that body is rejected, while a helmet offered to a slot named Helmet, or to
        /// one listing Helmet in m_supportedTypes, passes on to the original check. A null item is
        /// always rejected on such a body.
        /// </summary>
        private static bool RestrictStaticEquipment(ArmorStand __instance,object __0,ItemDrop.ItemData __1,ref bool __result)
        {
            CorpseInteraction body=__instance.GetComponent<CorpseInteraction>();
            // Stands without CorpseInteraction on the same object, or without HelmetOnly, keep the
            // game's normal attach rules.
            if(!body||!body.HelmetOnly)return true;
            // Slot fields are read by name because the slot type is only known at run time. Enum
            // values are compared through their ToString text.
            IList supported=ReadField(__0,"m_supportedTypes") as IList;
            if(__1!=null&&__1.m_shared.m_itemType.ToString()=="Helmet"&&(string.Equals(Convert.ToString(ReadField(__0,"m_slot")),"Helmet",StringComparison.OrdinalIgnoreCase)||(supported!=null&&supported.Cast<object>().Any(delegate(object t){return t.ToString()=="Helmet";}))))return true;
            __result=false;return false;
        }
        /// <summary>
        /// Harmony prefix on SetHelmetEquipped. It acts only for the VisEquipment that a
        /// CorpseHelmetMount above it owns. It realigns the mount, then points m_helmet at
        /// mount.Joint before the original method runs. Exceptions are logged rather than thrown,
        /// so the original still runs.
        /// </summary>
        private static void AlignStaticHelmet(VisEquipment __instance)
        {
            CorpseHelmetMount mount=__instance.GetComponentInParent<CorpseHelmetMount>();
            if(!mount||mount.Visual!=__instance)return;
            try{mount.Align();SetField(__instance,"m_helmet",mount.Joint);}catch(Exception ex){HelmetLog.LogWarning(ex);}
        }
        /// <summary>
        /// Postfix after any SetVisualItem call. It realigns a helmet mount on the stand itself,
        /// then asks the CorpseGroom above it to sync the body, then runs the static groom sync.
        /// Each step is guarded separately so that one failure does not stop the next or reach the
        /// game's caller.
        /// </summary>
        private static void StandVisualChanged(ArmorStand __instance)
        {
            CorpseHelmetMount mount=__instance.GetComponent<CorpseHelmetMount>();
            if(mount)mount.Align();
            CorpseGroom body=__instance.GetComponentInParent<CorpseGroom>();
            if(body)try{body.SyncBody();}catch(Exception ex){StandLog.LogWarning(ex);}
            try{CorpseGroom.SyncGroom(__instance);}catch(Exception ex){StandLog.LogWarning("Groom sync: "+ex);}
        }
        /// <summary>
        /// Prefix: returns false, which skips UpdateVisuals, only when the host is headless and the
        /// VisEquipment belongs to a corpse. Clients with graphics always run it.
        /// </summary>
        private static bool UpdateServerVisuals(VisEquipment __instance){return !Headless||!CorpsePermissions.IsCorpse(__instance);}
        /// <summary>
        /// Searches instance fields of any visibility. As with Type.GetField, private fields
        /// declared on base classes are not found.
        /// </summary>
        private static FieldInfo Field(Type type,string name){return type.GetField(name,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic);}
        /// <summary>
        /// Returns null for a null instance or a missing field instead of throwing.
        /// </summary>
        private static object ReadField(object instance,string name){return instance==null?null:Field(instance.GetType(),name)?.GetValue(instance);}
        /// <summary>
        /// Walks up from t to root and fails if any node on the way, t included, is locally
        /// inactive. It also fails when t is not under root, because the walk then ends at null
        /// rather than at root. Root's own active flag is not checked.
        /// </summary>
        private static bool Visible(Transform t,Transform root){while(t&&t!=root){if(!t.gameObject.activeSelf)return false;t=t.parent;}return t==root;}
        /// <summary>
        /// True when the node, or any ancestor below root, has a name starting with Hair or Beard,
        /// ignoring case. BuildVisual uses this to leave groom meshes out of the copied body.
        /// </summary>
        private static bool IsGroomVisual(Transform node,Transform root)
        {
            for(;node&&node!=root;node=node.parent){string n=node.name;if(n.StartsWith("Hair",StringComparison.OrdinalIgnoreCase)||n.StartsWith("Beard",StringComparison.OrdinalIgnoreCase))return true;}return false;
        }
        /// <summary>
        /// Silently does nothing for a null object, a missing field, or a value that is not an
        /// instance of the field type. Because IsInstanceOfType(null) is false, it can never assign
        /// null, which is why m_craftingStation is cleared through FieldInfo directly.
        /// </summary>
        private static void SetField(object o,string name,object value)
        {if(o==null)return;FieldInfo f=o.GetType().GetField(name,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic);if(f!=null&&f.FieldType.IsInstanceOfType(value))f.SetValue(o,value);}
        /// <summary>
        /// Renders the hammer icon for a piece and returns fallback on a headless host or on any
        /// failure. It builds a temporary object holding plain MeshRenderer copies of every
        /// visible, enabled mesh under root, placed at its root-relative transform. It then asks
        /// Jotunn's RenderManager for an isometric, cached sprite and destroys the temporary object
        /// in every case.
        /// </summary>
        private Sprite Icon(GameObject root,int pose,Sprite fallback)
        {
            if(Headless)return fallback;
            GameObject instance=null;
            try
            {
                // The fingerprint is a SHA-256 over the pose's embedded resources, concatenated.
                // It takes the first 8 bytes as 16 hex characters, so changed resource content
                // yields a differently named preview object. Pose 6 hashes its mesh resource; the
                // other poses hash their pose and weapon resources. A missing resource contributes
                // no bytes.
                string fingerprint;using(System.Security.Cryptography.SHA256 hash=System.Security.Cryptography.SHA256.Create())using(MemoryStream buffer=new MemoryStream())
                {Assembly a=typeof(Corpse01).Assembly;foreach(string name in pose==6?new[]{"Corpse01.Meshes.body_6.mesh.gz"}:new[]{"Corpse01.Poses.body_"+pose+".pose","Corpse01.Poses.body_"+pose+"_weapons.wpt"}){using(Stream s=a.GetManifestResourceStream(name))if(s!=null)s.CopyTo(buffer);}fingerprint=BitConverter.ToString(hash.ComputeHash(buffer.ToArray()),0,8).Replace("-","");}
                // Only MeshRenderers are copied, so skinned renderers never appear in the icon.
                // BuildVisual's baked meshes qualify, but the stand's own renderers were disabled
                // earlier and are skipped below.
                instance=new GameObject("Corpse01_Preview_"+pose+"_"+fingerprint);foreach(MeshRenderer r in root.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if(!r.enabled||r.forceRenderingOff||!Visible(r.transform,root.transform))continue;
                    MeshFilter f=r.GetComponent<MeshFilter>();if(!f||!f.sharedMesh)continue;
                    // m maps renderer space into root space. Its translation, rotation and lossy
                    // scale are applied as local values under the preview root, and SetParent with
                    // false keeps those values local.
                    Matrix4x4 m=root.transform.worldToLocalMatrix*r.transform.localToWorldMatrix;GameObject g=new GameObject("PreviewMesh");g.transform.SetParent(instance.transform,false);g.transform.localPosition=m.MultiplyPoint3x4(Vector3.zero);g.transform.localRotation=m.rotation;g.transform.localScale=m.lossyScale;g.AddComponent<MeshFilter>().sharedMesh=f.sharedMesh;MeshRenderer c=g.AddComponent<MeshRenderer>();CorpseStaticMeshes.CopyPreview(r,c);
                }
                // Turns an all-hidden body into the fallback icon instead of an empty render.
                if(instance.transform.childCount==0)throw new Exception("No visible mesh for icon");
                RenderManager.RenderRequest request=new RenderManager.RenderRequest(instance){Rotation=RenderManager.IsometricRotation,UseCache=true,TargetPlugin=Info.Metadata};
                Sprite sprite=RenderManager.Instance.Render(request);if(!sprite)throw new Exception("RenderManager returned no sprite");return sprite;
            }
            catch(Exception e){Logger.LogWarning("Body "+pose+" icon: "+e.Message);return fallback;}
            finally{if(instance)DestroyImmediate(instance);}
        }
        /// <summary>
        /// Handler for Jotunn's vanilla-prefab event. The player prefab is looked up through Jotunn
        /// first, then among all loaded GameObjects named Player that carry a Player component. If
        /// either prefab is missing, the whole run fails with an error. The handler then stays
        /// subscribed, because the unsubscribe line is only reached without an exception.
        /// </summary>
        private void Register()
        {
            try
            {
                GameObject source=PrefabManager.Instance.GetPrefab("Player");
                if(!source)source=Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(delegate(GameObject g){return g.name=="Player"&&g.GetComponent("Player");});
                if(!source)throw new Exception("Vanilla Player prefab not found");
                GameObject standSource=PrefabManager.Instance.GetPrefab("ArmorStand");
                if(!standSource || !standSource.GetComponentInChildren<ArmorStand>(true))throw new Exception("Vanilla ArmorStand prefab not found");
                // The weapon library export runs before any body is built and only when
                // ExportBlender is true.
                if(ExportBlender)WeaponVisuals.ExportLibrary(DebugInfo,delegate(string m){Logger.LogWarning(m);});
                registeredCount=0;
                // Per-body errors are caught inside RegisterStatic and RegisterSingle, so one bad
                // pose does not stop the rest. registeredCount then counts only the successes.
                foreach(int id in RetainedPoses)
                {
                    if(id==6)RegisterStatic(source,standSource,id);
                    else RegisterSingle(source,standSource,"prop_boby_"+id,"$corpse_body_"+id,"$corpse_desc",id);
                }
                // Example: if one pose throws, the log reads Registered 19/20 as a warning.
                if(registeredCount==RetainedPoses.Length)Logger.LogInfo("Registered "+registeredCount+"/"+RetainedPoses.Length+" bodies.");
                else Logger.LogWarning("Registered "+registeredCount+"/"+RetainedPoses.Length+" bodies. See registration errors above.");
                PrefabManager.OnVanillaPrefabsAvailable-=Register;
            }
            catch(Exception e){Logger.LogError("Corpse registration failed: "+e);PoseBridge.Status("Registration failed: "+e);}
        }
        /// <summary>
        /// Builds the pose 6 piece. It clones the armor stand, hides the stand's own renderers,
        /// colliders and Animators, and adds a CorpseInteraction with HelmetOnly so that
        /// RestrictStaticEquipment limits it to helmets. StaticBodies.AddVisual supplies the body
        /// and the head transform used for the helmet mount. Helmet setup has its own try, so a
        /// failure there still registers the piece. Any other failure destroys the clone.
        /// </summary>
        private void RegisterStatic(GameObject source,GameObject standSource,int id)
        {
            GameObject root=null;
            try
            {
                root=PrefabManager.Instance.CreateClonedPrefab("prop_boby_"+id,standSource);
                if(!root)throw new Exception("Cannot clone armor stand");
                // Resets scale so the baked visual and interaction sizes are in plain game units.
                root.transform.localScale=Vector3.one;
                ArmorStand stand=root.GetComponent<ArmorStand>();
                if(!stand)throw new Exception("Missing ArmorStand");
                VisEquipment targetVis=ReadField(stand,"m_visEquipment") as VisEquipment;
                if(!targetVis)targetVis=root.GetComponentInChildren<VisEquipment>(true);if(!targetVis)throw new Exception("Missing VisEquipment");
                // Runs before AddVisual, so the body visual added afterwards is not hidden by this
                // loop.
                foreach(Renderer r in root.GetComponentsInChildren<Renderer>(true)){r.enabled=false;r.forceRenderingOff=true;}
                foreach(Collider c in root.GetComponentsInChildren<Collider>(true))c.enabled=false;
                // Animators are matched by type name and disabled so that they cannot drive the
                // stand's rig.
                foreach(Behaviour b in root.GetComponentsInChildren<Behaviour>(true))if(b.GetType().Name=="Animator")b.enabled=false;
                SetField(stand,"m_name","$corpse_body_"+id);SetField(stand,"m_visEquipment",targetVis);
                CorpseInteraction interaction=root.AddComponent<CorpseInteraction>();interaction.Stand=stand;interaction.HelmetOnly=true;
                Transform helmetMount=StaticBodies.AddVisual(source,root,id,ExportBlender,DebugInfo,delegate(string m){Logger.LogWarning(m);});
                try
                {
                    // The donor's native helmet point and its Head bone are taken from the
                    // player's main body skin: the one with the most bones that includes Hips and
                    // LeftUpLeg.
                    VisEquipment donorVis=source.GetComponentInChildren<VisEquipment>(true);
                    Transform nativeHelmet=ReadField(donorVis,"m_helmet") as Transform;
                    SkinnedMeshRenderer helmetSkin=
                        source.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                            .Where(delegate(SkinnedMeshRenderer r){return r.sharedMesh && r.bones.Any(delegate(Transform t){return t && t.name=="Hips";}) && r.bones.Any(delegate(Transform t){return t && t.name=="LeftUpLeg";});})
                            .OrderByDescending(delegate(SkinnedMeshRenderer r){return r.bones.Length;})
                            .FirstOrDefault();
                    Transform helmetHead=helmetSkin?helmetSkin.bones.FirstOrDefault(delegate(Transform t){return t&&t.name=="Head";}):null;
                    Transform currentHelmet=ReadField(targetVis,"m_helmet") as Transform;
                    SkinnedMeshRenderer currentSkin=ReadField(targetVis,"m_bodyModel") as SkinnedMeshRenderer;
                    Transform currentHead=currentSkin?currentSkin.bones.FirstOrDefault(delegate(Transform t){return t&&t.name=="Head";}):null;
                    // If the stand's body model has no Head bone, any transform named Head
                    // anywhere in the clone is used.
                    if(!currentHead)currentHead=root.GetComponentsInChildren<Transform>(true).FirstOrDefault(delegate(Transform t){return t.name=="Head";});
                    CorpseHelmetMount mount=root.AddComponent<CorpseHelmetMount>();
                    mount.Visual=targetVis;mount.Head=helmetMount;mount.NativeHead=currentHead;mount.Driver=currentSkin;
                    // When the stand has no helmet attach point, an empty one is created under the
                    // baked head so that m_helmet always has a target.
                    if(!currentHelmet){currentHelmet=new GameObject("HelmetMount").transform;currentHelmet.SetParent(helmetMount,false);}
                    mount.Joint=currentHelmet;
                    if(nativeHelmet&&helmetHead)
                    {
                        // Offset and Rotation express the native helmet's position and rotation in
                        // the donor head's local frame. They are measured once on the player
                        // prefab and stored on the mount for Align.
                        mount.Offset=Quaternion.Inverse(helmetHead.rotation)*(nativeHelmet.position-helmetHead.position);
                        mount.Rotation=Quaternion.Inverse(helmetHead.rotation)*nativeHelmet.rotation;
                    }
                    else Logger.LogWarning("Body 6: using exported head joint without native offset");
                    mount.Align();
                    SetField(targetVis,"m_helmet",currentHelmet);
                    // Read back because SetField silently skips a write it cannot make.
                    if((ReadField(targetVis,"m_helmet") as Transform)!=currentHelmet)throw new Exception("Helmet mount binding failed");
                    PoseBridge.Status("Body 6: baked head="+helmetMount.localPosition+", helmet="+root.transform.InverseTransformPoint(currentHelmet.position)+", native head="+(currentHead?currentHead.name:"none"));
                    // Counts slots that accept helmets, by slot name or supported types. The
                    // Switch on every other slot is disabled. If no slot accepts helmets, the
                    // error is caught by the helmet handler below and the piece is still
                    // registered.
                    IList slots=ReadField(stand,"m_slots") as IList;
                    if(slots==null)throw new Exception("ArmorStand slots unavailable");
                    int compatible=0;
                    foreach(object slot in slots)
                    {
                        IList supported=ReadField(slot,"m_supportedTypes") as IList;
                        if(string.Equals(Convert.ToString(ReadField(slot,"m_slot")),"Helmet",StringComparison.OrdinalIgnoreCase) || (supported!=null && supported.Cast<object>().Any(delegate(object t){return t.ToString()=="Helmet";}))){compatible++;continue;}
                        Switch visual=ReadField(slot,"m_switch") as Switch;if(visual)visual.enabled=false;
                    }
                    if(compatible==0)throw new Exception("No native helmet slot identified");
                    DebugInfo("Static body "+id+": helmet mount configured; compatible slots="+compatible);
                }
                catch(Exception helmetException){Logger.LogWarning("Static body "+id+": helmet setup failed; continuing piece registration: "+helmetException);PoseBridge.Status("Static body "+id+": helmet setup failed; continuing piece registration: "+helmetException);}
                // Both registration paths mark the ZNetView persistent and require it, because
                // pieces without one cannot be stored.
                if(!root.GetComponent<ZNetView>())throw new Exception("ArmorStand network view missing");
                SetField(root.GetComponent<ZNetView>(),"m_persistent",true);
                Piece pieceComponent=root.GetComponent<Piece>();
                if(!pieceComponent)throw new Exception("ArmorStand piece missing");
                // Cleared through the FieldInfo because SetField refuses null values.
                FieldInfo stationField=Field(typeof(Piece),"m_craftingStation");if(stationField!=null)stationField.SetValue(pieceComponent,null);
                // No build cost, removable, and free of ground or water placement limits.
                // CorpseAdminBuild.RelaxPiece then applies its own adjustments.
                SetField(pieceComponent,"m_resources",Array.Empty<Piece.Requirement>());SetField(pieceComponent,"m_canBeRemoved",true);SetField(pieceComponent,"m_groundPiece",false);SetField(pieceComponent,"m_groundOnly",false);SetField(pieceComponent,"m_noInWater",false);CorpseAdminBuild.RelaxPiece(pieceComponent);
                // The stand's own m_icon is the fallback when the preview render fails or the host
                // is headless.
                PieceConfig config=new PieceConfig{Name="$corpse_body_"+id,Description="$corpse_desc",Category=Category,PieceTable="Hammer",Icon=Icon(root,id,ReadField(pieceComponent,"m_icon") as Sprite),AllowedInDungeons=true,Requirements=Array.Empty<RequirementConfig>()};
                // A rejected piece throws so that the catch destroys the clone and registeredCount
                // is not increased.
                if(!PieceManager.Instance.AddPiece(new CustomPiece(root,false,config)))throw new Exception("Jotunn rejected static body");
                registeredCount++;DebugInfo("Static body "+id+": piece registered; no primitive cube");PoseBridge.Status("Static body "+id+": piece registered");
            }
            catch(Exception e){Logger.LogError("Static body "+id+": "+e);PoseBridge.Status("Static body "+id+": "+e);if(root)DestroyImmediate(root);}
        }
        /// <summary>
        /// Builds one posed body piece on a cloned armor stand. The ArmorStand must sit on the
        /// root, because the CanAttach and visual patches call GetComponent on the stand to find
        /// CorpseInteraction and CorpseHelmetMount there. The CorpseGroom added here receives the
        /// helmet mount from BuildVisual, and receives the skinned driver and baked body during the
        /// bake step.
        /// </summary>
        private void RegisterSingle(GameObject source,GameObject standSource,string prefabName,string locName,string locDesc,int poseIndex)
        {
            GameObject root=null;
            try
            {
                root=PrefabManager.Instance.CreateClonedPrefab(prefabName,standSource);root.transform.localScale=Vector3.one;
                ArmorStand stand=root.GetComponentInChildren<ArmorStand>(true);
                // GetComponentInChildren also finds a stand on a child, so this explicitly rejects
                // that case.
                if(!stand||stand.gameObject!=root)throw new Exception("ArmorStand component must be on the piece root");
                VisEquipment targetVis=ReadField(stand,"m_visEquipment") as VisEquipment;
                if(!targetVis)targetVis=root.GetComponentInChildren<VisEquipment>(true);if(!targetVis)throw new Exception("ArmorStand VisEquipment missing");
                foreach(Renderer r in root.GetComponentsInChildren<Renderer>(true)){r.enabled=false;r.forceRenderingOff=true;}
                foreach(Collider c in root.GetComponentsInChildren<Collider>(true))c.enabled=false;
                // Same hiding as in RegisterStatic: the stand's native visuals must not show
                // through the baked body.
                foreach(Behaviour b in root.GetComponentsInChildren<Behaviour>(true)) if(b.GetType().Name=="Animator") b.enabled=false;
                SetField(stand,"m_name",locName);SetField(stand,"m_visEquipment",targetVis);
                CorpseGroom appearance=root.AddComponent<CorpseGroom>();appearance.Visual=targetVis;
                // BuildVisual fills appearance.Driver and appearance.BakedBody and returns the
                // helmet attach transform stored as Mount.
                appearance.Mount=BuildVisual(source,root,poseIndex,targetVis,appearance);
                // HelmetOnly stays false here, so the restriction prefix leaves these stands to
                // the game's normal rules.
                root.AddComponent<CorpseInteraction>().Stand=stand;
                if(!root.GetComponent<ZNetView>())throw new Exception("ArmorStand network view missing");
                SetField(root.GetComponent<ZNetView>(),"m_persistent",true);
                Piece pieceComponent=root.GetComponent<Piece>();
                if(!pieceComponent)throw new Exception("ArmorStand piece missing");
                FieldInfo stationField=Field(typeof(Piece),"m_craftingStation");if(stationField!=null)stationField.SetValue(pieceComponent,null);
                SetField(pieceComponent,"m_resources",Array.Empty<Piece.Requirement>());SetField(pieceComponent,"m_canBeRemoved",true);SetField(pieceComponent,"m_groundPiece",false);SetField(pieceComponent,"m_groundOnly",false);SetField(pieceComponent,"m_noInWater",false);CorpseAdminBuild.RelaxPiece(pieceComponent);
                // The icon is rendered after BuildVisual, so it shows the baked posed body rather
                // than the hidden stand.
                PieceConfig config=new PieceConfig{Name=locName,Description=locDesc,Category=Category,PieceTable="Hammer",Icon=Icon(root,poseIndex,ReadField(pieceComponent,"m_icon") as Sprite),AllowedInDungeons=true,Requirements=Array.Empty<RequirementConfig>()};
                if(!PieceManager.Instance.AddPiece(new CustomPiece(root,false,config)))throw new Exception("Jotunn rejected custom body piece");
                registeredCount++;DebugInfo("Registered "+prefabName+" in LootBodies hammer category with native ArmorStand.");
            }
            catch(Exception e){Logger.LogError("Corpse registration failed for "+prefabName+": "+e);PoseBridge.Status("Registration failed for "+prefabName+": "+e);if(root)DestroyImmediate(root);}
        }
        /// <summary>
        /// Returns a new mesh holding the renderer's current deformed shape, expressed in frame
        /// space. A readable mesh is skinned on the CPU: blend shapes are applied at their current
        /// weights, then each vertex gets linear blend skinning over up to four bones, with weights
        /// renormalized. A non-readable mesh goes through BakeMesh instead. It throws on mismatched
        /// weight or bone arrays, a missing bone, or a vertex with no positive weight.
        /// </summary>
        private static Mesh SkinToLocal(SkinnedMeshRenderer skin,Transform frame)
        {
            Mesh source=skin.sharedMesh;
            // Non-readable path: BakeMesh output is in the renderer's local space with scale
            // included. toFrame moves it into frame space. Normals use the inverse transpose so
            // that they stay perpendicular under non-uniform scale. Tangents keep their w sign.
            if(!source.isReadable){Mesh baked=new Mesh();skin.updateWhenOffscreen=true;skin.BakeMesh(baked,true);Matrix4x4 toFrame=frame.worldToLocalMatrix*skin.transform.localToWorldMatrix;Vector3[] bakedVertices=baked.vertices,bakedNormals=baked.normals;Vector4[] bakedTangents=baked.tangents;Matrix4x4 normalMatrix=toFrame.inverse.transpose;for(int i=0;i<bakedVertices.Length;i++)bakedVertices[i]=toFrame.MultiplyPoint3x4(bakedVertices[i]);for(int i=0;i<bakedNormals.Length;i++)bakedNormals[i]=normalMatrix.MultiplyVector(bakedNormals[i]).normalized;for(int i=0;i<bakedTangents.Length;i++){Vector3 tangent=toFrame.MultiplyVector(new Vector3(bakedTangents[i].x,bakedTangents[i].y,bakedTangents[i].z)).normalized;bakedTangents[i]=new Vector4(tangent.x,tangent.y,tangent.z,bakedTangents[i].w);}baked.vertices=bakedVertices;if(bakedNormals.Length==bakedVertices.Length)baked.normals=bakedNormals;if(bakedTangents.Length==bakedVertices.Length)baked.tangents=bakedTangents;baked.RecalculateBounds();return baked;}
            Vector3[] vertices=source.vertices;Vector3[] normals=source.normals;Vector4[] tangents=source.tangents;BoneWeight[] weights=source.boneWeights;Matrix4x4[] bindposes=source.bindposes;Transform[] bones=skin.bones;
            if(weights.Length!=vertices.Length||bones.Length!=bindposes.Length)throw new Exception("Unsupported body skin weights: "+skin.name);
            for(int s=0;s<source.blendShapeCount;s++)
            {
                // Shapes under 0.001 weight, or with no frames, add nothing.
                float weight=skin.GetBlendShapeWeight(s);int frames=source.GetBlendShapeFrameCount(s);if(Mathf.Abs(weight)<0.001f||frames==0)continue;
                // Only the last frame is used, scaled linearly. Example: current weight 50 with
                // the last frame authored at 100 adds half of that frame's delta. In-between
                // frames are ignored.
                int lastFrame=frames-1;float authoredWeight=source.GetBlendShapeFrameWeight(s,lastFrame);if(Mathf.Abs(authoredWeight)<0.001f)continue;
                Vector3[] v=new Vector3[vertices.Length],n=new Vector3[vertices.Length],t=new Vector3[vertices.Length];
                source.GetBlendShapeFrameVertices(s,lastFrame,v,n,t);float scale=weight/authoredWeight;
                for(int i=0;i<vertices.Length;i++){vertices[i]+=v[i]*scale;if(normals.Length==vertices.Length)normals[i]+=n[i]*scale;}
            }
            Matrix4x4[] matrices=new Matrix4x4[bones.Length],normalMatrices=new Matrix4x4[bones.Length];
            // Each matrix takes a bind-space vertex to frame space: bindpose into bone space, bone
            // to world, world to frame.
            for(int i=0;i<bones.Length;i++){if(!bones[i])throw new Exception("Missing skin bone");matrices[i]=frame.worldToLocalMatrix*bones[i].localToWorldMatrix*bindposes[i];normalMatrices[i]=matrices[i].inverse.transpose;}
            for(int v=0;v<vertices.Length;v++)
            {
                BoneWeight w=weights[v];Vector3 position=vertices[v];Vector3 normal=normals.Length==vertices.Length?normals[v]:Vector3.zero;Vector3 tangent=tangents.Length==vertices.Length?new Vector3(tangents[v].x,tangents[v].y,tangents[v].z):Vector3.zero;
                Vector3 p=Vector3.zero,n2=Vector3.zero,t2=Vector3.zero;float sum=0f;
                // Non-positive weights are skipped. Positions and tangents use the bone matrix,
                // normals use its inverse transpose, and sum collects the weights used.
                void Add(int idx,float value){if(value<=0)return;p+=matrices[idx].MultiplyPoint3x4(position)*value;n2+=normalMatrices[idx].MultiplyVector(normal)*value;t2+=matrices[idx].MultiplyVector(tangent)*value;sum+=value;}
                Add(w.boneIndex0,w.weight0);Add(w.boneIndex1,w.weight1);Add(w.boneIndex2,w.weight2);Add(w.boneIndex3,w.weight3);
                // Dividing by sum renormalizes. Example: weights 0.4 and 0.2 give sum 0.6, and the
                // blended position is divided by 0.6.
                if(sum<0.0001f)throw new Exception("Unweighted vertex in body mesh");
                vertices[v]=p/sum;if(normals.Length==vertices.Length)normals[v]=n2.normalized;if(tangents.Length==vertices.Length){t2=t2.normalized;tangents[v]=new Vector4(t2.x,t2.y,t2.z,tangents[v].w);}
            }
            // Blend shapes are cleared because their current weights are already baked into the
            // vertices. Without source normals, normals are recalculated.
            Mesh result=UnityEngine.Object.Instantiate(source);result.ClearBlendShapes();result.vertices=vertices;if(normals.Length==vertices.Length)result.normals=normals;else result.RecalculateNormals();if(tangents.Length==vertices.Length)result.tangents=tangents;result.RecalculateBounds();return result;
        }
        /// <summary>
        /// Bind-time data of the body skin used for floor contact. contactVertices already include
        /// the current blend shape offsets.
        /// </summary>
        private struct PoseConstraints{public Transform[] contactBones;public Matrix4x4[] bindContact;public BoneWeight[] contactWeights;public Vector3[] contactVertices;}
        /// <summary>
        /// Contact state during fitting. mins indices 0 to 17 follow contactNames, 18 and 19 are
        /// the left and right knee zones, and 20 is the lowest vertex overall, all as heights in
        /// planeFrame (the piece root). floor stays fixed once chosen.
        /// </summary>
        private struct PoseRuntime{public Transform planeFrame;public Matrix4x4[] matricesContact;public float[] mins;public int[] vertexPart;public int[] nearKnee;public float floor;}
        /// <summary>
        /// targets maps a mins index to its desired height above floor. The lists run in parallel,
        /// one entry per adjustable joint: the joint, its hinge axis in parent space, its starting
        /// local rotation, its angle limit in degrees, and its current offset.
        /// </summary>
        private struct FloorFitter{public Dictionary<int,float> targets;public List<Transform> joints;public List<Vector3> axes;public List<Quaternion> initial;public List<float> limits;public List<float> offsets;}
        /// <summary>
        /// Builds the posed, baked body under root and returns the transform the helmet should
        /// follow. It clones the player's visible skinned and mesh renderers onto a copied rig and
        /// resets the rig to bind pose. It poses the rig through PoseBridge, or else through the
        /// built-in directions for poses 1, 2, 3, 4, 9 and 10, and closes the eyes. For built-in
        /// poses other than 9 it searches joint angles so chosen parts touch the floor. It then
        /// bakes every skinned mesh to static geometry, lifts the body onto the ground, and adds
        /// one box collider per body region.
        /// </summary>
        private Transform BuildVisual(GameObject source,GameObject root,int poseIndex,VisEquipment targetVis,CorpseGroom appearance)
        {
            PoseRuntime runtime=default(PoseRuntime);FloorFitter fitter=default(FloorFitter);
            SkinnedMeshRenderer[] original=source.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            // The main body is the skinned renderer with the most bones among those with a mesh
            // and bones named Hips and LeftUpLeg.
            SkinnedMeshRenderer originalBody=original.Where(delegate(SkinnedMeshRenderer s){return s.sharedMesh && s.bones.Any(delegate(Transform b){return b && b.name=="Hips";}) && s.bones.Any(delegate(Transform b){return b && b.name=="LeftUpLeg";});}).OrderByDescending(delegate(SkinnedMeshRenderer s){return s.bones.Length;}).FirstOrDefault();
            if(!originalBody)throw new Exception("Player body skeleton not found");
            // heading is the corpse's starting rotation. D and the pose helpers read it as the
            // body's facing, and long poses replace it below.
            GameObject corpse=new GameObject("BodyVisual");corpse.transform.SetParent(root.transform,false);Quaternion heading=corpse.transform.rotation;
            // The map is seeded with source root to rig, so Clone stops its upward recursion at
            // the rig.
            Transform rig=new GameObject("PlayerRig").transform;rig.SetParent(corpse.transform,false);rig.localScale=source.transform.localScale;Dictionary<Transform,Transform> map=new Dictionary<Transform,Transform>{{source.transform,rig}};
            // Clones a source transform and any missing ancestors, copying local position,
            // rotation and scale. Already-cloned transforms are reused. Anything outside the
            // source hierarchy returns null.
            Transform Clone(Transform src)
            {
                if(!src)return null;if(map.TryGetValue(src,out Transform existing))return existing;
                if(!src.IsChildOf(source.transform))return null;Transform parent=Clone(src.parent);if(!parent)return null;
                Transform copy=new GameObject(src.name).transform;copy.SetParent(parent,false);copy.localPosition=src.localPosition;copy.localRotation=src.localRotation;copy.localScale=src.localScale;map.Add(src,copy);return copy;
            }
            // The main body is always copied. Other skinned renderers are copied only when
            // enabled, visible within the source and not hair or beard.
            foreach(SkinnedMeshRenderer sr in original.Where(delegate(SkinnedMeshRenderer x){return x.sharedMesh && (x==originalBody || (x.enabled && Visible(x.transform,source.transform) && !IsGroomVisual(x.transform,source.transform)));}))
            {
                Transform[] bones=sr.bones.Select(Clone).ToArray();
                // A renderer is skipped if any of its bones lies outside the source, or if its
                // host already received a renderer.
                if(bones.Any(delegate(Transform b){return !b;}))continue;Transform host=Clone(sr.transform);if(!host||host.GetComponent<SkinnedMeshRenderer>())continue;
                SkinnedMeshRenderer newRenderer=host.gameObject.AddComponent<SkinnedMeshRenderer>();
                // Property blocks are copied for the whole renderer and for each material index,
                // so per-renderer color overrides carry over.
                newRenderer.sharedMesh=sr.sharedMesh;newRenderer.sharedMaterials=sr.sharedMaterials;newRenderer.bones=bones;MaterialPropertyBlock rendererBlock=new MaterialPropertyBlock();sr.GetPropertyBlock(rendererBlock);newRenderer.SetPropertyBlock(rendererBlock);for(int material=0;material<sr.sharedMaterials.Length;material++){rendererBlock.Clear();sr.GetPropertyBlock(rendererBlock,material);newRenderer.SetPropertyBlock(rendererBlock,material);}newRenderer.rootBone=Clone(sr.rootBone);newRenderer.localBounds=sr.localBounds;newRenderer.updateWhenOffscreen=false;
                for(int shape=0;shape<sr.sharedMesh.blendShapeCount;shape++)newRenderer.SetBlendShapeWeight(shape,sr.GetBlendShapeWeight(shape));
            }
            Transform hips=originalBody.bones.First(delegate(Transform b){return b && b.name=="Hips";});
            // Static mesh pieces are copied only when they hang under Hips or under the body
            // renderer's parent, and are enabled, visible and not groom meshes.
            foreach(MeshRenderer mr in source.GetComponentsInChildren<MeshRenderer>(true)){if(!mr.enabled||!Visible(mr.transform,source.transform)||IsGroomVisual(mr.transform,source.transform))continue;if(!(mr.transform.IsChildOf(hips)||(originalBody.transform.parent&&mr.transform.IsChildOf(originalBody.transform.parent))))continue;MeshFilter sourceFilter=mr.GetComponent<MeshFilter>();if(!sourceFilter||!sourceFilter.sharedMesh)continue;Transform host=Clone(mr.transform);if(!host||host.GetComponent<MeshFilter>())continue;host.gameObject.AddComponent<MeshFilter>().sharedMesh=sourceFilter.sharedMesh;MeshRenderer copy=host.gameObject.AddComponent<MeshRenderer>();copy.sharedMaterials=mr.sharedMaterials;MaterialPropertyBlock block=new MaterialPropertyBlock();mr.GetPropertyBlock(block);copy.SetPropertyBlock(block);}
            // Name lookup for the body's cloned bones. If two bones share a name, the first one
            // wins.
            Dictionary<string,Transform> clonedBones=originalBody.bones.Where(delegate(Transform b){return b && map.ContainsKey(b);}).GroupBy(delegate(Transform b){return b.name;}).ToDictionary(delegate(IGrouping<string,Transform> g){return g.Key;},delegate(IGrouping<string,Transform> g){return map[g.First()];});
            Transform Bone(string n){return clonedBones.TryGetValue(n,out Transform t)?t:null;}
            // D rotates a normalized direction by heading as it is when called. Because the local
            // function captures the variable, calls made after the long-pose block below use the
            // recomputed heading.
            Vector3 D(float x,float y,float z){return heading*new Vector3(x,y,z).normalized;}
            Vector3 V(float x,float y,float z){return new Vector3(x,y,z);}
            // Rotates bone a in world space so that the direction from a to b points along
            // direction. A missing bone is logged and skipped, and coincident bones are left
            // alone.
            void Aim(string a,string b,Vector3 direction)
            {
                Transform A=Bone(a),B=Bone(b);if(!A||!B){Logger.LogWarning("Pose bone missing: "+a+" / "+b);return;}Vector3 current=B.position-A.position;if(current.sqrMagnitude<0.000001f)return;
                A.rotation=Quaternion.FromToRotation(current,direction)*A.rotation;
            }
            // Resets each cloned bone's local rotation to bind pose. Parent bindpose times child
            // bindpose inverse is the child relative to its parent, and only its rotation is
            // taken. Bones whose parent is not in the skeleton keep their prefab rotation, and
            // positions are not touched.
            Matrix4x4[] matrices=originalBody.sharedMesh.bindposes;Transform[] skeleton=originalBody.bones;
            var skeletonLookup=new Dictionary<Transform,int>();for(int i=0;i<skeleton.Length&&i<matrices.Length;i++)if(skeleton[i])skeletonLookup[skeleton[i]]=i;
            for(int childIndex=0;childIndex<skeleton.Length&&childIndex<matrices.Length;childIndex++)
            {
                int parentIndex;
                if(skeleton[childIndex]&&map.ContainsKey(skeleton[childIndex])&&skeleton[childIndex].parent&&skeletonLookup.TryGetValue(skeleton[childIndex].parent,out parentIndex))
                {Transform child=map[skeleton[childIndex]];Matrix4x4 relative=matrices[parentIndex]*matrices[childIndex].inverse;child.localRotation=relative.rotation;}
            }
            SkinnedMeshRenderer cloned=map[originalBody.transform].GetComponent<SkinnedMeshRenderer>();
            // rigid maps the cloned body renderer into root space and is handed only to
            // PoseBridge.Export.
            Matrix4x4 rigid=root.transform.worldToLocalMatrix*cloned.transform.localToWorldMatrix;
            Transform head=Bone("Head");VisEquipment originalVis=source.GetComponentInChildren<VisEquipment>(true);if(!originalVis)throw new Exception("Player VisEquipment missing");
            // Copies the player VisEquipment's public and SerializeField fields onto the stand's
            // VisEquipment. Transforms under the player become their clones. Transform arrays are
            // copied when at least one element clones. m_models is shared by reference. Other
            // fields keep the stand's values.
            foreach(FieldInfo item in typeof(VisEquipment).GetFields(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic)){if(item.IsInitOnly||item.IsLiteral||(!item.IsPublic&&!item.IsDefined(typeof(SerializeField),true)))continue;object raw=item.GetValue(originalVis);
                if(raw is Transform tr&&tr && tr.IsChildOf(source.transform)){Transform copy=Clone(tr);if(copy)item.SetValue(targetVis,copy);}
                else if(raw is Transform[] trs){Transform[] copies=trs.Select(Clone).ToArray();if(copies.Any(delegate(Transform j){return j;}))item.SetValue(targetVis,copies);}
                else if(item.Name=="m_models"&&raw!=null)item.SetValue(targetVis,raw);
            }
            // These attach points are set again by name through SetField, which also reaches
            // private ones the serialized-field loop skipped.
            foreach(string name in new[]{"m_helmet","m_leftHand","m_rightHand","m_leftBack","m_rightBack","m_backMelee","m_backBow","m_backShield","m_backTool","m_backAtgeir","m_hair","m_beard"}){
                Transform attachPoint=ReadField(originalVis,name) as Transform;if(attachPoint && attachPoint.IsChildOf(source.transform))SetField(targetVis,name,Clone(attachPoint));
            }
            // The cloned helmet point, or else the cloned Head bone. This is the value returned as
            // the groom mount.
            Transform headMount=(ReadField(originalVis,"m_helmet") as Transform);Transform runtimeHelmet=headMount?Clone(headMount):head;
            if(!runtimeHelmet)Logger.LogWarning(root.name+": original head mount missing; appearance unavailable.");
            // Place rotates relative to this original facing even after heading is recomputed for
            // long poses.
            Quaternion placementHeading=heading;
            // Long poses (2, 3, 5, 7, 8, 10 and 11 upward) rebuild heading from the bind-posed rig
            // itself. They also record each bone's forward direction in its own space, which
            // FoldLimb uses as the limb's rest front.
            bool longEmote=poseIndex==2 || poseIndex==3 || poseIndex==5 || poseIndex==7 || poseIndex==8 || poseIndex==10 || poseIndex>=11;
            Dictionary<string,Vector3> restFrontLocal=new Dictionary<string,Vector3>();
            if(longEmote)
            {
                Transform clonedHips=Bone("Hips"),neck=Bone("Neck");
                Transform leftThigh=Bone("LeftUpLeg"),rightThigh=Bone("RightUpLeg");
                if(clonedHips&&neck&&leftThigh&&rightThigh)
                {
                    // up runs from hips to neck, lateral from the left thigh to the right thigh
                    // flattened against up, and front is their cross product. heading changes only
                    // when all three are non-degenerate, which the 0.9 squared-length checks test.
                    Vector3 up=(neck.position-clonedHips.position).normalized;
                    Vector3 lateral=Vector3.ProjectOnPlane(rightThigh.position-leftThigh.position,up).normalized;
                    Vector3 front=Vector3.Cross(lateral,up).normalized;
                    if(up.sqrMagnitude>0.9f&&lateral.sqrMagnitude>0.9f&&front.sqrMagnitude>0.9f)
                        heading=Quaternion.LookRotation(front,up);
                }
                foreach(var pair in clonedBones)
                    restFrontLocal[pair.Key]=pair.Value.InverseTransformDirection(heading*Vector3.forward);
            }
            void AimLocal(string a,string b,Vector3 d){Aim(a,b,D(d.x,d.y,d.z));}
            // Aims the spine chain from Hips to Head in order, each direction given in heading
            // space.
            void PoseSpine(Vector3 hipsDir,Vector3 spineDir,Vector3 chestDir,Vector3 upperDir,Vector3 neckDir)
            {AimLocal("Hips","Spine",hipsDir);AimLocal("Spine","Spine1",spineDir);AimLocal("Spine1","Spine2",chestDir);AimLocal("Spine2","Neck",upperDir);AimLocal("Neck","Head",neckDir);}
            void PoseLegs(Vector3 leftThigh,Vector3 leftShin,Vector3 rightThigh,Vector3 rightShin,Vector3 leftToes,Vector3 rightToes)
            {AimLocal("LeftUpLeg","LeftLeg",leftThigh);AimLocal("LeftLeg","LeftFoot",leftShin);AimLocal("RightUpLeg","RightLeg",rightThigh);AimLocal("RightLeg","RightFoot",rightShin);AimLocal("LeftFoot","LeftToeBase",leftToes);AimLocal("RightFoot","RightToeBase",rightToes);}
            void PoseArms(Vector3 leftUpper,Vector3 leftLower,Vector3 rightUpper,Vector3 rightLower)
            {AimLocal("LeftArm","LeftForeArm",leftUpper);AimLocal("LeftForeArm","LeftHand",leftLower);AimLocal("RightArm","RightForeArm",rightUpper);AimLocal("RightForeArm","RightHand",rightLower);}
            // Pre-multiplies world rotations about heading's right axis (pitch), then forward
            // (roll), then up (yaw), all in degrees.
            void TurnHead(float pitch,float roll,float yaw=0f)
            {if(head)head.rotation=Quaternion.AngleAxis(yaw,heading*Vector3.up)*Quaternion.AngleAxis(roll,heading*Vector3.forward)*Quaternion.AngleAxis(pitch,heading*Vector3.right)*head.rotation;}
            // Rotates the whole visual about heading's right and forward axes.
            void TiltBody(float pitch,float roll=0f)
            {corpse.transform.rotation=Quaternion.AngleAxis(roll,heading*Vector3.forward)*Quaternion.AngleAxis(pitch,heading*Vector3.right)*corpse.transform.rotation;}
            // Points the upper bone along upperDir, then twists it about that direction so the
            // limb's front faces the bend plane, then aims the lower bone. Knees use the negated
            // lower direction, so they bend opposite to elbows. The twist is skipped when the bend
            // vector's squared length is 0.018 or less, about 0.134 long, because a nearly
            // straight limb has no clear bend plane. If a bone is missing, both segments are
            // simply aimed.
            void BendLimb(string upper,string middle,string end,Vector3 upperDir,Vector3 lowerDir,bool knee)
            {
                Transform top=Bone(upper),joint=Bone(middle),tip=Bone(end);
                if(!top||!joint||!tip){AimLocal(upper,middle,upperDir);AimLocal(middle,end,lowerDir);return;}
                Vector3 current=(joint.position-top.position).normalized;
                Vector3 wantUpper=D(upperDir.x,upperDir.y,upperDir.z),wantLower=D(lowerDir.x,lowerDir.y,lowerDir.z);
                Vector3 front=Vector3.ProjectOnPlane(heading*Vector3.forward,current);
                // When heading's forward is parallel to the limb, heading's up serves as the front
                // reference.
                if(front.sqrMagnitude<0.001f)front=Vector3.ProjectOnPlane(heading*Vector3.up,current);
                Quaternion swing=Quaternion.FromToRotation(current,wantUpper);
                top.rotation=swing*top.rotation;
                Vector3 bend=Vector3.ProjectOnPlane(knee?-wantLower:wantLower,wantUpper);
                Vector3 facing=Vector3.ProjectOnPlane(swing*front,wantUpper);
                if(bend.sqrMagnitude>0.018f&&facing.sqrMagnitude>0.001f)top.rotation=Quaternion.AngleAxis(Vector3.SignedAngle(facing,bend,wantUpper),wantUpper)*top.rotation;
                AimLocal(middle,end,lowerDir);
            }
            void BendLeg(string side,Vector3 thigh,Vector3 shin,Vector3 foot){BendLimb(side+"UpLeg",side+"Leg",side+"Foot",thigh,shin,true);AimLocal(side+"Foot",side+"ToeBase",foot);}
            void BendArm(string side,Vector3 upper,Vector3 lower){BendLimb(side+"Arm",side+"ForeArm",side+"Hand",upper,lower,false);}
            // Like BendLimb, but the limb's front comes from the forward direction recorded for
            // long poses, defaulting to the bone's own forward. The twist goal starts at heading
            // forward and blends toward the bend direction by clamp01((|bend|-0.1)/0.22). Example:
            // |bend| 0.1 gives 0, pure forward; 0.21 gives 0.5; 0.32 and above gives the full bend
            // direction. Degenerate input directions leave the limb untouched.
            void FoldLimb(string upper,string middle,string end,Vector3 upperDir,Vector3 lowerDir,bool knee)
            {
                Transform top=Bone(upper),joint=Bone(middle),tip=Bone(end);
                if(!top||!joint||!tip){AimLocal(upper,middle,upperDir);AimLocal(middle,end,lowerDir);return;}
                Vector3 current=(joint.position-top.position).normalized;
                Vector3 wantUpper=D(upperDir.x,upperDir.y,upperDir.z),wantLower=D(lowerDir.x,lowerDir.y,lowerDir.z);
                if(current.sqrMagnitude<0.001f||wantUpper.sqrMagnitude<0.001f||wantLower.sqrMagnitude<0.001f)return;
                Vector3 restFront;
                Vector3 front=Vector3.ProjectOnPlane(top.TransformDirection(restFrontLocal.TryGetValue(upper,out restFront)?restFront:Vector3.forward),current);
                Quaternion swing=Quaternion.FromToRotation(current,wantUpper);
                top.rotation=swing*top.rotation;
                Vector3 bend=Vector3.ProjectOnPlane(knee?-wantLower:wantLower,wantUpper);
                Vector3 facing=Vector3.ProjectOnPlane(swing*front,wantUpper);
                Vector3 target=Vector3.ProjectOnPlane(heading*Vector3.forward,wantUpper);
                if(target.sqrMagnitude<0.005f)target=facing;
                if(facing.sqrMagnitude>0.001f&&target.sqrMagnitude>0.001f)
                {
                    Vector3 goal=target.normalized;
                    if(bend.sqrMagnitude>0.012f){float blend=Mathf.Clamp01((bend.magnitude-0.1f)/0.22f);goal=Vector3.Slerp(goal,bend.normalized,blend);}
                    if(goal.sqrMagnitude>0.001f)top.rotation=Quaternion.AngleAxis(Vector3.SignedAngle(facing,goal,wantUpper),wantUpper)*top.rotation;
                }
                AimLocal(middle,end,lowerDir);
            }
            void FoldLeg(string side,Vector3 thigh,Vector3 shin,Vector3 toes){FoldLimb(side+"UpLeg",side+"Leg",side+"Foot",thigh,shin,true);AimLocal(side+"Foot",side+"ToeBase",toes);}
            void FoldArm(string side,Vector3 upper,Vector3 lower){FoldLimb(side+"Arm",side+"ForeArm",side+"Hand",upper,lower,false);}
            // Two-bone IK that brings the hand to the head. The target is head plus headOffset
            // scaled by the upper-arm length, measured from the shoulder. The distance is clamped
            // to the reachable range from |u-l|+0.002 to 0.98(u+l). The elbow sits at
            // along=(u²+d²-l²)/(2d) on the reach line and height=sqrt(u²-along²) toward the pole.
            // Example: u=l=0.3 and d=0.4 give along 0.2 and height about 0.224. The result is
            // turned back into heading space for FoldArm.
            void ReachHead(string side,Vector3 headOffset,Vector3 elbowPole)
            {
                Transform upperArm=Bone(side+"Arm"),foreArm=Bone(side+"ForeArm"),hand=Bone(side+"Hand");
                if(!upperArm||!foreArm||!hand||!head)return;
                float upperLength=Vector3.Distance(upperArm.position,foreArm.position),lowerLength=Vector3.Distance(foreArm.position,hand.position);
                if(upperLength<0.001f||lowerLength<0.001f)return;
                Vector3 reach=head.position+heading*(headOffset*upperLength)-upperArm.position;
                if(reach.sqrMagnitude<0.000001f)return;
                Vector3 direction=reach.normalized;
                float distance=Mathf.Clamp(reach.magnitude,Mathf.Abs(upperLength-lowerLength)+0.002f,(upperLength+lowerLength)*0.98f);
                float along=(upperLength*upperLength+distance*distance-lowerLength*lowerLength)/(2f*distance);
                float height=Mathf.Sqrt(Mathf.Max(0f,upperLength*upperLength-along*along));
                Vector3 pole=Vector3.ProjectOnPlane(heading*elbowPole,direction);
                if(pole.sqrMagnitude<0.001f)return;
                Vector3 elbow=direction*along+pole.normalized*height;
                Vector3 wrist=direction*distance-elbow;
                Quaternion toLocal=Quaternion.Inverse(heading);
                FoldArm(side,toLocal*elbow,toLocal*wrist);
            }
            // Returns the cloned body bone under the hand whose name contains term, ignoring case,
            // choosing the one nearest to the hand.
            Transform FindFinger(Transform hand,string term)
            {return clonedBones.Values.Where(delegate(Transform t){return t&&t!=hand&&t.IsChildOf(hand)&&t.name.IndexOf(term,StringComparison.OrdinalIgnoreCase)>=0;}).OrderBy(delegate(Transform t){return (t.position-hand.position).sqrMagnitude;}).FirstOrDefault();}
            // Aims the hand's fingers along the forearm, tilted slightly (0.1) toward palmFacing.
            // It then twists so the palm normal, taken from fingers crossed with index-to-pinky
            // and flipped for the right hand, points toward palmFacing. The forearm takes up to
            // ±80° of the twist and the hand up to ±25° of the rest. Example: a 100° twist puts
            // 80° on the forearm and 20° on the hand. It does nothing without index and pinky (or
            // Little) fingers.
            void TurnPalm(string side,Vector3 palmFacing)
            {
                Transform hand=Bone(side+"Hand"),foreArm=Bone(side+"ForeArm");if(!hand||!foreArm)return;
                Transform index=FindFinger(hand,"Index"),pinky=FindFinger(hand,"Pinky");if(!pinky)pinky=FindFinger(hand,"Little");
                if(!index||!pinky)return;
                Vector3 fingers=((index.position+pinky.position)*0.5f-hand.position).normalized;
                Vector3 along=(hand.position-foreArm.position).normalized;
                if(fingers.sqrMagnitude<0.001f||along.sqrMagnitude<0.001f)return;
                Vector3 facing=D(palmFacing.x,palmFacing.y,palmFacing.z);
                Vector3 aimed=(along+0.1f*facing).normalized;
                hand.rotation=Quaternion.FromToRotation(fingers,aimed)*hand.rotation;
                Vector3 across=pinky.position-index.position;
                Vector3 palm=Vector3.Cross(((index.position+pinky.position)*0.5f-hand.position).normalized,across).normalized*(side=="Right"?-1f:1f);
                Vector3 wanted=Vector3.ProjectOnPlane(facing,along),actual=Vector3.ProjectOnPlane(palm,along);
                if(wanted.sqrMagnitude<0.001f||actual.sqrMagnitude<0.001f)return;
                float twist=Vector3.SignedAngle(actual,wanted,along);float foreArmTwist=Mathf.Clamp(twist,-80f,80f);
                foreArm.rotation=Quaternion.AngleAxis(foreArmTwist,along)*foreArm.rotation;
                hand.rotation=Quaternion.AngleAxis(Mathf.Clamp(twist-foreArmTwist,-25f,25f),along)*hand.rotation;
            }
            // Replaces the corpse's current heading with placementHeading rotated by roll about
            // forward, then pitch about right. Example: Place(0,90) lays the posed body on its
            // side.
            void Place(float pitch,float roll)
            {Quaternion placement=placementHeading*Quaternion.AngleAxis(roll,Vector3.forward)*Quaternion.AngleAxis(pitch,Vector3.right);corpse.transform.rotation=placement*Quaternion.Inverse(heading)*corpse.transform.rotation;}
            // Registers a hinge for the floor search. The axis is perpendicular to the bone and
            // horizontal in the root frame. It is converted into parent space because the fitter
            // rotates localRotation. A bone pointing straight up or down gives no axis and is
            // skipped.
            void AddPass(string parentName,string childName,float limit,ref PoseRuntime pose,ref FloorFitter fit)
            {
                Transform parent=Bone(parentName),child=Bone(childName);if(!parent||!child)return;
                Vector3 axis=Vector3.Cross(child.position-parent.position,-pose.planeFrame.up);if(axis.sqrMagnitude<0.0000001f)return;
                if(parent.parent)axis=parent.parent.InverseTransformDirection(axis);
                fit.joints.Add(parent);fit.axes.Add(axis.normalized);fit.initial.Add(parent.localRotation);fit.limits.Add(limit);fit.offsets.Add(0f);
            }
            // A pose PoseBridge supplies bypasses the built-in poses, the floor search and the
            // ground lift.
            bool applied=PoseBridge.Apply(poseIndex,cloned,root.transform,DebugInfo,delegate(string m){Logger.LogWarning(m);});
            // Poses 5, 7, 8 and 11 upward have no built-in fallback.
            if(!applied&&(poseIndex==5||poseIndex==7||poseIndex==8||poseIndex>=11))throw new InvalidOperationException("Body "+poseIndex+" requires its own pose resource");
            if(!applied)
            {
            if(poseIndex==1)
            {
                Aim("Hips","Spine",D(0.015f,1f,-0.20f));Aim("Spine","Spine1",D(0.015f,1f,-0.15f));Aim("Spine1","Spine2",D(0.035f,1f,-0.04f));Aim("Spine2","Neck",D(0.09f,1f,0.12f));Aim("Neck","Head",D(0.29f,0.88f,0.27f));
                // Pitches the head 28° and rolls it −19° after the neck aim.
                if(head)head.rotation=Quaternion.AngleAxis(28f,heading*Vector3.right)*Quaternion.AngleAxis(-19f,heading*Vector3.forward)*head.rotation;
                Aim("LeftUpLeg","LeftLeg",D(-0.18f,-0.10f,1f));Aim("LeftLeg","LeftFoot",D(-0.03f,-0.12f,1f));Aim("RightUpLeg","RightLeg",D(0.23f,-0.06f,1f));Aim("RightLeg","RightFoot",D(0.06f,-0.18f,1f));Aim("LeftFoot","LeftToeBase",D(-0.10f,0.55f,1f));Aim("RightFoot","RightToeBase",D(0.17f,0.52f,1f));
                Aim("LeftArm","LeftForeArm",D(-0.27f,-1f,0.12f));Aim("LeftForeArm","LeftHand",D(-0.06f,-1f,0.27f));Aim("RightArm","RightForeArm",D(0.30f,-1f,0.02f));Aim("RightForeArm","RightHand",D(0.08f,-1f,0.22f));
            }
            else if(poseIndex==2)
            {
                PoseSpine(V(0f,1f,-0.03f),V(-0.03f,0.998f,0.05f),V(-0.05f,0.992f,0.1f),V(-0.08f,0.986f,0.14f),V(-0.18f,0.978f,0.1f));
                TurnHead(6f,16f,-8f);
                FoldLeg("Left",V(-0.04f,-0.995f,0.08f),V(0.02f,-0.998f,-0.05f),V(-0.08f,-0.28f,0.96f));
                FoldLeg("Right",V(0.34f,-0.52f,0.78f),V(-0.2f,-0.94f,-0.28f),V(-0.1f,-0.5f,0.86f));
                FoldArm("Left",V(-0.12f,0.72f,0.68f),V(0.06f,-0.3f,0.95f));
                ReachHead("Left",V(-0.58f,-0.24f,0.72f),V(-0.24f,0.92f,-0.18f));
                FoldArm("Right",V(0.12f,-0.42f,0.9f),V(-0.22f,-0.88f,0.41f));
                TurnPalm("Left",V(-1f,0f,0f));
                TurnPalm("Right",V(0.15f,-0.55f,0.82f));
                // Posed upright, then rolled 90° to lie on its side.
                Place(0f,90f);
            }
            else if(poseIndex==3)
            {
                PoseSpine(V(0f,1f,0f),V(0f,1f,-0.015f),V(0f,1f,0.015f),V(0f,1f,0f),V(-0.035f,1f,-0.02f));
                TurnHead(-4f,5f,-11f);
                FoldLeg("Left",V(-0.15f,-1f,0.08f),V(-0.06f,-1f,-0.08f),V(-0.22f,-0.8f,0.56f));
                FoldLeg("Right",V(0.25f,-1f,0.18f),V(0.06f,-1f,-0.14f),V(0.3f,-0.75f,0.61f));
                FoldArm("Left",V(-0.55f,-0.84f,-0.015f),V(-0.35f,-0.94f,-0.02f));
                FoldArm("Right",V(0.66f,-0.75f,-0.015f),V(0.77f,-0.64f,0.015f));
                TurnPalm("Left",V(0f,0f,1f));
                TurnPalm("Right",V(0f,0f,1f));
                // Pitched −90° to lie on its back.
                Place(-90f,0f);
            }
            else if(poseIndex==4)
            {
                // Pose 4 is not a long pose, so it uses BendLimb with the starting heading.
                PoseSpine(V(0f,1f,-0.17f),V(0.025f,1f,-0.22f),V(0.04f,1f,-0.2f),V(0.065f,1f,-0.14f),V(-0.27f,1f,-0.04f));
                TurnHead(10f,16f,0f);
                BendLeg("Left",V(-0.37f,0.1f,1f),V(-0.18f,-0.28f,1f),V(-0.23f,0.87f,0.49f));
                BendLeg("Right",V(0.3f,0.1f,1f),V(0.18f,-0.28f,1f),V(0.23f,0.87f,0.49f));
                BendArm("Left",V(-0.24f,-1f,0.09f),V(-0.06f,-1f,0.18f));
                BendArm("Right",V(0.24f,-1f,0.09f),V(0.06f,-1f,0.18f));
            }
            else if(poseIndex==9)
            {
                // A deep forward curl. The spine directions swing from up, through forward, to
                // down.
                PoseSpine(V(0f,1f,-0.15f),V(0f,0.74f,0.66f),V(0f,0.24f,0.97f),V(0f,-0.33f,0.94f),V(0f,-0.75f,0.65f));
                PoseLegs(V(-0.14f,-0.93f,-0.3f),V(0f,-0.3f,-0.95f),V(0.18f,-0.78f,-0.6f),V(0.05f,-0.35f,-0.94f),V(0f,-1f,0f),V(0f,-1f,0f));
                PoseArms(V(-0.4f,-1f,0.1f),V(-0.05f,-1f,0.1f),V(0.4f,-1f,0.15f),V(0.05f,-1f,0.1f));
                TurnHead(40f,18f,0f);
                TiltBody(0f,0f);
            }
            else if(poseIndex==10)
            {
                PoseSpine(V(0f,1f,0f),V(0f,1f,0f),V(0.015f,1f,-0.015f),V(0.015f,1f,-0.025f),V(0.03f,1f,-0.015f));
                TurnHead(2f,2f,27f);
                FoldLeg("Left",V(-0.1f,-1f,0f),V(-0.02f,-1f,-0.055f),V(-0.09f,-0.98f,0.15f));
                FoldLeg("Right",V(0.15f,-1f,0f),V(0.06f,-1f,-0.085f),V(0.13f,-0.98f,0.15f));
                FoldArm("Left",V(-0.86f,0.47f,0.12f),V(0.07f,0.99f,0.09f));
                FoldArm("Right",V(0.86f,0.48f,0.1f),V(-0.06f,0.99f,0.08f));
                ReachHead("Left",V(-1.06f,0.32f,0.36f),V(-1f,-0.4f,0.13f));
                ReachHead("Right",V(1.02f,0.55f,0.34f),V(1f,-0.32f,0.16f));
                TurnPalm("Left",V(0f,0f,1f));
                TurnPalm("Right",V(0f,0f,1f));
                // Pitched 90° to lie face down.
                Place(90f,0f);
            }
            else throw new ArgumentOutOfRangeException("poseIndex");
            }
            // Blink and eye-close shapes are set to full, and jaw or mouth-open shapes are zeroed.
            // This happens before baking so the result is baked in. eyesClosed later decides
            // whether CorpseEyes is applied.
            bool eyesClosed=false;
            foreach(SkinnedMeshRenderer sr in corpse.GetComponentsInChildren<SkinnedMeshRenderer>(true))for(int shape=0;shape<sr.sharedMesh.blendShapeCount;shape++){string n=sr.sharedMesh.GetBlendShapeName(shape).ToLowerInvariant();if(n.Contains("blink")||(n.Contains("eye")&&n.Contains("clos"))){sr.SetBlendShapeWeight(shape,100);eyesClosed=true;}else if(n.Contains("jawopen")||n.Contains("mouthopen"))sr.SetBlendShapeWeight(shape,0);}
            SkinnedMeshRenderer sk=map[originalBody.transform].GetComponent<SkinnedMeshRenderer>();if(!sk)throw new Exception("Failed to copy original body renderer");
            float? floorLocalY=null;
            // Floor fitting runs only for built-in poses other than 9, and needs a readable body
            // mesh to read weights and vertices.
            if(!applied&&poseIndex!=9)
            {
                Mesh contactMesh=sk.sharedMesh;
                if(contactMesh.isReadable)
                {
                    PoseConstraints constraints=default(PoseConstraints);
                    // Contact part indices: 5 Head, 7 and 8 the left forearm and hand, 10 and 11
                    // the right forearm and hand, 12 to 14 the left leg, 15 to 17 the right leg.
                    // Knees add 18 and 19, and 20 holds the overall minimum.
                    string[] contactNames={"Hips","Spine","Spine1","Spine2","Neck","Head","LeftArm","LeftForeArm","LeftHand","RightArm","RightForeArm","RightHand","LeftUpLeg","LeftLeg","LeftFoot","RightUpLeg","RightLeg","RightFoot"};
                    var contactLookup=new Dictionary<Transform,int>();
                    for(int b=0;b<contactNames.Length;b++){Transform tr=Bone(contactNames[b]);if(tr)contactLookup[tr]=b;}
                    constraints.contactBones=sk.bones;constraints.bindContact=contactMesh.bindposes;constraints.contactWeights=contactMesh.boneWeights;constraints.contactVertices=contactMesh.vertices;
                    // Adds current blend shape deltas to the contact vertices, using the same
                    // last-frame scaling as SkinToLocal.
                    for(int mf=0;mf<contactMesh.blendShapeCount;mf++)
                    {
                        float weight=sk.GetBlendShapeWeight(mf);int frames=contactMesh.GetBlendShapeFrameCount(mf);
                        if(Mathf.Abs(weight)<0.001f||frames==0)continue;float authored=contactMesh.GetBlendShapeFrameWeight(mf,frames-1);if(Mathf.Abs(authored)<0.001f)continue;
                        Vector3[] dv=new Vector3[constraints.contactVertices.Length],dn=new Vector3[dv.Length],dt=new Vector3[dv.Length];contactMesh.GetBlendShapeFrameVertices(mf,frames-1,dv,dn,dt);
                        for(int i=0;i<dv.Length;i++)constraints.contactVertices[i]+=dv[i]*(weight/authored);
                    }
                    if(constraints.contactWeights.Length==constraints.contactVertices.Length&&constraints.contactBones.Length==constraints.bindContact.Length&&constraints.contactBones.All(delegate(Transform t){return t;}))
                    {
                        // Maps each skin bone to its nearest contact-part ancestor below the
                        // corpse, so fingers count as Hand and toes as Foot. Bones with no such
                        // ancestor map to −1.
                        int[] boneToClonePart=new int[constraints.contactBones.Length];
                        for(int ji=0;ji<boneToClonePart.Length;ji++)
                        {
                            boneToClonePart[ji]=-1;
                            for(Transform anc=constraints.contactBones[ji];anc && anc!=corpse.transform;anc=anc.parent)
                            {
                                int found;
                                if(contactLookup.TryGetValue(anc,out found)){boneToClonePart[ji]=found;break;}
                            }
                        }
                        runtime.vertexPart=new int[constraints.contactVertices.Length];
                        // Each vertex belongs to the part of its strongest bone weight. Ties keep
                        // the earlier bone.
                        for(int vertex=0;vertex<runtime.vertexPart.Length;vertex++)
                        {
                            BoneWeight w=constraints.contactWeights[vertex];
                            int influence=w.boneIndex0;float best=w.weight0;
                            if(w.weight1>best){influence=w.boneIndex1;best=w.weight1;}
                            if(w.weight2>best){influence=w.boneIndex2;best=w.weight2;}
                            if(w.weight3>best){influence=w.boneIndex3;}
                            runtime.vertexPart[vertex]=influence>=0&&influence<boneToClonePart.Length?boneToClonePart[influence]:-1;
                        }
                        runtime.matricesContact=new Matrix4x4[constraints.contactBones.Length];
                        runtime.nearKnee=new int[constraints.contactVertices.Length];
                        for(int vertex=0;vertex<runtime.nearKnee.Length;vertex++)runtime.nearKnee[vertex]=-1;
                        runtime.planeFrame=root.transform;
                        ComputeContactMatrices(ref constraints,ref runtime);
                        // Vertices of the thigh or shin part (12/13 or 15/16) that lie within 30%
                        // of the knee-to-foot distance from the knee form a knee zone. Example: a
                        // knee-foot distance of 0.45 gives a radius of 0.135.
                        for(int side=0;side<2;side++)
                        {
                            Transform knee=Bone(side==0?"LeftLeg":"RightLeg"),foot=Bone(side==0?"LeftFoot":"RightFoot");
                            if(!knee||!foot)continue;
                            Vector3 kneeLocal=runtime.planeFrame.InverseTransformPoint(knee.position);
                            float radius=Vector3.Distance(kneeLocal,runtime.planeFrame.InverseTransformPoint(foot.position))*0.3f;
                            int part=side==0?12:15;
                            for(int vertex=0;vertex<runtime.vertexPart.Length;vertex++)
                                if((runtime.vertexPart[vertex]==part||runtime.vertexPart[vertex]==part+1)&&(SkinContact(vertex,ref constraints,ref runtime)-kneeLocal).sqrMagnitude<radius*radius)runtime.nearKnee[vertex]=18+side;
                        }
                        runtime.mins=new float[21];
                        MeasureContacts(ref constraints,ref runtime);
                        // The floor is the lowest vertex overall. For poses 2 and 3 it becomes the
                        // lowest of Hips through Spine2, when any of those is finite.
                        runtime.floor=runtime.mins[20];
                        if(poseIndex==2||poseIndex==3){float lowest=Mathf.Min(Mathf.Min(runtime.mins[0],runtime.mins[1]),Mathf.Min(runtime.mins[2],runtime.mins[3]));if(!float.IsInfinity(lowest))runtime.floor=lowest;}
                        if(!float.IsInfinity(runtime.floor)&&!float.IsNaN(runtime.floor))
                        {
                            floorLocalY=runtime.floor;
                            fitter.targets=new Dictionary<int,float>();
                            // Target values are heights above the floor. Poses 1 and 4 put both
                            // feet down, poses 2 and 3 put the head, forearms, hands, shins and
                            // feet down (pose 2 lifts the head 0.035 and adds the right knee), and
                            // pose 10 uses the knees, falling back to the shins when a knee zone
                            // is empty.
                            if(poseIndex==1||poseIndex==4){fitter.targets[14]=0f;fitter.targets[17]=0f;}
                            else if(poseIndex==2){fitter.targets[5]=0.035f;fitter.targets[7]=0f;fitter.targets[8]=0f;fitter.targets[10]=0f;fitter.targets[11]=0f;fitter.targets[13]=0f;fitter.targets[14]=0f;fitter.targets[16]=0f;fitter.targets[17]=0f;fitter.targets[19]=0f;}
                            else if(poseIndex==3){fitter.targets[5]=0f;fitter.targets[7]=0f;fitter.targets[8]=0f;fitter.targets[10]=0f;fitter.targets[11]=0f;fitter.targets[13]=0f;fitter.targets[14]=0f;fitter.targets[16]=0f;fitter.targets[17]=0f;}
                            else if(poseIndex==10){fitter.targets[18]=0f;fitter.targets[19]=0f;if(float.IsInfinity(runtime.mins[18]))fitter.targets[13]=0f;if(float.IsInfinity(runtime.mins[19]))fitter.targets[16]=0f;}
                            fitter.joints=new List<Transform>();fitter.axes=new List<Vector3>();fitter.initial=new List<Quaternion>();fitter.limits=new List<float>();fitter.offsets=new List<float>();
                            // The thighs are always searched, with a 35° limit for pose 10 and 30°
                            // otherwise. Shins and feet are added except for pose 10. Arms are
                            // added only for poses 2 and 3, and the neck too for those.
                            foreach(string limb in new[]{"Left","Right"})
                            {
                                AddPass(limb+"UpLeg",limb+"Leg",poseIndex==10?35f:30f,ref runtime,ref fitter);
                                if(poseIndex==10)continue;
                                AddPass(limb+"Leg",limb+"Foot",25f,ref runtime,ref fitter);AddPass(limb+"Foot",limb+"ToeBase",30f,ref runtime,ref fitter);
                                if(poseIndex==1||poseIndex==4)continue;
                                AddPass(limb+"Arm",limb+"ForeArm",40f,ref runtime,ref fitter);AddPass(limb+"ForeArm",limb+"Hand",35f,ref runtime,ref fitter);
                            }
                            if(poseIndex==2||poseIndex==3)AddPass("Neck","Head",25f,ref runtime,ref fitter);
                            // Coordinate descent over the hinge offsets: for steps of 16, 8, 4, 2
                            // and 1 degrees, two sweeps each, every joint tries plus and minus the
                            // step within its limit and keeps the cheapest. Pose 10 never goes
                            // negative.
                            foreach(float step in new[]{16f,8f,4f,2f,1f})
                                for(int pass=0;pass<2;pass++)
                                    for(int joint=0;joint<fitter.joints.Count;joint++)
                                    {
                                        float current=fitter.offsets[joint],best=current,bestCost=EvaluateOffset(joint,current,ref constraints,ref runtime,ref fitter);
                                        for(int direction=-1;direction<=1;direction+=2)
                                        {
                                            float candidate=Mathf.Clamp(current+direction*step,-fitter.limits[joint],fitter.limits[joint]);
                                            if(poseIndex==10&&candidate<0f)continue;
                                            float cost=EvaluateOffset(joint,candidate,ref constraints,ref runtime,ref fitter);
                                            if(cost<bestCost){bestCost=cost;best=candidate;}
                                        }
                                        // Re-applied because the last candidate tried, not the
                                        // best, is what EvaluateOffset left on the joint.
                                        fitter.offsets[joint]=best;EvaluateOffset(joint,best,ref constraints,ref runtime,ref fitter);
                                    }
                            // Final contact report. A target more than 0.035 from its height is
                            // logged as unresolved.
                            MeasureContacts(ref constraints,ref runtime);
                            foreach(KeyValuePair<int,float> target in fitter.targets)
                            {
                                if(float.IsInfinity(runtime.mins[target.Key]))continue;
                                string label=target.Key<contactNames.Length?contactNames[target.Key]:target.Key==18?"LeftKnee":"RightKnee";
                                float error=runtime.mins[target.Key]-runtime.floor-target.Value;
                                DebugInfo("Body "+poseIndex+" contact "+label+": "+error.ToString("F3")+" m (relative to target)");
                                if(Mathf.Abs(error)>0.035f)Logger.LogWarning("Body "+poseIndex+" unresolved floor contact: "+label);
                            }
                        }
                    }
                    else Logger.LogWarning("Body "+poseIndex+": cannot resolve original skin weights for contact pass");
                }
                else Logger.LogWarning("Body "+poseIndex+": original skin is not readable; retaining existing pose");
            }
            int rendererCount=0;Bounds combined=default(Bounds);bool hasBounds=false;
            foreach(SkinnedMeshRenderer r in corpse.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Each skinned renderer becomes a static mesh in the corpse frame, already posed
                // and with its blend shapes applied.
                Mesh mesh=SkinToLocal(r,corpse.transform);mesh.name=root.name+"_"+r.name+"_baked";
                // Empty, flat or non-finite bakes are dropped. On the main body that is fatal;
                // other renderers just have their component destroyed.
                Vector3 ms=mesh.bounds.size;if(mesh.vertexCount==0||ms.sqrMagnitude<0.000001f||float.IsNaN(ms.sqrMagnitude)||float.IsInfinity(ms.sqrMagnitude)){DestroyImmediate(mesh);if(r==sk)throw new Exception("Body mesh bake returned empty or invalid geometry");Logger.LogWarning(root.name+": skipped empty mesh "+r.name);DestroyImmediate(r);continue;}
                // The baked copy keeps all material property blocks. For the main body, the
                // disabled skinned renderer stays as m_bodyModel and as the groom Driver, with the
                // baked MeshRenderer as BakedBody. Baked renderers are hidden on headless hosts.
                GameObject copy=new GameObject("BakedMesh");copy.transform.SetParent(corpse.transform,false);copy.AddComponent<MeshFilter>().sharedMesh=mesh;MeshRenderer mr=copy.AddComponent<MeshRenderer>();mr.sharedMaterials=r.sharedMaterials;MaterialPropertyBlock block=new MaterialPropertyBlock();r.GetPropertyBlock(block);mr.SetPropertyBlock(block);for(int material=0;material<r.sharedMaterials.Length;material++){block.Clear();r.GetPropertyBlock(block,material);mr.SetPropertyBlock(block,material);}if(!Headless && r==sk && !eyesClosed)CorpseEyes.Apply(mesh,mr,DebugInfo,delegate(string message){Logger.LogWarning(message);});if(r==sk){SetField(targetVis,"m_bodyModel",r);appearance.Driver=r;appearance.BakedBody=mr;}mr.enabled=!Headless;mr.forceRenderingOff=Headless;
                // Combined bounds come only from the main body's baked vertices, in root space and
                // before the ground lift.
                if(r==sk)foreach(Vector3 local in mesh.vertices){Vector3 p=root.transform.InverseTransformPoint(copy.transform.TransformPoint(local));if(!hasBounds){combined=new Bounds(p,Vector3.zero);hasBounds=true;}else combined.Encapsulate(p);}
                DebugInfo(string.Format("{0}: baked {1}, vertices={2}, bounds={3}, materials={4}",root.name,r.name,mesh.vertexCount,mesh.bounds,mr.sharedMaterials.Length));
                // Only the main body keeps its skinned renderer, disabled. The others are removed
                // so that just static copies remain.
                if(r==sk){r.enabled=false;r.forceRenderingOff=true;r.updateWhenOffscreen=false;}else DestroyImmediate(r);
                rendererCount++;
            }
            if(!hasBounds||rendererCount==0)throw new Exception("No valid baked body mesh");
            if(!appearance.Driver || !appearance.BakedBody || ReadField(targetVis,"m_bodyModel") as SkinnedMeshRenderer!=appearance.Driver)throw new Exception("Could not bind armor stand to posed player body");
            // Rejects bodies with any side above 3 units, or with a squared diagonal under 0.04,
            // meaning a diagonal under 0.2.
            Vector3 extent=combined.size;if(Mathf.Max(extent.x,Mathf.Max(extent.y,extent.z))>3f||extent.sqrMagnitude<0.04f)throw new Exception("Invalid body geometry in game units: "+combined+"; authored player root scale="+source.transform.localScale);
            corpse.transform.localScale=Vector3.one;
            // Fitted poses are lifted so the floor sits 0.005 (poses 2 and 3) or 0.025 above the
            // root, falling back to the bounds bottom. Example: pose 1 with a floor at −0.4 moves
            // up 0.425. PoseBridge poses are not moved.
            float groundOffset=applied?0f:(poseIndex==2||poseIndex==3?0.005f:0.025f)-(floorLocalY??combined.min.y);
            corpse.transform.localPosition+=Vector3.up*groundOffset;
            if(ExportBlender)PoseBridge.Export(poseIndex,sk,root.transform,rigid,DebugInfo,delegate(string m){Logger.LogWarning(m);});
            if(!Headless && poseIndex>=11)
                WeaponVisuals.Add(root,Bone("Spine2"),poseIndex,DebugInfo,delegate(string m){Logger.LogWarning(m);});
            int pieceLayer=LayerMask.NameToLayer("piece");
            // Moves every object under the root, including the stand's own, onto the piece layer
            // when that layer exists.
            if(pieceLayer>=0)foreach(Transform trInLayer in root.GetComponentsInChildren<Transform>(true))trInLayer.gameObject.layer=pieceLayer;
            // From here on, interaction boxes are built from the baked body. Positions include the
            // ground lift, because the corpse was moved first.
            Vector3[] baked=appearance.BakedBody.GetComponent<MeshFilter>().sharedMesh.vertices;Matrix4x4 bodyToRoot=root.transform.worldToLocalMatrix*appearance.BakedBody.transform.localToWorldMatrix;
            Transform[] attachments=new[]{"Hips","Spine","Spine1","Spine2","Neck","Head","LeftArm","LeftForeArm","LeftHand","RightArm","RightForeArm","RightHand","LeftUpLeg","LeftLeg","LeftFoot","RightUpLeg","RightLeg","RightFoot"}.Select(Bone).Where(delegate(Transform t){return t;}).ToArray();
            string Region(string name){if(name=="Head"||name=="Neck")return "Head";if(name.StartsWith("Left",StringComparison.Ordinal))return name=="LeftUpLeg"||name=="LeftLeg"||name=="LeftFoot"?"LeftLeg":"LeftArm";if(name.StartsWith("Right",StringComparison.Ordinal))return name=="RightUpLeg"||name=="RightLeg"||name=="RightFoot"?"RightLeg":"RightArm";return "Torso";}
            // Each attachment's center is the midpoint between the bone and its first child among
            // the attachments, or the bone itself. These centers serve as the nearest-bone
            // fallback for vertices without usable weights.
            var indices=new Dictionary<Transform,int>();Vector3[] attachmentCenters=new Vector3[attachments.Length];for(int i=0;i<attachments.Length;i++){Transform t=attachments[i];indices[t]=i;Transform child=attachments.FirstOrDefault(delegate(Transform c){return c.parent==t;});attachmentCenters[i]=root.transform.InverseTransformPoint(child?(t.position+child.position)*0.5f:t.position);}
            // Weights are used only from a readable mesh. Otherwise every vertex is assigned by
            // distance.
            BoneWeight[] bodyWeights=new BoneWeight[0];if(sk.sharedMesh.isReadable)bodyWeights=sk.sharedMesh.boneWeights;
            Transform[] skinBones=sk.bones;int[] skinToAttachment=new int[skinBones.Length];
            for(int boneIndex=0;boneIndex<skinBones.Length;boneIndex++){skinToAttachment[boneIndex]=-1;for(Transform ancestor=skinBones[boneIndex];ancestor && ancestor!=corpse.transform;ancestor=ancestor.parent){int found;if(indices.TryGetValue(ancestor,out found)){skinToAttachment[boneIndex]=found;break;}}}
            Bounds[] boneBounds=new Bounds[attachments.Length];bool[] hasBone=new bool[attachments.Length];
            for(int vertex=0;vertex<baked.Length;vertex++)
            {
                Vector3 p=bodyToRoot.MultiplyPoint3x4(baked[vertex]);int attached=-1;
                if(bodyWeights.Length==baked.Length){BoneWeight w=bodyWeights[vertex];int influence=w.boneIndex0;float strongest=w.weight0;if(w.weight1>strongest){influence=w.boneIndex1;strongest=w.weight1;}if(w.weight2>strongest){influence=w.boneIndex2;strongest=w.weight2;}if(w.weight3>strongest){influence=w.boneIndex3;}if(influence>=0&&influence<skinToAttachment.Length)attached=skinToAttachment[influence];}
                if(attached<0){float best=float.PositiveInfinity;for(int i=0;i<attachmentCenters.Length;i++){float d=(p-attachmentCenters[i]).sqrMagnitude;if(d<best){best=d;attached=i;}}}
                if(attached>=0){if(!hasBone[attached]){boneBounds[attached]=new Bounds(p,Vector3.zero);hasBone[attached]=true;}else boneBounds[attached].Encapsulate(p);}
            }
            int colliderCount=0;
            var groups=new Dictionary<string,Bounds>();
            // Bone boxes are merged into six regions: Head (head and neck), Torso, and the left
            // and right arms and legs.
            for(int i=0;i<boneBounds.Length;i++)if(hasBone[i]){string group=Region(attachments[i].name);if(groups.TryGetValue(group,out Bounds old)){old.Encapsulate(boneBounds[i]);groups[group]=old;}else groups[group]=boneBounds[i];}
            // Pads each box by 0.035 with a 0.065 minimum per side. The bottom is kept at least
            // 0.005 above the root, and the top at least 0.025 above the bottom. Example: center y
            // 0.01 and height 0.1 become height 0.135, clipped to bottom 0.005 and top 0.0775.
            // Each box carries a CorpseInteraction pointing to the stand.
            void AddInteraction(Bounds box)
            {
                Vector3 size=box.size+Vector3.one*0.035f;
                size=new Vector3(Mathf.Max(0.065f,size.x),Mathf.Max(0.065f,size.y),Mathf.Max(0.065f,size.z));
                Vector3 centre=box.center;
                float bottom=Mathf.Max(0.005f,centre.y-size.y*0.5f);
                float top=Mathf.Max(bottom+0.025f,centre.y+size.y*0.5f);
                centre.y=(bottom+top)*0.5f;
                size.y=top-bottom;
                GameObject interaction=new GameObject("BodyInteraction");
                interaction.transform.SetParent(root.transform,false);
                interaction.layer=root.layer;
                interaction.AddComponent<CorpseInteraction>().Stand=root.GetComponent<ArmorStand>();
                BoxCollider collider=interaction.AddComponent<BoxCollider>();
                collider.center=centre;collider.size=size;collider.isTrigger=false;collider.enabled=true;
                colliderCount++;
            }
            foreach(Bounds group in groups.Values)AddInteraction(group);
            // The fallback box adds groundOffset because combined was measured before the lift.
            if(colliderCount==0)AddInteraction(new Bounds(combined.center+Vector3.up*groundOffset,combined.size));
            DebugInfo(string.Format("{0}: static renderers={1}, body bounds={2}, ground offset={3}, primitive interaction boxes={4}, fixedScale=1.0",root.name,rendererCount,combined,groundOffset,colliderCount));
            DebugInfo(string.Format("Corpse pose {0} created; eye-close blend shape found: {1}",poseIndex,eyesClosed));
            return runtimeHelmet;
        }
        /// <summary>
        /// Recomputes each contact bone's bind-to-root matrix from the current pose.
        /// MeasureContacts calls it before every measurement.
        /// </summary>
        static void ComputeContactMatrices(ref PoseConstraints constraints,ref PoseRuntime runtime)
        {
            Matrix4x4 worldToPlane=runtime.planeFrame.worldToLocalMatrix;
            for(int boneIndex=0;boneIndex<constraints.contactBones.Length;boneIndex++)
                runtime.matricesContact[boneIndex]=worldToPlane*constraints.contactBones[boneIndex].localToWorldMatrix*constraints.bindContact[boneIndex];
        }
        /// <summary>
        /// Skins one contact vertex into root space with renormalized weights. A vertex with no
        /// positive weight is returned in bind space unchanged.
        /// </summary>
        static Vector3 SkinContact(int i,ref PoseConstraints constraints,ref PoseRuntime runtime)
        {BoneWeight w=constraints.contactWeights[i];Vector3 v=constraints.contactVertices[i],result=Vector3.zero;float sum=0;if(w.weight0>0){result+=runtime.matricesContact[w.boneIndex0].MultiplyPoint3x4(v)*w.weight0;sum+=w.weight0;}if(w.weight1>0){result+=runtime.matricesContact[w.boneIndex1].MultiplyPoint3x4(v)*w.weight1;sum+=w.weight1;}if(w.weight2>0){result+=runtime.matricesContact[w.boneIndex2].MultiplyPoint3x4(v)*w.weight2;sum+=w.weight2;}if(w.weight3>0){result+=runtime.matricesContact[w.boneIndex3].MultiplyPoint3x4(v)*w.weight3;sum+=w.weight3;}return sum>0.0001f?result/sum:v;}
        /// <summary>
        /// Resets every minimum to +∞, then records each finite vertex height into the overall
        /// minimum, its part and its knee zone. Parts or zones with no vertices stay infinite.
        /// </summary>
        static void MeasureContacts(ref PoseConstraints constraints,ref PoseRuntime runtime)
        {ComputeContactMatrices(ref constraints,ref runtime);for(int i=0;i<runtime.mins.Length;i++)runtime.mins[i]=float.PositiveInfinity;for(int i=0;i<constraints.contactVertices.Length;i++){float y=SkinContact(i,ref constraints,ref runtime).y;if(float.IsNaN(y)||float.IsInfinity(y))continue;runtime.mins[20]=Mathf.Min(runtime.mins[20],y);int part=runtime.vertexPart[i];if(part>=0)runtime.mins[part]=Mathf.Min(runtime.mins[part],y);int knee=runtime.nearKnee[i];if(knee>=0)runtime.mins[knee]=Mathf.Min(runtime.mins[knee],y);}}
        /// <summary>
        /// Cost is the squared error from each target height, with knees weighted ×3, skipping
        /// empty parts. On top of that, any part more than 6 mm below the fixed floor adds 24 × the
        /// depth squared. Example: a hand 0.02 below the floor adds 24 × 0.014², about 0.0047.
        /// </summary>
        static float ContactCost(ref PoseConstraints constraints,ref PoseRuntime runtime,ref FloorFitter fitter)
        {MeasureContacts(ref constraints,ref runtime);float cost=0;foreach(var target in fitter.targets){float m=runtime.mins[target.Key];if(float.IsInfinity(m))continue;float d=m-runtime.floor-target.Value;cost+=d*d*(target.Key>=18?3:1);}for(int i=0;i<18;i++)if(!float.IsInfinity(runtime.mins[i])){float below=Mathf.Max(0,runtime.floor-runtime.mins[i]-0.006f);cost+=below*below*24;}return cost;}
        /// <summary>
        /// Leaves the joint rotated to the given angle as a side effect. It adds 2.5e-7 × offset²
        /// for every joint, so equal contact costs favor smaller rotations. Example: a 16° offset
        /// adds 0.000064.
        /// </summary>
        static float EvaluateOffset(int index,float angle,ref PoseConstraints constraints,ref PoseRuntime runtime,ref FloorFitter fitter)
        {fitter.joints[index].localRotation=Quaternion.AngleAxis(angle,fitter.axes[index])*fitter.initial[index];float cost=ContactCost(ref constraints,ref runtime,ref fitter);for(int j=0;j<fitter.offsets.Count;j++){float o=j==index?angle:fitter.offsets[j];cost+=o*o*0.00000025f;}return cost;}
    }
}
