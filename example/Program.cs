// The README's example: a host program driving OPC_Client.Client against the stand-in server.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using OPC_Client;
using OPCAutomation;

Client client = new Client();
// Each change notice sets this event, and Step waits on it, so every step must bring at least one
// notice within five seconds or it throws.
AutoResetEvent changed = new AutoResetEvent(false);
// Line1.Nowhere is not in the server's tags, so Connect gives it no dataCenter entry, and the
// writes below address only ids 1 and 2.
foreach (var (id, text, code) in new[] { ("Line1.Temperature", "oven temperature", "OVEN-1"), ("Line1.Count", "parts made", "PRESS-2"), ("Line1.Nowhere", "not on the server", "NONE") })
{
    client.itemIDs.Add(id);
    client.descritions.Add(text);
    client.equipMentCodes.Add(code);
}
client.Data_Change = (int n, ref Array handles) =>
{
    foreach (object handle in handles)
    {
        // Each handle in the notice is an int key into dataCenter, which the client has already
        // updated when this runs.
        Data d = client.dataCenter[Convert.ToInt32(handle)];
        Console.WriteLine($"  change: {d.itemID} = {d.value} ({d.quality}) at {d.timeStamp}");
    }
    changed.Set();
};
client.Async_WriteMuchComplete = (int id, int n, ref Array handles, ref Array errors) =>
    Console.WriteLine($"  write {id} complete, errors: {string.Join(", ", errors.Cast<int>())}");

void Step(string what, Action action)
{
    Console.WriteLine(what);
    action();
    if (!changed.WaitOne(5000)) throw new TimeoutException("no change notice after " + what);
}

client.Connect();
Console.WriteLine($"Connect: isConnected = {client.isConnected}");
foreach (var (handle, d) in client.dataCenter)
    Console.WriteLine($"  {handle}: {d.itemID}, {d.description}, {d.equipMentCode}, {d.dataType}");
Step("AsyncRefreshAll", client.AsyncRefreshAll);
Step("WriteOneValue(2, 120)", () => client.WriteOneValue(2, 120));
Step("AsyncWriteMuchValue of 80.5 and 121, transaction 7", () => client.AsyncWriteMuchValue(2, new List<int> { 1, 2 }, new List<object> { 80.5, 121 }, out _, 7, out _));
// This static call stops every connected server and raises ServerShutDown on each, which should
// leave the client disconnected.
OPCServer.ShutDownAll("the host stops the server");
Console.WriteLine($"Server shut down: isConnected = {client.isConnected}");
