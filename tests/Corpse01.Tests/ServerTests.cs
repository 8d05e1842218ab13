/*
 * Runs two worlds: an admin world that hits a body and a wood floor with the same large damage,
 * and a headless world that checks that registered body prefabs skip visual work while spawned
 * bodies still store a grooming string in their network data.
 */
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

public class ServerTests
{
    [Fact]
    public void BodiesTakeNoDamageWhileOtherPiecesBreak()
    {
        using (var world = new World("", "-admin"))
        {
            GameObject body = world.Make("spawn prop_boby_3 0 0 0"), floor = world.Make("spawn wood_floor 3 0 0");
            world.Run("look " + World.Id(body));
            // The body still reports 400 health after 10000 damage, so the hit is ignored.
            Assert.Equal("hit 10000: health=400", world.Run("hit 10000"));
            world.Run("wait 1");
            // Unity's bool conversion is false for a destroyed object, so this shows the body
            // survived the wait.
            Assert.True(body);
            world.Run("look " + World.Id(floor));
            // The same hit breaks the floor, showing that damage itself still works.
            Assert.Equal("hit 10000: broken", world.Run("hit 10000"));
        }
    }

    [Fact]
    public void HeadlessServerBuildsNoVisualsAndOnlyRecordsTheAppearance()
    {
        using (var world = new World("[Blender]\nExportRigsOnStartup = true\n", "-nographics"))
        {
            Assert.Contains("Registered 20/20 bodies.", world.Log);
            Assert.Null(Player.m_localPlayer);
            Sprite standIcon = ZNetScene.instance.GetPrefab("ArmorStand").GetComponent<Piece>().m_icon;
            for (int id = 1; id <= 20; id++)
                Assert.Same(standIcon, PrefabManager.Instance.GetPrefab("prop_boby_" + id).GetComponent<Piece>().m_icon);
            Assert.DoesNotContain(PrefabManager.Instance.GetPrefab("prop_boby_12").GetComponentsInChildren<Transform>(true), t => t.name.StartsWith("CorpseDecor_"));
            GameObject staticBody = PrefabManager.Instance.GetPrefab("prop_boby_6");
            Assert.DoesNotContain(staticBody.GetComponentsInChildren<MeshRenderer>(true), r => r.enabled);
            Assert.Contains(staticBody.GetComponentsInChildren<BoxCollider>(true), c => c.name == "Body collider");

            GameObject body = world.Make("spawn prop_boby_3 0 0 0 HelmetIron"), stand = world.Make("spawn ArmorStand 2 0 0 HelmetIron");
            world.Run("wait 2");
            // Expected form, for example Hair3|Beard7|2: two numbered names and a digit from 0 to
            // 4.
            Assert.Matches(@"^Hair\d+\|Beard\d+\|[0-4]$", World.Zdo(body).GetString("corpse_groom_v1"));
            Assert.DoesNotContain(body.GetComponentsInChildren<Transform>(true), t => t.name.StartsWith("CorpseAppearance_") || t.name == "attach(Clone)");
            Assert.Contains(stand.GetComponentsInChildren<Transform>(true), t => t.name == "attach(Clone)");
            // Nothing is exported even though the settings ask for rig export on startup.
            Assert.Empty(Directory.GetFiles(world.Exports));
        }
    }
}
