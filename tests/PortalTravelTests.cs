/*
 * Drives the portal picker and management screens end to end in a hand-built world, then checks
 * the pure rules behind them. PortalWorld sets up three tagged portals and a ward, places the
 * player inside the Home portal's trigger and waits until the picker opens on the large map. Each
 * test clicks rows or stars, searches or edits, then checks the player's last message, position,
 * map mode and portal data. The remaining tests cover PortalRules.Judge's refusal order, the
 * creator-bindings file format, and the favourites limits and resolution.
 */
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
    /// <summary>A playing server with portals home, mine and a hall inside another player's ward, or with
    /// client set the same process playing peer 2 of that server; the player has walked into home and the
    /// picker is open on the large map.</summary>
    sealed class PortalWorld : System.IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the plug-in is loaded over its
        /// fresh config folder before any of the world below exists.
        /// </summary>
        readonly PluginHost _host = new PluginHost();
        readonly List<GameObject> _made = new List<GameObject>();
        public readonly Minimap Map;
        public readonly Player Player;
        public readonly Dictionary<string, TeleportWorld> Portals = new Dictionary<string, TeleportWorld>();

        public PortalWorld(bool client = false)
        {
            new ZDOMan(1);
            GameObject world = Make("world");
            world.AddComponent<ZNet>(); ZNetScene scene = world.AddComponent<ZNetScene>(); world.AddComponent<ZoneSystem>();
            // Registers the portal_wood hash as a portal prefab; the three portals below are
            // created under that name.
            world.AddComponent<Game>().PortalPrefabHash.Add("portal_wood".GetStableHashCode());
            // An inactive guard_stone prefab with PrivateArea matches, by prefab hash, the ward
            // ZDO created further down.
            GameObject wardKind = Make("guard_stone"); wardKind.SetActive(false); wardKind.AddComponent<PrivateArea>(); scene.m_prefabs.Add(wardKind);
            Map = FullMapTests.MakeMap();
            // Home sits at the origin where the player spawns, Mine 300 along x, and Hall 900
            // along z.
            foreach (var (tag, at) in new[] { ("Home", Vector3.zero), ("Mine", new Vector3(300f, 0f, 0f)), ("Hall", new Vector3(0f, 0f, 900f)) })
            {
                GameObject go = Make("portal_wood"); go.transform.position = at;
                go.AddComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tag, tag);
                Portals[tag] = go.AddComponent<TeleportWorld>();
                GameObject arch = Make("trigger"); arch.transform.SetParent(go.transform, false);
                arch.AddComponent<BoxCollider>().isTrigger = true; arch.AddComponent<TeleportWorldTrigger>();
            }
            // The ward is enabled, sits close to Hall and was created by player 22, while the
            // local player's id is 11, so picking Hall is refused.
            ZDO ward = ZDOMan.instance.CreateNewZDO(new Vector3(2f, 0f, 902f), "guard_stone".GetStableHashCode());
            ward.Set(ZDOVars.s_enabled, true); ward.Set(ZDOVars.s_creator, 22L);
            // As peer 2 of server peer 1, whose handshake reports travel as supported.
            if (client) { ZNet.instance.JoinAsClient(1, 2); CyriBex.Core.ModuleSetParity.Report("travel", CyriBex.Core.ModulePresence.Supported); }
            Player = PluginHost.SpawnLocalPlayer();
            Player.m_nview.GetZDO().Set(ZDOVars.s_playerID, 11L);
            Frames.Step();
            // The player is placed inside Home's trigger, and after 0.3 simulated seconds the
            // picker is open.
            Frames.Enter(Portals["Home"].GetComponentInChildren<Collider>(), Player.GetComponent<Collider>());
            Wait(0.3f);
        }

        GameObject Make(string name) { var go = new GameObject(name); _made.Add(go); return go; }
        /// <summary>
        /// Advances in 0.1-second frames until the summed time reaches the requested seconds.
        /// </summary>
        public static void Wait(float seconds) { for (float t = 0f; t < seconds; t += 0.1f) Frames.Step(0.1f); }
        public KitRow[] Rows => Map.m_largeRoot.GetComponentsInChildren<KitRow>(false);
        public static KitButton Star(KitRow row) => row.GetComponentsInChildren<KitButton>().First(b => b.Glyph == "star");

        /// <summary>
        /// Undoes the setup in order: world objects, then map and player, then network singletons,
        /// then the reported travel presence and session id, and finally the plug-in.
        /// </summary>
        public void Dispose()
        {
            foreach (GameObject go in _made) Object.Destroy(go);
            FullMapTests.Drop(Map, Player);
            ZNet.instance = null; ZRoutedRpc.instance = null; ZNetScene.instance = null; ZDOMan.instance = null;
            CyriBex.Core.ModuleSetParity.Report("travel", CyriBex.Core.ModulePresence.Present);
            ZDOMan.SetSessionID(1);
            _host.Dispose();
        }
    }

    [Fact]
    public void WalkingIntoAPortalListsTheOthersAndAPickMovesThePlayerUnlessAWardShutsHimOut()
    {
        using var world = new PortalWorld();
        // The creator file is not UTF-8: it is refused when the host's character is set, and left as it was.
        Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID = new Splatform.PlatformUserID("Steam", "1001");
        string bindings = Path.Combine(BepInEx.Paths.ConfigPath, "cyribex.travel.player-bindings.v1.tsv");
        File.WriteAllBytes(bindings, new byte[] { (byte)'7', (byte)'\t', 0xC3, 0x28, (byte)'\n' });
        ZNet.instance.SetCharacterID(world.Player.GetZDOID());
        // The platform user is reset so later steps and tests run without it.
        Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID = default;
        Assert.Equal(5, File.ReadAllBytes(bindings).Length);

        Assert.Equal(Minimap.MapMode.Large, world.Map.m_mode);
        KitRow[] rows = world.Rows;
        // The listing leaves out Home, the portal the player stands in, and lists Mine before
        // Hall.
        Assert.Equal(new[] { "Mine", "Hall" }, rows.Select(r => r.Label));
        // Hall lies inside another player's ward, so picking it leaves the player in place with a
        // no-access message and the map still large.
        rows[1].Click();
        PortalWorld.Wait(0.3f);
        Assert.Equal("$piece_noaccess", world.Player.m_lastMessage);
        Assert.Equal(Minimap.MapMode.Large, world.Map.m_mode);

        rows[0].Click();
        // Steps at least three frames, then keeps going while the teleport runs, up to a hundred
        // frames.
        for (int i = 0; i < 100 && (i < 3 || world.Player.IsTeleporting()); i++) Frames.Step(0.1f);
        // The player lands at (300, 1, 1) by Mine, and the map goes back to small.
        Assert.Equal(new Vector3(300f, 1f, 1f), world.Player.transform.position);
        Assert.Equal(Minimap.MapMode.Small, world.Map.m_mode);
    }

    [Fact]
    public void AClientOfAServerRunningTravelPicksFromTheServersListAndIsRefusedAPortalTheServerNoLongerHas()
    {
        using var world = new PortalWorld(client: true);
        Assert.Equal(Minimap.MapMode.Large, world.Map.m_mode);
        Assert.Equal(new[] { "Mine", "Hall" }, world.Rows.Select(r => r.Label));

        // Destroying Hall's ZDO after the list was shown makes the click fail with a message and
        // refreshes the list without Hall.
        ZDOMan.instance.HandleDestroyedZDO(world.Portals["Hall"].m_nview.GetZDO().m_uid);
        world.Rows[1].Click();
        PortalWorld.Wait(1f);
        Assert.Equal("That portal is gone", world.Player.m_lastMessage);
        Assert.Equal(new[] { "Mine" }, world.Rows.Select(r => r.Label));

        world.Rows[0].Click();
        for (int i = 0; i < 100 && (i < 3 || world.Player.IsTeleporting()); i++) Frames.Step(0.1f);
        Assert.Equal(new Vector3(300f, 1f, 1f), world.Player.transform.position);
        Assert.Equal(Minimap.MapMode.Small, world.Map.m_mode);
    }

    [Fact]
    public void SearchNarrowsThePickerAndAStarredPortalStaysMarkedAfterThePlayerReloads()
    {
        using var world = new PortalWorld();
        KitSearch search = world.Map.m_largeRoot.GetComponentInChildren<KitSearch>();
        // Typing "ha" keeps Hall but not Mine, so matching ignores letter case.
        search.Type("ha");
        Frames.Step();
        Assert.Equal(new[] { "Hall" }, world.Rows.Select(r => r.Label));
        search.Type("");
        Frames.Step();
        PortalWorld.Star(world.Rows.First(r => r.Label == "Hall")).Click();
        PortalWorld.Wait(1f);

        // Saving, clearing custom data and loading again shows the star lives in the saved player
        // data; after the reload, starred Hall is listed first.
        var saved = new ZPackage();
        world.Player.Save(saved);
        world.Player.m_customData.Clear();
        saved.SetPos(0);
        world.Player.Load(saved);
        PortalWorld.Wait(4.5f);
        Assert.Equal(new[] { "Hall", "Mine" }, world.Rows.Select(r => r.Label));
        Assert.Equal(new[] { true, false }, world.Rows.Select(r => PortalWorld.Star(r).Selected));
    }

    [Fact]
    public void ManagementButtonListsThePortalsAndSavingAnEditChangesThePortalOnTheServer()
    {
        using var world = new PortalWorld();
        // Press reports true for the portal_management button; opening it switches the map to
        // small, and the newest dialog lists all three portals, Home included.
        Assert.True(CyriBex.Core.SettingsWindow.Press("portal_management"));
        Frames.Step();
        Assert.Equal(Minimap.MapMode.Small, world.Map.m_mode);
        KitDialog list = Object.FindObjectsOfType<KitDialog>().Last();
        Assert.Equal(new[] { "Home", "Mine", "Hall" }, list.GetComponentsInChildren<KitRow>().Select(r => r.Label));

        list.GetComponentsInChildren<KitRow>().First(r => r.Label == "Mine").Click();
        KitDialog edit = Object.FindObjectsOfType<KitDialog>().Last();
        // Chooses the Admin access segment for Mine and saves; the assert below reads the new
        // value back from the portal's ZDO.
        edit.GetComponentInChildren<KitSegmented>().Click((int)PortalAccess.Admin);
        edit.GetComponentsInChildren<KitButton>().First(b => b.Label == "Save").Click();
        Frames.Step();
        Assert.Equal("Portal updated", world.Player.m_lastMessage);
        Assert.Equal((int)PortalAccess.Admin, world.Portals["Mine"].m_nview.GetZDO().GetInt("mw.travel.portal_access", 0));
    }

    /// <summary>
    /// Starts each case from a check that passes with Ok and lets the caller change fields; setting
    /// two failures at once shows which one Judge reports first.
    /// </summary>
    static PortalVerdict Judge(System.Func<PortalTravelCheck, PortalTravelCheck> change) => PortalRules.Judge(change(new PortalTravelCheck
    {
        Serving = true, SourceFound = true, TargetFound = true, PlayerDistance = 3f,
        SourceAccess = PortalAccess.Private, SourceOwned = true, TargetAccess = PortalAccess.Private, TargetOwned = true,
    }));

    [Fact]
    public void JudgeRefusesInOrderAndAdminsPassOwnership()
    {
        Assert.Equal(PortalVerdict.Ok, Judge(c => c));
        // Together these cases fix the refusal order: off, blocked, boss-blocked, missing source,
        // too far (NaN included), source denied, same target, missing target, target denied.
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
        // An admin passes even without owning either portal and with Admin access set on the
        // target.
        Assert.Equal(PortalVerdict.Ok, Judge(c => { c.SourceOwned = c.TargetOwned = false; c.TargetAccess = PortalAccess.Admin; c.Admin = true; return c; }));
    }

    [Fact]
    public void CreatorBindingsRefuseABrokenFileWholeAndKeepTheFirstBinding()
    {
        // Each text breaks one rule: no final newline, id 0, a non-numeric id, a space in the
        // account, an empty account, a repeated id, or an extra field. One bad line refuses the
        // whole file.
        foreach (string bad in new[] { "7\tSteam_1", "0\tSteam_1\n", "x\tSteam_1\n", "7\tSteam 1\n", "7\t\n", "7\tSteam_1\n7\tSteam_2\n", "7\tSteam_1\textra\n" })
            Assert.Throws<InvalidDataException>(() => PortalCreatorBindings.Read(bad));
        // Negative ids are accepted.
        PortalCreatorBindings read = PortalCreatorBindings.Read("7\tSteam_1\n-8\tSteam_2\n");
        Assert.True(read.Matches(-8, "Steam_2"));
        Assert.False(read.Matches(7, "Steam_2"));

        var written = new List<string>();
        // Present returns the account already bound to 7 without writing, and gives null for an
        // account containing a space. An exception from the writer propagates and leaves no
        // binding for 9.
        Assert.Equal("Steam_1", read.Present(7, "Steam_9", (id, account) => written.Add(account)));
        Assert.Null(read.Present(9, "Steam 9", (id, account) => written.Add(account)));
        Assert.Throws<IOException>(() => read.Present(9, "Steam_9", (id, account) => throw new IOException()));
        Assert.False(read.Matches(9, "Steam_9"));
        Assert.Empty(written);
    }

    [Fact]
    public void FavouriteTextIsRefusedWholeWhenItBreaksALimitOrRepeatsAnEntry()
    {
        Assert.True(PortalFavoriteRules.TryRead(null, out var none) && none.Count == 0);
        Assert.True(PortalFavoriteRules.TryRead("[{\"Token\":5},{\"Tag\":\"Hut\",\"X\":1}]", out var read) && read.Count == 2);
        // 65 entries, one more than the 64 that favourites hold in the last test.
        string many = "[" + string.Join(",", Enumerable.Range(1, 65).Select(i => "{\"Token\":" + i + "}")) + "]";
        // The refused texts are: over 32768 characters, not JSON, JSON null, too many entries, a
        // null entry, token 0, a 65-character tag, a NaN coordinate, a repeated token, and a
        // repeated place. Each refusal also leaves the output list empty rather than null.
        foreach (string bad in new[] { new string(' ', 32769), "not json", "null", many, "[null]", "[{\"Token\":0}]",
            "[{\"Tag\":\"" + new string('a', 65) + "\"}]", "[{\"Tag\":\"Hut\",\"X\":NaN}]", "[{\"Token\":5},{\"Token\":5}]",
            "[{\"Tag\":\"Hut\",\"X\":1},{\"Tag\":\"Hut\",\"X\":1}]" })
        {
            Assert.False(PortalFavoriteRules.TryRead(bad, out var entries));
            Assert.Empty(entries);
        }
    }

    /// <summary>
    /// Builds a listing entry with key (1, id); in these tests, saved entries with token 0 are
    /// matched by tag and X instead.
    /// </summary>
    static PortalEntry Entry(uint id, long token, string tag, float x) => new PortalEntry { Key = new PortalKey(1, id), Token = token, Tag = tag, X = x };

    [Fact]
    public void FavouritesByPlaceMatchOnlyAUniqueLocationAndBecomeTokensOnceKnown()
    {
        var portals = new List<PortalEntry> { Entry(1, 0, "Twin", 5f), Entry(2, 0, "Twin", 5f), Entry(3, 0, "Hut", 9f), Entry(4, 70, "Hall", 2f) };
        // The two Twins share a tag and X, so neither is unique; the Hut and the tokened Hall are.
        PortalFavoriteRules.MarkUniqueLocations(portals);
        Assert.Equal(new[] { false, false, true, true }, portals.Select(p => p.UniqueLocation));

        var saved = new List<PortalFavoriteRules.Entry>();
        // A portal with no token and no unique place cannot be starred; the return value reports
        // whether the toggle was accepted.
        Assert.False(PortalFavoriteRules.ToggleFavorite(saved, portals[0]));
        Assert.True(PortalFavoriteRules.ToggleFavorite(saved, portals[2]));
        Assert.True(PortalFavoriteRules.ToggleFavorite(saved, portals[3]));
        // A place entry matching both Twins resolves to nothing, so Resolve returns only keys 3
        // and 4 and leaves the saved list unchanged.
        saved.Add(new PortalFavoriteRules.Entry { Tag = "Twin", X = 5f });
        Assert.Equal(new[] { new PortalKey(1, 3), new PortalKey(1, 4) }, PortalFavoriteRules.Resolve(saved, portals, out bool changed).OrderBy(k => k.Id));
        Assert.False(changed);

        // The hut gets its token: its place entry becomes a token entry; a second place entry for
        // an already listed token is dropped.
        portals[2].Token = 80;
        saved.Add(new PortalFavoriteRules.Entry { Tag = "Hall", X = 2f });
        PortalFavoriteRules.Resolve(saved, portals, out changed);
        Assert.True(changed);
        // The Hut's place entry became token 80 and token 70 stayed. The Twin place entry stayed
        // at 0, and the new Hall place entry was dropped because token 70 is already listed.
        Assert.Equal(new long[] { 80, 70, 0 }, saved.Select(e => e.Token));
        // Toggling an already starred portal removes it and still returns true.
        Assert.True(PortalFavoriteRules.ToggleFavorite(saved, portals[2]));
        Assert.Equal(new long[] { 70, 0 }, saved.Select(e => e.Token));

        // At 64 entries the oldest makes room.
        saved = Enumerable.Range(1, 64).Select(i => new PortalFavoriteRules.Entry { Token = 100 + i }).ToList();
        PortalFavoriteRules.ToggleFavorite(saved, portals[3]);
        Assert.Equal(64, saved.Count);
        // Tokens 101 to 164 fill all 64 slots, so adding Hall's token 70 drops 101 from the front
        // and appends 70 at the end.
        Assert.Equal(new long[] { 102, 70 }, new[] { saved[0].Token, saved[63].Token });
    }
}
