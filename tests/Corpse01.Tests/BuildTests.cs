/*
 * Tests who may see, place and remove body pieces, how bodies hold up without support, which
 * object names count as bodies, and that the build menu survives a failing update. Each world test
 * starts as admin, checks the command output, then turns admin off and checks again.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class BuildTests
{
    /// <summary>
    /// Pieces joins lines with Environment.NewLine, so carriage returns are dropped before matching
    /// the two-line fragment. Ordinary pieces such as the wood floor must remain once the body
    /// category disappears.
    /// </summary>
    [Fact]
    public void MenuShowsBodiesOnlyToThoseWhoMayPlaceThem()
    {
        using (var world = new World("", "-admin"))
        {
            Assert.Contains("Loot bodies:\n  prop boby 1 (prop_boby_1)", world.Run("pieces").Replace("\r", ""));
            world.Run("admin off");
            string menu = world.Run("pieces");
            Assert.DoesNotContain("Loot bodies", menu);
            Assert.DoesNotContain("prop_boby_", menu);
            Assert.Contains("Wood floor (wood_floor)", menu);
        }
    }

    [Fact]
    public void PlacementIsRefusedToNonAdminsWhileAdminsGetAFreeGhostInMidAir()
    {
        using (var world = new World("", "-admin"))
        {
            // With no aim point, the admin's body ghost floats at (0, 1.6, 3) and still counts as
            // valid, whereas a wood floor in the same spot does not.
            string free = world.Run("build prop_boby_4");
            Assert.Contains("ghost: active=True, position=(0.00, 1.60, 3.00), status=Valid", free);
            Assert.Contains("placed prop_boby_4", free);
            Assert.Contains("status=Invalid", world.Run("build wood_floor"));
            world.Run("admin off");
            // Non-admins are refused a body even at an explicit point, while a floor is placed
            // there.
            Assert.EndsWith("refused", world.Run("build prop_boby_3 1 0 2"));
            Assert.Contains("placed wood_floor", world.Run("build wood_floor 5 0 5"));
        }
    }

    [Fact]
    public void RemovalOfBodiesIsRefusedToNonAdmins()
    {
        using (var world = new World("", "-admin"))
        {
            // Both are placed while admin; only the body is protected once admin is turned off.
            GameObject body = world.Make("build prop_boby_3 1 0 2"), floor = world.Make("build wood_floor 5 0 5");
            world.Run("admin off");
            world.Run("look " + World.Id(body));
            Assert.Equal("remove: refused", world.Run("remove"));
            // An explicit target is judged instead of the hovered body.
            MethodInfo check = AccessTools.Method(typeof(Player), "CheckCanRemovePiece");
            Assert.True((bool)check.Invoke(Player.m_localPlayer, new object[] { floor.GetComponent<Piece>() }));
            Assert.False((bool)check.Invoke(Player.m_localPlayer, new object[] { body.GetComponent<Piece>() }));
            world.Run("look " + World.Id(floor));
            Assert.Equal("remove: removed", world.Run("remove"));
            world.Run("admin on");
            world.Run("look " + World.Id(body));
            Assert.Equal("remove: removed", world.Run("remove"));
            // Unity's bool conversion turns false once the removed object is destroyed.
            Assert.False(body);
        }
    }

    [Fact]
    public void BodiesAlwaysCountAsSupportedWhileOtherPiecesInMidAirBreak()
    {
        using (var world = new World("", "-admin"))
        {
            GameObject body = world.Make("build prop_boby_4"), floor = world.Make("spawn wood_floor 0 3 0");
            // Five seconds run 100 frames of 0.05 s, enough here for the floor spawned 3 m up to
            // break while the body stays.
            world.Run("wait 5");
            Assert.True(body);
            Assert.True(body.GetComponent<WearNTear>().HaveSupport());
            Assert.False(floor);
        }
    }

    [Fact]
    public void OnlyBodyNamesOneToTwentyCountAsBodies()
    {
        // Numbers 1 to 20 count, with or without a leading zero or a (Clone) suffix. 0, 21,
        // non-numbers, an empty number, other names and null do not.
        foreach (string name in new[] { "prop_boby_1", "prop_boby_20", "prop_boby_7(Clone)", "prop_boby_07" })
            Assert.True(CorpseAdminBuild.IsCorpse(new GameObject(name)), name);
        foreach (string name in new[] { "prop_boby_0", "prop_boby_21", "prop_boby_x", "prop_boby_", "ArmorStand(Clone)" })
            Assert.False(CorpseAdminBuild.IsCorpse(new GameObject(name)), name);
        Assert.False(CorpseAdminBuild.IsCorpse(null));
    }

    [Fact]
    public void MenuListIsRestoredWhenUpdateAvailableThrows()
    {
        using (var world = new World())
        {
            PieceTable table = Player.m_localPlayer.m_buildPieces;
            var pieces = table.m_pieces;
            // A null entry makes UpdateAvailable throw; afterwards the table must hold the same
            // list instance with the bodies still in it.
            pieces.Add(null);
            Assert.Throws<NullReferenceException>(() => table.UpdateAvailable(Player.m_localPlayer));
            Assert.Same(pieces, table.m_pieces);
            Assert.Contains(pieces, p => p && p.name == "prop_boby_3");
        }
    }
}
