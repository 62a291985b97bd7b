using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

/// <summary>
/// A market packet: one JSON object whose nonce is 32 lower-case hex digits, and whose other
/// entries are the market's data for the page, as lists of entries under section names.
/// </summary>
internal sealed class MarketPacket
{
    internal string Nonce;
    internal Dictionary<string, object> Data;

    internal static MarketPacket Read(string path)
    {
        var text = File.ReadAllText(path, Encoding.UTF8);
        Dictionary<string, object> data;
        // The serializer reports malformed text as ArgumentException; here it is bad data like any
        // other packet fault.
        try { data = new JavaScriptSerializer { MaxJsonLength = 16777216 }.DeserializeObject(text) as Dictionary<string, object>; }
        catch(System.ArgumentException ex) { throw new InvalidDataException("Packet is not JSON.", ex); }
        if(data == null) throw new InvalidDataException("Packet is not a JSON object.");
        var nonce = data.ContainsKey("nonce") ? data["nonce"] as string : null;
        if(nonce == null || !Regex.IsMatch(nonce, @"\A[0-9a-f]{32}\z")) throw new InvalidDataException("Packet nonce is not 32 lower-case hex digits.");
        return new MarketPacket { Nonce = nonce, Data = data };
    }
}
