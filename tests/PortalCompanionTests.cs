/*
 * Checks that a tamed follower and a hitched cart travel through a portal with the local player,
 * then pins down the pure decision rules behind that. The end-to-end test builds a minimal
 * networked world by hand and connects a portal ZDO to an exit ZDO. It then teleports the player
 * and steps ten simulated seconds before checking where the companions landed. The remaining tests
 * feed PortalCompanionRules flag combinations and boundary numbers. They also walk a MoveJob
 * through timed MoveSight snapshots to check when it asks, takes, places, gives back or gives up,
 * and which Stay reason it records.
 */
using System.Collections.Generic;
using CyriBex.Travel;
using CyriBex.Travel.Tests;
using UnityEngine;
using Xunit;

public class PortalCompanionTests
{
    [Fact]
    public void FollowerAndHitchedCartComeThroughThePortalAndTheCartIsHitchedAgain()
    {
        using var host = new PluginHost();
        var made = new List<GameObject>();
        // Every object made through this helper is destroyed at the end of the test, so anything
        // later tests must not see goes through it.
        GameObject Make(string name) { var go = new GameObject(name); made.Add(go); return go; }
        // The new instance is not kept in a variable; the test reaches it afterwards through
        // ZDOMan.instance.
        new ZDOMan(1);
        GameObject world = Make("world");
        world.AddComponent<ZNet>(); ZNetScene scene = world.AddComponent<ZNetScene>(); ZoneSystem zones = world.AddComponent<ZoneSystem>();
        // Wolf and Cart are registered in the scene as inactive prefabs by name, and Thing below
        // gives each live object a ZDO whose prefab is the stable hash of that same name.
        GameObject wolf = Make("Wolf"); wolf.SetActive(false); wolf.AddComponent<Tameable>(); scene.m_prefabs.Add(wolf);
        GameObject cartKind = Make("Cart"); cartKind.SetActive(false); scene.m_prefabs.Add(cartKind);
        // The prefab's hitch sits 0.6 up and 2 ahead of the cart's origin; the live cart's shafts
        // below copy this local position, so both agree.
        GameObject hitch = Make("hitch"); hitch.transform.SetParent(cartKind.transform); hitch.transform.localPosition = new Vector3(0f, 0.6f, 2f);
        cartKind.AddComponent<Vagon>().m_attachPoint = hitch.transform;
        GameObject ground = Make("ground"); ground.layer = LayerMask.NameToLayer("terrain");
        // A 40 by 40 slab on the terrain layer, centred on the exit, gives the arriving player and
        // companions ground to stand on.
        ground.transform.position = new Vector3(100f, 0f, 0f); ground.AddComponent<BoxCollider>().size = new Vector3(40f, 1f, 40f);
        ZDO exit = ZDOMan.instance.CreateNewZDO(new Vector3(100f, 0f, 0f), 1);
        // The exit's zone gets an entry in the zone system's table, so that zone is present when
        // the player arrives there.
        zones.m_zones[ZoneSystem.GetZone(exit.GetPosition())] = new ZoneSystem.ZoneData();
        GameObject Thing(string name, string prefab, Vector3 at)
        {
            GameObject go = Make(name); go.transform.position = at;
            var v = go.AddComponent<ZNetView>(); v.m_zdo = ZDOMan.instance.CreateNewZDO(at, prefab.GetStableHashCode());
            return go;
        }
        // The player starts at the portal's origin; the pet stands 2 units to the side and the
        // cart 1 unit behind.
        Player player = Thing("player", "Player", new Vector3(0f, 1f, 0f)).AddComponent<Player>();
        player.gameObject.layer = LayerMask.NameToLayer("character"); player.m_playerName = "Eira"; Player.m_localPlayer = player;
        GameObject pet = Thing("pet", "Wolf", new Vector3(2f, 1f, 0f));
        pet.layer = player.gameObject.layer; pet.AddComponent<Tameable>(); pet.AddComponent<MonsterAI>().m_follow = player.gameObject;
        // The pet's ZDO marks it tamed and set to follow the player by name, and its AI also
        // follows the player object directly.
        pet.GetComponent<ZNetView>().m_zdo.Set(ZDOVars.s_tamed, true); pet.GetComponent<ZNetView>().m_zdo.Set(ZDOVars.s_follow, "Eira");
        pet.AddComponent<Character>();
        GameObject cartGo = Thing("cart", "Cart", new Vector3(0f, 1f, -1f));
        GameObject chest = Make("chest"); chest.transform.SetParent(cartGo.transform); chest.AddComponent<Container>();
        GameObject shafts = Make("hitch"); shafts.transform.SetParent(cartGo.transform); shafts.transform.localPosition = hitch.transform.localPosition;
        // The cart starts hitched to the player; the final assert expects it to be hitched again
        // after the trip.
        Vagon cart = cartGo.AddComponent<Vagon>(); cart.m_attachPoint = shafts.transform; cart.AttachTo(player.gameObject);
        GameObject portal = Thing("portal", "portal", Vector3.zero);
        // This connection links the portal's ZDO to the exit ZDO at x 100, which is where the
        // player should arrive.
        ZDOExtraData.SetConnection(portal.GetComponent<ZNetView>().m_zdo.m_uid, ZDOExtraData.ConnectionType.Portal, exit.m_uid);

        Frames.Step(0.1f);
        portal.AddComponent<TeleportWorld>().Teleport(player);
        // A hundred steps of 0.1 give ten simulated seconds for the teleport and the companions'
        // arrival.
        for (int i = 0; i < 100; i++) Frames.Step(0.1f);

        // Both companions must land between 1 and 3 units from the player: close, but not on top
        // of the player.
        Assert.InRange(Vector3.Distance(pet.transform.position, player.transform.position), 1f, 3f);
        Assert.InRange(Vector3.Distance(cartGo.transform.position, player.transform.position), 1f, 3f);
        // An x above 99 shows the player reached the exit at x 100.
        Assert.True(player.transform.position.x > 99f && cart.IsAttached(player));
        foreach (GameObject go in made) Object.Destroy(go);
        // These singletons are cleared so the next test builds its own world from scratch.
        ZNet.instance = null; ZRoutedRpc.instance = null; ZNetScene.instance = null; ZoneSystem.instance = null; ZDOMan.instance = null;
        Frames.Step();
    }

