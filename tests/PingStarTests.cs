/*
 * Drives two map-marking features through the loaded plug-in and checks one pure rule behind them.
 * A middle-mouse press adds the crosshair's hit point to the chat's ping list, but only while the
 * crosshair_ping setting is on and the ray hits something. Each announced great drop gets one
 * coloured star on the small map at the drop's map position, until the drop's ZDO is destroyed or
 * the list is cleared.
 */
using System.Linq;
using CyriBex.Core;
using CyriBex.Travel;
using CyriBex.Travel.Tests;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class PingStarTests
{
    [Fact]
    public void MiddleMousePingsWhatTheCrosshairHitsWhileTheToggleIsOn()
    {
        using var host = new PluginHost();
        Chat chat = new GameObject("chat").AddComponent<Chat>();
        Player player = PluginHost.SpawnLocalPlayer();
        var rock = new GameObject("rock");
        rock.AddComponent<CapsuleCollider>();
        // The expected ping at z 11.5 is half a unit before the rock's centre, which is the
        // default capsule radius, so the hit point is on the surface rather than at the object's
        // position.
        rock.transform.position = new Vector3(0f, 0f, 12f);

        ZInput.PressKey(KeyCode.Mouse2); Frames.Step();
        Assert.Equal(new[] { new Vector3(0f, 0f, 11.5f) }, chat.m_pings);
        player.SetLookDir(Vector3.left);
        ZInput.PressKey(KeyCode.Mouse2); Frames.Step();
        player.SetLookDir(Vector3.forward);
        // BepInEx hands back the existing entry for a section and key that are already bound, so
        // this switches off the setting the plug-in reads.
        host.Host.GetComponent<TravelPlugin>().Config.Bind("Travel", "crosshair_ping", true).Value = false;
        ZInput.PressKey(KeyCode.Mouse2); Frames.Step();
        ZInput.ReleaseKey(KeyCode.Mouse2);
        // Of the three presses, only the first added a ping: the one looking left misses the rock,
        // and the last comes after the setting was turned off.
        Assert.Single(chat.m_pings);
        Object.Destroy(rock); Object.Destroy(player.gameObject); Object.Destroy(chat.gameObject);
    }

    [Fact]
    public void GreatDropsGetOneStarEachUntilTheirZdoGoesOrTheyAreCleared()
    {
        using var host = new PluginHost();
        var zdos = new ZDOMan(1);
        ZDO first = zdos.CreateNewZDO(new Vector3(2000f, 0f, -1000f), 0), second = zdos.CreateNewZDO(new Vector3(-3000f, 0f, 500f), 0);
        Minimap map = new GameObject("map").AddComponent<Minimap>();
        map.m_mapImageSmall = new GameObject("small map", typeof(RectTransform)).AddComponent<RawImage>();
        RectTransform root = map.m_pinRootSmall = (RectTransform)new GameObject("small pins", typeof(RectTransform)).transform;
        double expiry = Time.realtimeSinceStartupAsDouble + 600.0;
        GreatDrops.Announce(first.m_uid, Color.yellow, expiry);
        GreatDrops.Announce(second.m_uid, Color.cyan, expiry);
        // A repeat announcement for the same ZDO neither adds a star nor recolours it; the later
        // asserts still find two stars, with the first one yellow.
        GreatDrops.Announce(first.m_uid, Color.red, expiry);

        Frames.Step();
        map.WorldToMapPoint(first.GetPosition(), out float mx, out float mz);
        Image[] stars = root.Cast<Transform>().Select(t => t.GetComponent<Image>()).ToArray();
        Assert.Equal(2, stars.Length);
        Assert.Equal(map.MapPointToLocalGuiPos(mx, mz, map.m_mapImageSmall), stars.Single(s => s.color == Color.yellow).rectTransform.anchoredPosition);
        zdos.HandleDestroyedZDO(second.m_uid);
        Frames.Step();
        Assert.Equal(Color.yellow, root.Cast<Transform>().Single().GetComponent<Image>().color);
        GreatDrops.Clear();
        Assert.Equal(0, root.childCount);
        Object.Destroy(map.gameObject); Object.Destroy(map.m_mapImageSmall.gameObject); Object.Destroy(root.gameObject);
    }

    [Fact]
    public void DropMarkerStaysOnlyWhileTheDropExistsBeforeItsExpiry()
    {
        Assert.True(MapRules.KeepDropMarker(true, 10.0, 10.5));
        // Expiry is exclusive: a time equal to it already drops the marker.
        Assert.False(MapRules.KeepDropMarker(true, 10.5, 10.5));
        Assert.False(MapRules.KeepDropMarker(true, 11.0, 10.5));
        Assert.False(MapRules.KeepDropMarker(false, 10.0, 10.5));
    }
}
