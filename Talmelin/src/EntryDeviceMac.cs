using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

static class EntryDeviceMac
{
    internal static Dictionary<string, object> Payload(Dictionary<string, object> request, string mac)
    {
        // A copy, because Request clears secrets from what it sent while Authenticate resends the
        // same request after invalid_input or gate_pending.
        Dictionary<string, object> payload = new Dictionary<string, object>(request);
        if (mac != null) payload["device_mac"] = mac;
        return payload;
    }

    internal static string ForSocket(TcpClient client)
    {
        // The adapter that carries this connection names the device; loopback has no physical
        // address (an empty or all-zero one), so it gives none.
        IPAddress local = ((IPEndPoint)client.Client.LocalEndPoint).Address;
        foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            foreach (UnicastIPAddressInformation address in adapter.GetIPProperties().UnicastAddresses)
                if (address.Address.Equals(local))
                {
                    byte[] bytes = adapter.GetPhysicalAddress().GetAddressBytes();
                    return bytes.All(b => b == 0) ? null : BitConverter.ToString(bytes);
                }
        return null;
    }
}
