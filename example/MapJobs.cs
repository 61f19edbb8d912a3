// Map jobs driven by the example host.
using System;
using System.Linq;
using CyriBex.Core;
using UnityEngine;
using UnityEngine.UI;

static class MapJobs
{
    public static void Run()
    {
        CrosshairPing();
        GreatDropStars();
    }

    // Crosshair ping: middle mouse at a rock ahead pings its face; turned to empty space, nothing is pinged.
    static void CrosshairPing()
    {
        var chatGo = new GameObject("chat");
        Chat chat = chatGo.AddComponent<Chat>();
        var go = new GameObject("player");
        go.AddComponent<ZNetView>(); go.AddComponent<Rigidbody>(); go.AddComponent<CapsuleCollider>();
        Player player = Player.m_localPlayer = go.AddComponent<Player>();
        var rock = new GameObject("rock");
        rock.AddComponent<CapsuleCollider>();
        rock.transform.position = new Vector3(0f, 0f, 12f);

        ZInput.PressKey(KeyCode.Mouse2);
        Frames.Step();
        Console.WriteLine($"crosshair ping: looking at the rock pinged {string.Join(", ", chat.m_pings)}");
        player.SetLookDir(Vector3.left);
        ZInput.PressKey(KeyCode.Mouse2);
        Frames.Step();
        ZInput.ReleaseKey(KeyCode.Mouse2);
        Console.WriteLine($"crosshair ping: looking at empty space, pings sent={chat.m_pings.Count} (no new ping)");
        UnityEngine.Object.Destroy(rock); UnityEngine.Object.Destroy(go); UnityEngine.Object.Destroy(chatGo);
    }

    // Great drop stars: two announced drops show two stars on the small map; a drop whose ZDO is gone loses its star.
    static void GreatDropStars()
    {
        ZDOMan saved = ZDOMan.instance, zdos = new ZDOMan(1);
        ZDO first = zdos.CreateNewZDO(new Vector3(2000f, 0f, -1000f), 0), second = zdos.CreateNewZDO(new Vector3(-3000f, 0f, 500f), 0);
        var mapGo = new GameObject("map");
        Minimap map = mapGo.AddComponent<Minimap>();
        map.m_mapImageSmall = new GameObject("small map", typeof(RectTransform)).AddComponent<RawImage>();
        map.m_pinRootSmall = (RectTransform)new GameObject("small pins", typeof(RectTransform)).transform;
        double expiry = Time.realtimeSinceStartupAsDouble + 600.0;
        GreatDrops.Announce(first.m_uid, Color.yellow, expiry);
        GreatDrops.Announce(second.m_uid, Color.cyan, expiry);
        GreatDrops.Announce(first.m_uid, Color.red, expiry);

        string Stars() => string.Join(", ", map.m_pinRootSmall.Cast<Transform>()
            .Where(t => t.gameObject.activeSelf).Select(t => ((RectTransform)t).anchoredPosition));
        Frames.Step();
        Console.WriteLine($"great drops: stars at {Stars()}");
        zdos.HandleDestroyedZDO(second.m_uid);
        Frames.Step();
        Console.WriteLine($"great drops: second drop gone, stars at {Stars()}");
        GreatDrops.Clear();
        Frames.Step();
        Console.WriteLine($"great drops: cleared, stars left={map.m_pinRootSmall.childCount}");
        UnityEngine.Object.Destroy(mapGo); UnityEngine.Object.Destroy(map.m_mapImageSmall.gameObject); UnityEngine.Object.Destroy(map.m_pinRootSmall.gameObject);
        ZDOMan.instance = saved;
    }
}