    [Fact]
    public void WhoComesAlong()
    {
        // With both flags set, Follows passes even with empty names and a zero count. The first
        // flag without the second fails, and both clear passes. With only the second set, a count
        // of 2, empty names, or names that differ only in letter case all fail.
        Assert.True(PortalCompanionRules.Follows(true, true, "", "", 0));
        Assert.False(PortalCompanionRules.Follows(true, false, "Eira", "Eira", 1));
        Assert.True(PortalCompanionRules.Follows(false, false, "Eira", "Eira", 1));
        Assert.False(PortalCompanionRules.Follows(false, true, "Eira", "Eira", 2));
        Assert.False(PortalCompanionRules.Follows(false, true, "", "", 1));
        Assert.False(PortalCompanionRules.Follows(false, true, "eira", "Eira", 1));

        // Animal returns the reason an animal stays, or Stay.None when it may come along; the last
        // two cases differ only in the final flag, which turns None into Ridden.
        Assert.Equal(Stay.WrongKind, PortalCompanionRules.Animal(false, false, false, false, true));
        Assert.Equal(Stay.NotYours, PortalCompanionRules.Animal(true, true, true, false, true));
        Assert.Equal(Stay.NotYours, PortalCompanionRules.Animal(true, false, true, true, false));
        Assert.Equal(Stay.Ridden, PortalCompanionRules.Animal(true, true, true, true, true));
        Assert.Equal(Stay.None, PortalCompanionRules.Animal(true, true, true, true, false));
        // Ridden needs a non-zero id and a first number strictly below the second: 9.9 against 10
        // passes, while 10 against 10 and NaN both fail.
        Assert.True(PortalCompanionRules.Ridden(7L, 9.9f, 10f));
        Assert.False(PortalCompanionRules.Ridden(7L, 10f, 10f));
        Assert.False(PortalCompanionRules.Ridden(7L, float.NaN, 10f));
        Assert.False(PortalCompanionRules.Ridden(0L, 0f, 10f));

        // With its first flag clear, Cart returns None. A clear second or third flag leaves the
        // cart behind (Stays), and a set fourth flag or a clear fifth one makes the cart refuse
        // the trip.
        Assert.Equal(CartVerdict.None, PortalCompanionRules.Cart(false, true, true, false, true));
        Assert.Equal(CartVerdict.Stays, PortalCompanionRules.Cart(true, false, true, false, true));
        Assert.Equal(CartVerdict.Stays, PortalCompanionRules.Cart(true, true, false, false, true));
        Assert.Equal(CartVerdict.Comes, PortalCompanionRules.Cart(true, true, true, false, true));
        Assert.Equal(CartVerdict.Refuse, PortalCompanionRules.Cart(true, true, true, true, true));
        Assert.Equal(CartVerdict.Refuse, PortalCompanionRules.Cart(true, true, true, false, false));
        // MayTeleport blocks on a Refuse verdict only when its second flag is set; a clear first
        // flag fails even with no cart involved.
        Assert.True(PortalCompanionRules.MayTeleport(true, true, CartVerdict.Stays));
        Assert.False(PortalCompanionRules.MayTeleport(true, true, CartVerdict.Refuse));
        Assert.True(PortalCompanionRules.MayTeleport(true, false, CartVerdict.Refuse));
        Assert.False(PortalCompanionRules.MayTeleport(false, false, CartVerdict.None));
        // In the cases checked, Brings needs its last flag set, and a clear first flag fails even
        // then.
        Assert.False(PortalCompanionRules.Brings(true, false, false));
        Assert.True(PortalCompanionRules.Brings(true, false, true));
        Assert.False(PortalCompanionRules.Brings(false, true, true));
    }

