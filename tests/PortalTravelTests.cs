using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyriBex.Travel;
using CyriBex.Travel.Tests;
using CyriBex.UI;
using UnityEngine;
using Xunit;

public class PortalTravelTests
{
    [Fact]
    public void WalkingIntoAPortalListsTheOthersAndAPickMovesThePlayerUnlessAWardShutsHimOut()
    {
        using var host = new PluginHost();
        var made = new List<GameObject>();
        GameObject Make(string name) { var go = new GameObject(name); made.Add(go); return go; }
        new ZDOMan(1);
        GameObject world = Make("world");
        world.AddComponent<ZNet>(); ZNetScene scene = world.AddComponent<ZNetScene>(); world.AddComponent<ZoneSystem>();
        world.AddComponent<Game>().PortalPrefabHash.Add("portal_wood".GetStableHashCode());
        GameObject wardKind = Make("guard_stone"); wardKind.SetActive(false); wardKind.AddComponent<PrivateArea>(); scene.m_prefabs.Add(wardKind);
        Minimap mm = FullMapTests.MakeMap();
        Player player = PluginHost.SpawnLocalPlayer();
        player.m_nview.GetZDO().Set(ZDOVars.s_playerID, 11L);

        // The creator file is not UTF-8: it is refused when the host's character is set, and left as it was.
        Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID = new Splatform.PlatformUserID("Steam", "1001");
        string bindings = Path.Combine(BepInEx.Paths.ConfigPath, "cyribex.travel.player-bindings.v1.tsv");
        File.WriteAllBytes(bindings, new byte[] { (byte)'7', (byte)'\t', 0xC3, 0x28, (byte)'\n' });
        ZNet.instance.SetCharacterID(player.GetZDOID());
        Assert.Equal(5, File.ReadAllBytes(bindings).Length);

        TeleportWorld Portal(Vector3 at, string tag)
        {
            GameObject go = Make("portal_wood"); go.transform.position = at;
            go.AddComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tag, tag);
            TeleportWorld portal = go.AddComponent<TeleportWorld>();
            GameObject arch = Make("trigger"); arch.transform.SetParent(go.transform, false);
            arch.AddComponent<BoxCollider>().isTrigger = true; arch.AddComponent<TeleportWorldTrigger>();
            return portal;
        }
        TeleportWorld home = Portal(Vector3.zero, "Home");
        Portal(new Vector3(300f, 0f, 0f), "Mine");
        Portal(new Vector3(0f, 0f, 900f), "Hall");
        ZDO ward = ZDOMan.instance.CreateNewZDO(new Vector3(2f, 0f, 902f), "guard_stone".GetStableHashCode());
        ward.Set(ZDOVars.s_enabled, true); ward.Set(ZDOVars.s_creator, 22L);
        Frames.Step();

        Frames.Enter(home.GetComponentInChildren<Collider>(), player.GetComponent<Collider>());
        for (int i = 0; i < 3; i++) Frames.Step();
        Assert.Equal(Minimap.MapMode.Large, mm.m_mode);
        KitRow[] rows = mm.m_largeRoot.GetComponentsInChildren<KitRow>(false);
        Assert.Equal(new[] { "Mine", "Hall" }, rows.Select(r => r.Label));

        rows[1].Click();
        for (int i = 0; i < 3; i++) Frames.Step();
        Assert.Equal("$piece_noaccess", player.m_lastMessage);
        Assert.Equal(Minimap.MapMode.Large, mm.m_mode);

        rows[0].Click();
        for (int i = 0; i < 100 && (i < 3 || player.IsTeleporting()); i++) Frames.Step(0.1f);
        Assert.Equal(new Vector3(300f, 1f, 1f), player.transform.position);
        Assert.Equal(Minimap.MapMode.Small, mm.m_mode);

        foreach (GameObject go in made) Object.Destroy(go);
        FullMapTests.Drop(mm, player);
        ZNet.instance = null; ZRoutedRpc.instance = null; ZNetScene.instance = null; ZDOMan.instance = null;
        Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID = default;
    }

    static PortalVerdict Judge(System.Func<PortalTravelCheck, PortalTravelCheck> change) => PortalRules.Judge(change(new PortalTravelCheck
    {
        Serving = true, SourceFound = true, TargetFound = true, PlayerDistance = 3f,
        SourceAccess = PortalAccess.Private, SourceOwned = true, TargetAccess = PortalAccess.Private, TargetOwned = true,
    }));

    [Fact]
    public void JudgeRefusesInOrderAndAdminsPassOwnership()
    {
        Assert.Equal(PortalVerdict.Ok, Judge(c => c));
        Assert.Equal(PortalVerdict.Off, Judge(c => { c.Serving = false; c.NoPortals = true; return c; }));
        Assert.Equal(PortalVerdict.Blocked, Judge(c => { c.NoPortals = true; c.BossBlocked = true; return c; }));
        Assert.Equal(PortalVerdict.BossBlocked, Judge(c => { c.BossBlocked = true; c.SourceFound = false; return c; }));
        Assert.Equal(PortalVerdict.MissingSource, Judge(c => { c.SourceFound = false; c.PlayerDistance = float.NaN; return c; }));
        Assert.Equal(PortalVerdict.TooFar, Judge(c => { c.PlayerDistance = float.NaN; return c; }));
        Assert.Equal(PortalVerdict.TooFar, Judge(c => { c.PlayerDistance = PortalRules.ServerReach + 0.1f; return c; }));
        Assert.Equal(PortalVerdict.SourceDenied, Judge(c => { c.SourceOwned = false; c.Same = true; return c; }));
        Assert.Equal(PortalVerdict.SameTarget, Judge(c => { c.Same = true; c.TargetFound = false; return c; }));
        Assert.Equal(PortalVerdict.MissingTarget, Judge(c => { c.TargetFound = false; return c; }));
        Assert.Equal(PortalVerdict.TargetDenied, Judge(c => { c.TargetAccess = PortalAccess.Admin; return c; }));
        Assert.Equal(PortalVerdict.Ok, Judge(c => { c.SourceOwned = c.TargetOwned = false; c.TargetAccess = PortalAccess.Admin; c.Admin = true; return c; }));
    }

    [Fact]
    public void CreatorBindingsRefuseABrokenFileWholeAndKeepTheFirstBinding()
    {
        foreach (string bad in new[] { "7\tSteam_1", "0\tSteam_1\n", "x\tSteam_1\n", "7\tSteam 1\n", "7\t\n", "7\tSteam_1\n7\tSteam_2\n", "7\tSteam_1\textra\n" })
            Assert.Throws<InvalidDataException>(() => PortalCreatorBindings.Read(bad));
        PortalCreatorBindings read = PortalCreatorBindings.Read("7\tSteam_1\n-8\tSteam_2\n");
        Assert.True(read.Matches(-8, "Steam_2"));
        Assert.False(read.Matches(7, "Steam_2"));

        var written = new List<string>();
        Assert.Equal("Steam_1", read.Present(7, "Steam_9", (id, account) => written.Add(account)));
        Assert.Null(read.Present(9, "Steam 9", (id, account) => written.Add(account)));
        Assert.Throws<IOException>(() => read.Present(9, "Steam_9", (id, account) => throw new IOException()));
        Assert.False(read.Matches(9, "Steam_9"));
        Assert.Empty(written);
    }
}
