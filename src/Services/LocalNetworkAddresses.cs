/*
 * Lists the IPv4 addresses of this machine's adapters that are up, have an IPv4 gateway and don't
 * look virtual, dropping loopback, link-local, carrier-grade NAT and 0.x addresses. Detect
 * snapshots each interface into a LocalAdapter through Describe, then Select filters, deduplicates
 * and narrows the result to 192.168 addresses when any exist. Select and IsVirtual read only
 * LocalAdapter values, so they can be called without real interfaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace BackupManager.Hub.Services;

/// <summary>
/// The IPv4 addresses the dashboard can actually be reached at.
/// </summary>
public static class LocalNetworkAddresses
{
    public static IReadOnlyList<string> Detect()
    {
        try
        {
            var adapters = NetworkInterface.GetAllNetworkInterfaces().Select(Describe).ToList();

            return Select(adapters);
        }
        catch (NetworkInformationException)
        {
            // Only a NetworkInformationException is caught here, and it yields an empty list.
            return [];
        }
    }

    public static IReadOnlyList<string> Select(IEnumerable<LocalAdapter> adapters)
    {
        var physical =
            (from adapter in adapters
             where adapter.IsUp && adapter.HasGateway && !IsVirtual(adapter)
             from address in adapter.Ipv4Addresses
             where IsUsable(address)
             select address)
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // 192.168.x is where devices actually find the dashboard. When no such network is present,
        // some other address is more helpful than nothing at all.
        var preferred = physical.Where(a => a.StartsWith("192.168.", StringComparison.Ordinal)).ToList();

        return preferred.Count > 0 ? preferred : physical;
    }

    public static bool IsVirtual(LocalAdapter adapter)
    {
        // These interface types count as virtual whatever their name says.
        if (adapter.Type is NetworkInterfaceType.Ppp or NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
        {
            return true;
        }

        var name = (adapter.Name + " " + adapter.Description).ToLowerInvariant();

        // Each marker is a lowercase substring, so a match anywhere in the name or description
        // marks the adapter virtual.
        return VirtualMarkers.Any(name.Contains);
    }

    private static bool IsUsable(string text)
    {
        // Rejects text that doesn't parse, any non-IPv4 address, and loopback.
        if (!IPAddress.TryParse(text, out var address) || address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(address))
        {
            return false;
        }

        var b = address.GetAddressBytes();

        if (b[0] == 169 && b[1] == 254)
        {
            // Assigned by Windows when DHCP finds nothing; it answers nothing either.
            return false;
        }

        if (b[0] == 100 && b[1] is >= 64 and <= 127)
        {
            // Carrier-grade NAT space, used underneath an upstream router.
            return false;
        }

        // Addresses in 0.x.x.x are rejected.
        return b[0] != 0;
    }

    private static LocalAdapter Describe(NetworkInterface i)
    {
        var properties = i.GetIPProperties();

        return new LocalAdapter(
            i.Name,
            i.Description,
            i.NetworkInterfaceType,
            i.OperationalStatus == OperationalStatus.Up,
            properties.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)),
            properties.UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Select(a => a.Address.ToString()).ToList());
    }

    private static readonly string[] VirtualMarkers =
        ["vethernet", "hyper-v", "wsl", "docker", "vmware", "virtualbox", "vbox", "virtual", "tap-windows",
            "tap0", "tun", "wireguard", "openvpn", "vpn", "tailscale", "zerotier", "netbird", "npcap",
            "loopback", "bluetooth", "veth", "virbr", "br-", "podman", "cni", "flannel", "teredo", "isatap", "6to4"];
}