    [Fact]
    public void ArrivalWaitsThenPlacesOrDrops()
    {
        // Arrival waits, places or drops a companion. The last number is capped at 30 inclusive:
        // 30.1 or NaN drops, while 30 may still wait. The sixth argument is capped at 6 inclusive:
        // 6.1 drops and 6 places. A NaN sixth argument drops when the fifth flag is clear and
        // waits when it is set. A clear second flag or a set fourth flag drops outright.
        Assert.Equal(TripStep.Drop, PortalCompanionRules.Arrival(true, true, true, false, false, 1f, true, float.NaN));
        Assert.Equal(TripStep.Drop, PortalCompanionRules.Arrival(true, true, true, false, true, 1f, true, 30.1f));
        Assert.Equal(TripStep.Drop, PortalCompanionRules.Arrival(true, false, true, false, true, 1f, true, 1f));
        Assert.Equal(TripStep.Drop, PortalCompanionRules.Arrival(true, true, true, true, true, 1f, true, 1f));
        Assert.Equal(TripStep.Wait, PortalCompanionRules.Arrival(true, true, true, false, true, float.NaN, true, 30f));
        Assert.Equal(TripStep.Drop, PortalCompanionRules.Arrival(true, true, true, false, false, float.NaN, true, 1f));
        Assert.Equal(TripStep.Drop, PortalCompanionRules.Arrival(true, true, true, false, false, 6.1f, true, 1f));
        // With the seventh flag clear, the same 6 waits instead of placing.
        Assert.Equal(TripStep.Wait, PortalCompanionRules.Arrival(true, true, true, false, false, 6f, false, 1f));
        Assert.Equal(TripStep.Place, PortalCompanionRules.Arrival(true, true, true, false, false, 6f, true, 1f));
        // ExitKnown passes outright when its first flag is set; otherwise, with the second number
        // at 1, the third passes at 0.5 and fails at 0.4.
        Assert.True(PortalCompanionRules.ExitKnown(true, -1f, 0f));
        Assert.False(PortalCompanionRules.ExitKnown(false, 1f, 0.4f));
        Assert.True(PortalCompanionRules.ExitKnown(false, 1f, 0.5f));

        // Near gives Far for a clear flag or a NaN first number; against 12, the second number is
        // Far at 8.1 but still near at 8, so the limit holds at equality.
        Assert.Equal(Stay.Far, PortalCompanionRules.Near(false, 0f, 0f));
        Assert.Equal(Stay.Far, PortalCompanionRules.Near(true, float.NaN, 0f));
        Assert.Equal(Stay.Far, PortalCompanionRules.Near(true, 12f, 8.1f));
        Assert.Equal(Stay.None, PortalCompanionRules.Near(true, 12f, 8f));
        // These cases show CartMove's precedence: a clear first flag gives WrongKind, then a clear
        // second gives NotYours, then a set third gives InUse, then a set fourth gives Hitched.
        Assert.Equal(Stay.WrongKind, PortalCompanionRules.CartMove(false, false, true, true));
        Assert.Equal(Stay.NotYours, PortalCompanionRules.CartMove(true, false, true, true));
        Assert.Equal(Stay.InUse, PortalCompanionRules.CartMove(true, true, true, true));
        Assert.Equal(Stay.Hitched, PortalCompanionRules.CartMove(true, true, false, true));
        Assert.Equal(Stay.None, PortalCompanionRules.CartMove(true, true, false, false));
        // HandsOver needs its first flag. When the fifth flag is clear, it passes only with the
        // sixth set and both the seventh and eighth clear, per the checked cases.
        Assert.True(PortalCompanionRules.HandsOver(true, true, true, true, true, false, true, true));
        Assert.False(PortalCompanionRules.HandsOver(true, true, true, true, false, true, true, false));
        Assert.False(PortalCompanionRules.HandsOver(true, true, true, true, false, true, false, true));
        Assert.True(PortalCompanionRules.HandsOver(true, true, true, true, false, true, false, false));
        Assert.False(PortalCompanionRules.HandsOver(false, true, true, true, true, false, false, false));
        // Worn is probed on both sides of the uint wrap-around, with the first value near
        // uint.MaxValue and near zero.
        Assert.True(PortalCompanionRules.Worn(uint.MaxValue - 65535u, 0));
        Assert.False(PortalCompanionRules.Worn(uint.MaxValue - 65536u, 65471));
        Assert.True(PortalCompanionRules.Worn(0u, 65472));
        // Usable refuses a zero fourth value and a NaN first value.
        Assert.False(PortalCompanionRules.Usable(0f, 0f, 0f, 0f));
        Assert.False(PortalCompanionRules.Usable(float.NaN, 0f, 0f, 1f));
        Assert.True(PortalCompanionRules.Usable(0f, 0f, 0f, 1f));
        Assert.True(PortalCompanionRules.Hitch(true, true, true, true, true));
        Assert.False(PortalCompanionRules.Hitch(true, true, true, false, true));
    }

