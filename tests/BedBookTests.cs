/*
 * Tests a per-player bed book: a JSON list kept in the player's custom data under Key, from which
 * bed pins are drawn on the minimap. World builds the network and map singletons. Spawn makes the
 * local player with ID Me and can preload saved player data or raw book text before OnSpawned.
 * Place adds a bed with an optional owner, and Pins reads back the bed pins. The first three tests
 * call World and Spawn before placing any bed and destroy what they made at the end, while the
 * last two call BedBookRules directly.
 */
using System.Collections.Generic;
using CyriBex.Travel;
using CyriBex.Travel.Tests;
using UnityEngine;
using Xunit;

public class BedBookTests
{
    const long Me = 1001, Other = 2002;
    const string Key = "cyribex.travel.beds.0";

    static GameObject World()
    {
        new ZDOMan(1);
        var world = new GameObject("world");
        world.AddComponent<ZNet>(); world.AddComponent<ZNetScene>(); world.AddComponent<Minimap>();
        return world;
    }

    static Player Spawn(ZPackage saved = null, string book = null)
    {
        Player player = PluginHost.SpawnLocalPlayer();
        // Gives the player the ID Me, so beds placed with owner Me count as theirs and beds owned
        // by Other do not.
        player.m_nview.GetZDO().Set(ZDOVars.s_playerID, Me);
        // Loads from a new package made from the saved bytes, leaving the caller's package as it
        // was.
        if (saved != null) player.Load(new ZPackage(saved.GetArray()));
        // Raw book text goes in before OnSpawned, so the spawn already sees it, as the third
        // test's pins show.
        if (book != null) player.m_customData[Key] = book;
        player.OnSpawned();
        return player;
    }

    static Bed Place(Vector3 pos, long owner)
    {
        var go = new GameObject("bed");
        go.transform.position = pos;
        go.AddComponent<ZNetView>();
        Bed bed = go.AddComponent<Bed>();
        // An owner of 0 skips the ownership call and leaves the bed unowned.
        if (owner != 0L) bed.RPC_SetOwner(0L, owner, "");
        return bed;
    }

    static List<Vector3> Pins() => Minimap.instance.m_pins.FindAll(p => p.m_type == Minimap.PinType.Bed).ConvertAll(p => p.m_pos);

    [Fact]
    public void LoadedPluginKeepsUnloadedBedsForgetsDestroyedAndSavesWithThePlayer()
    {
        using var host = new PluginHost();
        GameObject world = World();
        Player player = Spawn();
        // Only the two beds owned by Me become pins; the one owned by Other does not.
        Bed far = Place(new Vector3(300, 0, 0), Me), near = Place(new Vector3(10, 0, 0), Me), theirs = Place(new Vector3(20, 0, 0), Other);
        Assert.Equal(2, Pins().Count);

        // Destroying just the Unity object, as when a bed unloads, keeps its pin.
        Object.Destroy(far.gameObject);
        Assert.Equal(2, Pins().Count);
        // A network destroy of the near bed removes it; the far pin remains, drawn 0.5 above its
        // bed at (300, 0, 0).
        ZDOMan.instance.HandleDestroyedZDO(near.m_nview.GetZDO().m_uid);
        Assert.Equal(new[] { new Vector3(300, 0.5f, 0) }, Pins());

        // Save, destroy and respawn from the saved data with the pins cleared: the book comes back
        // with one entry and rebuilds the one remaining pin.
        var saved = new ZPackage();
        player.Save(saved);
        Object.Destroy(player.gameObject);
        Minimap.instance.m_pins.Clear();
        player = Spawn(saved);
        Assert.True(BedBookRules.TryRead(player.m_customData[Key], out var entries));
        Assert.Single(entries);
        Assert.Equal(new[] { new Vector3(300, 0.5f, 0) }, Pins());
        Object.Destroy(player.gameObject); Object.Destroy(theirs.gameObject); Object.Destroy(world);
    }

