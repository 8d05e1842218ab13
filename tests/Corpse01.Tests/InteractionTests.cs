/*
 * Tests the hover text, dressing, searching and appearance of spawned bodies through commands:
 * look sets the hovered body, use offers an item to it, and interact searches or strips it. Slot
 * contents are read back from the body's ZDO as n_item values, and the appearance from
 * corpse_groom_v1. Saved creates a body whose ZDO already holds an appearance, as if loaded from a
 * save.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class InteractionTests
{
    /// <summary>
    /// Hair tints indexed by the third field of a saved appearance, 0 to 4; a larger value must
    /// give the last one.
    /// </summary>
    static readonly Color[] Tones = { new Color(0.2f, 0.12f, 0.075f), new Color(0.36f, 0.22f, 0.13f), new Color(0.6f, 0.42f, 0.24f), new Color(0.78f, 0.67f, 0.46f), new Color(0.62f, 0.6f, 0.56f) };

    /// <summary>
    /// Searches inactive children too, so an empty result means the objects are gone, not just
    /// hidden.
    /// </summary>
    static GameObject[] Groom(GameObject body) => body.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("CorpseAppearance_")).Select(t => t.gameObject).ToArray();

    /// <summary>A body the world brings in from a save that already holds an appearance value.</summary>
    static GameObject Saved(string prefab, string appearance)
    {
        var zdo = new ZDO(prefab.GetStableHashCode(), Vector3.zero, Quaternion.identity);
        // Set before CreateObject, so the value is present from the moment the object exists.
        zdo.Set("corpse_groom_v1", appearance);
        return ZNetScene.instance.CreateObject(zdo);
    }

    /// <summary>
    /// With searching off, admins see the name and both key hints while others see empty text. With
    /// default config, a non-admin sees only the Search hint.
    /// </summary>
    [Fact]
    public void AdminsSeeNameAndKeyHintsOthersTheSearchHint()
    {
        using (var world = new World("[Permissions]\nPlayersCanSearch = false\n", "-admin"))
        {
            GameObject body = world.Make("spawn prop_boby_3 0 0 0");
            Assert.Equal("hover name: prop boby 3\nhover text: prop boby 3\n            [<color=yellow><b>1-8</b></color>] Attach equipment\n            [<color=yellow><b>E</b></color>] Remove equipment",
                world.Run("look " + World.Id(body)).Replace("\r", ""));
            world.Run("admin off");
            Assert.Equal("hover name: \nhover text: ", world.Run("look " + World.Id(body)).Replace("\r", ""));
        }
        using (var world = new World())
        {
            GameObject body = world.Make("spawn prop_boby_3 0 0 0");
            Assert.EndsWith("hover text: [<color=yellow><b>E</b></color>] Search", world.Run("look " + World.Id(body)));
        }
    }

    [Fact]
    public void AdminsDressBodiesInTheFirstFreeCompatibleSlotAndHelmetOnlyBodiesTakeHelmetsOnly()
    {
        using (var world = new World("", "-admin"))
        {
            // The spawned helmet fills slot 0, so the chest goes to slot 1 and a second helmet
            // finds no free helmet slot.
            GameObject body = world.Make("spawn prop_boby_3 0 0 0 HelmetIron");
            world.Run("look " + World.Id(body));
            Assert.StartsWith("use ArmorIronChest: accepted", world.Run("use ArmorIronChest"));
            Assert.Equal("ArmorIronChest", World.Zdo(body).GetString("1_item"));
            Assert.StartsWith("use HelmetLeather: refused", world.Run("use HelmetLeather"));
            GameObject helmetOnly = world.Make("spawn prop_boby_6 2 0 0");
            world.Run("look " + World.Id(helmetOnly));
            // Body 6 takes helmets only, so the chest is refused and the helmet lands in slot 0.
            Assert.StartsWith("use ArmorIronChest: refused", world.Run("use ArmorIronChest"));
            Assert.StartsWith("use HelmetIron: accepted", world.Run("use HelmetIron"));
            Assert.Equal("HelmetIron", World.Zdo(helmetOnly).GetString("0_item"));
            world.Run("admin off");
            world.Run("look " + World.Id(body));
            // As a non-admin, interact searches the body and takes its helmet. Dressing is then
            // refused even though the helmet slot is free.
            world.Run("interact");
            Assert.StartsWith("use HelmetIron: refused", world.Run("use HelmetIron"));
        }
    }

    [Fact]
    public void SearchingTakesOneItemPerPressAndIgnoresHeldInput()
    {
        using (var world = new World())
        {
            GameObject body = world.Make("spawn prop_boby_3 0 0 0 HelmetIron ArmorIronChest");
            world.Run("look " + World.Id(body));
            // Held input does nothing. Each press takes the item in the lowest filled slot, clears
            // that slot and leaves the rest, and an emptied body gives nothing.
            Assert.StartsWith("interact: nothing", world.Run("interact hold"));
            Assert.Equal("interact: done; inventory: [HelmetIron]", world.Run("interact"));
            Assert.Equal("", World.Zdo(body).GetString("0_item"));
            Assert.Equal("ArmorIronChest", World.Zdo(body).GetString("1_item"));
            Assert.Equal("interact: done; inventory: [HelmetIron, ArmorIronChest]", world.Run("interact"));
            Assert.StartsWith("interact: nothing", world.Run("interact"));
        }
    }

    [Fact]
    public void AppearanceIsChosenOnceSavedTintedAndHiddenOrShownAsTheHelmetDemands()
    {
        using (var world = new World("", "-admin"))
        {
            GameObject body = world.Make("spawn prop_boby_3 0 0 0");
            world.Run("wait 2");
            string saved = World.Zdo(body).GetString("corpse_groom_v1");
            // The format is Hair<n>|Beard<n>|tone, with tone 0 to 4. The groom objects must be
            // named after the first two fields, hang from the mount and carry Tones[tone] as hair
            // colour.
            Assert.Matches(@"^Hair\d+\|Beard\d+\|[0-4]$", saved);
            string[] parts = saved.Split('|');
            GameObject[] groom = Groom(body);
            Assert.Equal(new[] { "CorpseAppearance_" + parts[0], "CorpseAppearance_" + parts[1] }, groom.Select(g => g.name));
            Transform mount = body.GetComponent<CorpseGroom>().Mount;
            Assert.All(groom, g => Assert.Same(mount, g.transform.parent));
            Assert.All(groom, g => Assert.Equal(Tones[int.Parse(parts[2])], g.GetComponent<Renderer>().sharedMaterial.GetColor("_HairColor")));
            world.Run("look " + World.Id(body));
            world.Run("use HelmetLeather");
            world.Run("wait 1");
            // The leather helmet keeps hair and beard and the iron one removes both. Taking the
            // iron one off brings back the same saved appearance rather than a new one.
            Assert.Equal(2, Groom(body).Length);
            world.Run("interact");
            world.Run("use HelmetIron");
            world.Run("wait 1");
            Assert.Empty(Groom(body));
            world.Run("interact");
            world.Run("wait 2");
            Assert.Equal(2, Groom(body).Length);
            Assert.Equal(saved, World.Zdo(body).GetString("corpse_groom_v1"));
        }
    }

    [Fact]
    public void StaticBodyHairFollowsTheHelmetAndTheHelmetHangsAtTheBakedHead()
    {
        using (var world = new World("", "-admin"))
        {
            // Body 6 keeps fixed hair renderers. They are turned off while a helmet hangs at the
            // mount's joint as attach(Clone), and turned on again once it is taken off.
            GameObject body = world.Make("spawn prop_boby_6 0 0 0");
            Renderer[] hair = body.GetComponent<CorpseStaticGroom>().Hair;
            Assert.NotEmpty(hair);
            world.Run("look " + World.Id(body));
            world.Run("use HelmetIron");
            world.Run("wait 1");
            Transform joint = body.GetComponent<CorpseHelmetMount>().Joint;
            Assert.Single(joint.Cast<Transform>(), t => t.name == "attach(Clone)");
            Assert.All(hair, r => Assert.False(r.enabled));
            world.Run("interact");
            world.Run("wait 1");
            Assert.Empty(joint.Cast<Transform>());
            Assert.All(hair, r => Assert.True(r.enabled));
        }
    }

    [Fact]
    public void AMalformedSavedAppearanceIsWarnedOnceAndAToneOutOfRangeIsClamped()
    {
        using (var world = new World("", "-admin"))
        {
            GameObject broken = Saved("prop_boby_3", "Hair1|Beard1");
            GameObject bright = Saved("prop_boby_4", "Hair2|Beard1|9");
            // Four seconds give 80 frames, yet the bad two-field value must be logged only once
            // and give no groom, while tone 9 is clamped to the last tone.
            world.Run("wait 4");
            Assert.Single(world.Log.Split('\n'), l => l.Contains("invalid saved appearance Hair1|Beard1"));
            Assert.Empty(Groom(broken));
            Assert.All(Groom(bright), g => Assert.Equal(Tones[4], g.GetComponent<Renderer>().sharedMaterial.GetColor("_HairColor")));
            Assert.Equal(2, Groom(bright).Length);
        }
    }

    [Fact]
    public void StableHashMatchesTheGameHash()
    {
        // The private hash must agree with the game's GetStableHashCode for every sample name.
        MethodInfo hash = typeof(CorpseGroom).GetMethod("StableHash", BindingFlags.Static | BindingFlags.NonPublic);
        foreach (string name in new[] { "", "H", "Hair1", "Beard12", "HelmetIron" })
            Assert.Equal(name.GetStableHashCode(), (int)hash.Invoke(null, new object[] { name }));
    }
}