    [Fact]
    public void SpotsAroundThePlayer()
    {
        // Index 10 gives 135 or -135 depending on the side, index 7 on side 1 gives 90, and a
        // negative index gives 0; Turn gives -135 for a negative index and 0 for 7.
        Assert.Equal(135f, PortalCompanionRules.Side(10, 0));
        Assert.Equal(-135f, PortalCompanionRules.Side(10, 1));
        Assert.Equal(0f, PortalCompanionRules.Side(-1, 0));
        Assert.Equal(90f, PortalCompanionRules.Side(7, 1));
        Assert.Equal(-135f, PortalCompanionRules.Turn(-1));
        Assert.Equal(0f, PortalCompanionRules.Turn(7));
        // SideDistance adds one unit up to a cap: 2.5 gives 3.5 and 5 gives 4, while NaN and
        // negative inputs fall back to 1.
        Assert.Equal(3.5f, PortalCompanionRules.SideDistance(2.5f));
        Assert.Equal(4f, PortalCompanionRules.SideDistance(5f));
        Assert.Equal(1f, PortalCompanionRules.SideDistance(float.NaN));
        Assert.Equal(1f, PortalCompanionRules.SideDistance(-1f));
        // GoodSpot accepts a third value of 9 against a limit of 10 but not 11.1, and it fails
        // whenever its last flag is clear.
        Assert.True(PortalCompanionRules.GoodSpot(true, true, 9f, 10f, true, true));
        Assert.False(PortalCompanionRules.GoodSpot(true, true, 11.1f, 10f, true, true));
        Assert.False(PortalCompanionRules.GoodSpot(true, true, 10f, 10f, true, false));
        // With nothing taken, Room is unbounded; with two taken spots it can go negative, here -1
        // to four decimals.
        Assert.Equal(float.PositiveInfinity, PortalCompanionRules.Room(0f, 0f, 1f, new List<PortalCompanionRules.Taken>()));
        Assert.Equal(-1f, PortalCompanionRules.Room(0f, 0f, 1f, new List<PortalCompanionRules.Taken> { new(3f, 0f, 1f), new(0f, 1f, 1f) }), 4);
        // CartGround yields a ground height for the cart, with 10.95 expected here; a clear flag
        // or each of the three out-of-range height sets refuses.
        Assert.True(PortalCompanionRules.CartGround(true, 10f, 10.8f, 10.5f, out float y));
        Assert.Equal(10.95f, y, 4);
        Assert.False(PortalCompanionRules.CartGround(false, 10f, 10f, 10f, out _));
        Assert.False(PortalCompanionRules.CartGround(true, 10f, 11.1f, 10.6f, out _));
        Assert.False(PortalCompanionRules.CartGround(true, 10f, 10.7f, 10.09f, out _));
        Assert.False(PortalCompanionRules.CartGround(true, 10f, 10f, 11.6f, out _));
    }