    [Fact]
    public void BedsAreListedOnlyWhileThePlayerOwnsThem()
    {
        using var host = new PluginHost();
        GameObject world = World();
        Player player = Spawn();
        Bed bed = Place(new Vector3(10, 0, 0), 0L);
        Assert.Empty(Pins());
        bed.RPC_SetOwner(0L, Me, "");
        Assert.Single(Pins());
        bed.RPC_SetOwner(0L, Other, "");
        Assert.Empty(Pins());
        // Losing ownership leaves an empty JSON list stored, not a removed key.
        Assert.Equal("[]", player.m_customData[Key]);
        Object.Destroy(player.gameObject); Object.Destroy(bed.gameObject); Object.Destroy(world);
    }

    [Fact]
    public void StoredPointRecordsNearbyWithoutABedAreGoneFarOnesAndTokensKeptUnreadableTextKept()
    {
        using var host = new PluginHost();
        GameObject world = World();
        Player player = Spawn(book: "[{\"Id\":\"near\",\"X\":5,\"Y\":0.5,\"Z\":0},{\"Id\":\"far\",\"X\":500,\"Y\":0.5,\"Z\":0}," +
            "{\"Id\":\"token:7\",\"X\":8,\"Y\":0.5,\"Z\":0}]");
        // Of a near plain point with no bed, a far point and a nearby token record, only the near
        // plain point is dropped; the others keep their stored order.
        Assert.Equal(new[] { new Vector3(500, 0.5f, 0), new Vector3(8, 0.5f, 0) }, Pins());
        Object.Destroy(player.gameObject);
        Minimap.instance.m_pins.Clear();

        // Text that does not parse survives a save unchanged, even with an owned bed present.
        player = Spawn(book: "{not a list");
        Bed bed = Place(new Vector3(10, 0, 0), Me);
        player.Save(new ZPackage());
        Assert.Equal("{not a list", player.m_customData[Key]);
        Object.Destroy(player.gameObject); Object.Destroy(bed.gameObject); Object.Destroy(world);
    }

    [Fact]
    public void StoredBookIsReadWholeOrRejected()
    {
        // One bad entry rejects the whole book: null, JSON null, truncated text, a repeated Id, an
        // X of 100000 and an empty Id all fail, while an empty list reads as no entries.
        Assert.True(BedBookRules.TryRead("[]", out var empty));
        Assert.Empty(empty);
        Assert.False(BedBookRules.TryRead(null, out _));
        Assert.False(BedBookRules.TryRead("null", out _));
        Assert.False(BedBookRules.TryRead("[{", out _));
        Assert.False(BedBookRules.TryRead("[{\"Id\":\"a\",\"X\":1},{\"Id\":\"a\",\"X\":2}]", out _));
        Assert.False(BedBookRules.TryRead("[{\"Id\":\"a\",\"X\":100000}]", out _));
        Assert.False(BedBookRules.TryRead("[{\"Id\":\"\"}]", out _));
    }

    [Fact]
    public void TokenIdsRoundTripAndNeverMatchAPoint()
    {
        // Identity maps 0 to null and other numbers to a token Id that TryToken reads back; token
        // 0 and plain point Ids are refused.
        Assert.Null(BedBookRules.Identity(0L));
        Assert.True(BedBookRules.TryToken(BedBookRules.Identity(42L), out long token));
        Assert.Equal(42L, token);
        Assert.False(BedBookRules.TryToken("token:0", out _));
        Assert.False(BedBookRules.TryToken("5,0,0", out _));
        var point = new BedBookRules.Entry { Id = "5,0,0", X = 5 };
        // LegacyMatch accepts a point 0.04 off on X but not 0.1 off, and never matches a token Id.
        Assert.True(BedBookRules.LegacyMatch(point, 5.04f, 0, 0));
        Assert.False(BedBookRules.LegacyMatch(point, 5.1f, 0, 0));
        Assert.False(BedBookRules.LegacyMatch(new BedBookRules.Entry { Id = "token:9", X = 5 }, 5, 0, 0));
    }
}
