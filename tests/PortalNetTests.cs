/*
 * Checks that a portal list request is answered through the routed RPC queue: the reply arrives
 * only once the queue is delivered, and it reports Ok.
 */
using CyriBex.Travel;
using CyriBex.Travel.Tests;
using UnityEngine;
using Xunit;

public class PortalNetTests
{
    [Fact]
    public void ListRequestIsAnsweredByTheServerOverRoutedRpc()
    {
        using var host = new PluginHost();
        new ZDOMan(1);
        var netGo = new GameObject("net");
        ZNet net = netGo.AddComponent<ZNet>();
        Player player = PluginHost.SpawnLocalPlayer();
        ZDO portal = ZDOMan.instance.CreateNewZDO(new Vector3(10, 0, 10), "portal_wood".GetStableHashCode());
        portal.Set(ZDOVars.s_tag, "home");

        PortalListing got = null;
        PortalNet.ListArrived = l => got = l;
        PortalNet.RequestList(portal.m_uid, 0L);
        // There is no answer before delivery, because the request goes through the routed queue
        // even within a single process.
        Assert.Null(got);
        ZRoutedRpc.instance.Deliver();

        Assert.NotNull(got);
        Assert.Equal(PortalListStatus.Ok, got.Status);
        Object.Destroy(player.gameObject); Object.Destroy(netGo);
    }
}