    /// <summary>
    /// Builds a snapshot of an existing object with owner 5, the given runner, owner revision and
    /// answering flag; tests then change single fields on their copy.
    /// </summary>
    static MoveSight Seen(Runner runner, ushort ownerRevision = 0, bool answers = true) =>
        new MoveSight { Exists = true, Runner = runner, Owner = 5L, RunnerAnswers = answers, OwnerRevision = ownerRevision };

    [Fact]
    public void MoveJobTakesOverPlacesAndHandsBack()
    {
        // The sender runs it: asked at once, then at most once a second; once the server holds it, placed and given.
        var job = new MoveJob();
        // Asks go out at 0 and at 1, but not at 0.5. Once the authority runs the job at the
        // unchanged revision 3, it gives back; at revision 4 it places. The give follows at 1.8,
        // 0.6 after placing, but not at 1.6, and it happens only once.
        Assert.Equal(MoveAct.Ask, PortalCompanionRules.Next(ref job, 0f, Seen(Runner.Sender, 3)));
        Assert.Equal(MoveAct.None, PortalCompanionRules.Next(ref job, 0.5f, Seen(Runner.Sender, 3)));
        Assert.Equal(MoveAct.Ask, PortalCompanionRules.Next(ref job, 1f, Seen(Runner.Sender, 3)));
        Assert.Equal(MoveAct.GiveBack, PortalCompanionRules.Next(ref job, 1.1f, Seen(Runner.Authority, 3)));
        Assert.Equal(MoveAct.Place, PortalCompanionRules.Next(ref job, 1.2f, Seen(Runner.Authority, 4)));
        Assert.Equal(MoveAct.None, PortalCompanionRules.Next(ref job, 1.6f, Seen(Runner.Authority, 4)));
        Assert.Equal(MoveAct.Give, PortalCompanionRules.Next(ref job, 1.8f, Seen(Runner.Authority, 4)));
        Assert.Equal(MoveAct.None, PortalCompanionRules.Next(ref job, 2f, Seen(Runner.Authority, 4)));

        // Nobody runs it: taken at once alone, else once its data has kept still for half a second.
        job = new MoveJob();
        Assert.Equal(MoveAct.Take, PortalCompanionRules.Next(ref job, 0f, Seen(Runner.None)));
        MoveSight busy = Seen(Runner.None); busy.Others = true;
        Assert.Equal(MoveAct.None, PortalCompanionRules.Next(ref job, 0.1f, busy));
        // The data changes to 2 at 0.4, so at 0.8 it has been still for only 0.4 seconds and no
        // take happens; at 1.0 it has been still for 0.6 seconds and the job takes it.
        busy.Data = 2;
        Assert.Equal(MoveAct.None, PortalCompanionRules.Next(ref job, 0.4f, busy));
        Assert.Equal(MoveAct.None, PortalCompanionRules.Next(ref job, 0.8f, busy));
        Assert.Equal(MoveAct.Take, PortalCompanionRules.Next(ref job, 1f, busy));
        // Still not settled at 5.1 seconds, the job stops and records Busy as its reason.
        Assert.Equal(MoveAct.Stayed, PortalCompanionRules.Next(ref job, 5.1f, busy));
        Assert.Equal(Stay.Busy, job.Why);
    }

