/*
 * Checks map pins for transport: a named portal and a detached cart each get one pin that goes
 * away when its object is destroyed. The naming and parking rules behind the pins are checked
 * directly.
 */
using System.Linq;
using CyriBex.Travel;
using CyriBex.Travel.Tests;
using UnityEngine;
using Xunit;

public class TransportMarkerTests
{
    [Fact]
    public void PortalAndDetachedCartKeepOnePinEachUntilTheirObjectsGo()
    {
        using var host = new PluginHost();
        new ZDOMan(1);
        var world = new GameObject("world");
        world.AddComponent<ZNet>(); world.AddComponent<ZNetScene>();
        Minimap map = world.AddComponent<Minimap>();
        Player player = PluginHost.SpawnLocalPlayer();
        Frames.Step();
        var portalGo = new GameObject("portal_wood");
        portalGo.AddComponent<ZNetView>();
        TeleportWorld portal = portalGo.AddComponent<TeleportWorld>();
        // The portal name reaches its ZDO only after the routed RPC is delivered.
        portal.m_nview.InvokeRPC("SetTag", "Home");
        ZRoutedRpc.instance.Deliver();
        var cartGo = new GameObject("Cart");
        cartGo.AddComponent<ZNetView>();
        Vagon cart = cartGo.AddComponent<Vagon>();
        // Two interactions attach and then detach the cart, so it ends up detached.
        cart.Interact(player, false, false);
        cart.Interact(player, false, false);

        Assert.Equal(new[] { "Cart", "Home" }, map.m_pins.Select(p => p.m_name).OrderBy(n => n));
        // The cart goes through scene destroy, and the portal through ZDO destroy. Both paths must
        // remove the pin.
        ZNetScene.instance.Destroy(cartGo);
        ZDOMan.instance.HandleDestroyedZDO(portal.m_nview.GetZDO().m_uid);
        Assert.Empty(map.m_pins);
        Object.Destroy(world); Object.Destroy(player.gameObject);
    }

    [Fact]
    public void NamesFallBackFromCustomLabelToNativeToLocalizedWord()
    {
        // Spaces and the characters <, > and $ are stripped. A name left empty falls back to
        // "Portal".
        Assert.Equal("Home", TransportRules.PortalName(" <Home$> "));
        Assert.Equal("Portal", TransportRules.PortalName("$<>"));
        // Custom names are cut to 40 characters. A blank custom name falls back to the stripped
        // native name, and if that is also empty, to "Cart" or "Boat" depending on the flag.
        Assert.Equal(new string('x', 40), TransportRules.VehicleName(new string('x', 45), "Karve", false));
        Assert.Equal("Karve", TransportRules.VehicleName("  ", "<Karve>", false));
        Assert.Equal("Cart", TransportRules.VehicleName(null, null, true));
        Assert.Equal("Boat", TransportRules.VehicleName("", "", false));
    }

    [Fact]
    public void ParkOnUnloadWhenAnyReasonHolds()
    {
        // Parking happens when any one of the three flags is true.
        Assert.False(TransportRules.ParkOnUnload(false, false, false));
        Assert.True(TransportRules.ParkOnUnload(true, false, false));
        Assert.True(TransportRules.ParkOnUnload(false, true, false));
        Assert.True(TransportRules.ParkOnUnload(false, false, true));
    }
}