    [Fact]
    public void MoveJobStaysForItsReason()
    {
        // Runs the steps in order on one fresh job, requires the last act to be Stayed and returns
        // the recorded reason.
        Stay Why(params (float now, MoveSight sight)[] steps)
        {
            var job = new MoveJob(); MoveAct act = MoveAct.None;
            foreach (var s in steps) act = PortalCompanionRules.Next(ref job, s.now, s.sight);
            Assert.Equal(MoveAct.Stayed, act);
            return job.Why;
        }
        MoveSight refused = Seen(Runner.Authority, 1); refused.Refusal = Stay.Ridden;
        // An owner revision of 65500 is already enough for the Worn reason on the first look.
        MoveSight worn = Seen(Runner.Authority, 65500);
        MoveSight far = Seen(Runner.Authority); far.FromPose = 4.1f;
        MoveSight elsewhere = Seen(Runner.Other);
        MoveSight there = elsewhere; there.RunnerAtPose = true;
        // A default MoveSight has Exists false, so the object vanishing after the first look gives
        // Gone.
        Assert.Equal(Stay.Gone, Why((0f, Seen(Runner.Sender)), (0.1f, new MoveSight())));
        Assert.Equal(Stay.Ridden, Why((0f, refused)));
        Assert.Equal(Stay.Worn, Why((0f, worn)));
        // A foreign runner that does not answer gives OtherOwner at once.
        Assert.Equal(Stay.OtherOwner, Why((0f, Seen(Runner.Other, 0, false))));
        Assert.Equal(Stay.Ridden, Why((0f, Seen(Runner.Sender)), (0.1f, refused)));
        // Half a second after the authority holds the object, a pose 4.1 away or a foreign runner
        // away from the pose makes the job put it back; the same foreign runner standing at the
        // pose counts as Moved.
        Assert.Equal(Stay.PutBack, Why((0f, Seen(Runner.Authority)), (0.5f, far)));
        Assert.Equal(Stay.PutBack, Why((0f, Seen(Runner.Authority)), (0.5f, elsewhere)));
        var moved = new MoveJob();
        PortalCompanionRules.Next(ref moved, 0f, Seen(Runner.Authority));
        Assert.Equal(MoveAct.Moved, PortalCompanionRules.Next(ref moved, 0.5f, there));
    }
}
