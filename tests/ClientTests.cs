/*
 * Tests OPC_Client.Client against the OPCAutomation classes of the stubs folder, with a fresh
 * connected Client for each test whose four item IDs include one the server lacks. Change notices
 * from Data_Change are queued as sorted handle arrays, and Notice takes them one at a time with a
 * five-second wait. A call that should bring no notice must leave none queued, or a later Notice
 * check reads the wrong one. The expected values rest on tags.csv beside the test assembly and on
 * the stub's conversion of each written value to the tag's type.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using OPC_Client;
using OPCAutomation;
using Xunit;

// One class, so that the static shutdown call never meets another test's client.
public class ClientTests
{
    private readonly Client client = new Client();
    /// <summary>
    /// The blocking queue hands notices from the callback, whatever thread raises it, to Notice,
    /// which waits on the test's thread.
    /// </summary>
    private readonly BlockingCollection<int[]> notices = new BlockingCollection<int[]>();

    public ClientTests()
    {
        // Item 2 is unknown to the server, so item 3 gets server handle 2.
        foreach (string id in new[] { "Line1.Temperature", "Line1.Missing", "Line1.Count", "Line1.Batch" })
        {
            client.itemIDs.Add(id);
            client.descritions.Add(id + " text");
            client.equipMentCodes.Add("EQ " + id);
        }
        // Sorting makes the comparison independent of the order in which the server lists the
        // items.
        client.Data_Change = (int n, ref Array handles) => notices.Add(handles.Cast<object>().Select(Convert.ToInt32).OrderBy(h => h).ToArray());
        client.Connect();
    }

    private int[] Notice()
    {
        Assert.True(notices.TryTake(out int[] handles, 5000), "no change notice");
        return handles;
    }

    [Fact]
    public void Connect_subscribes_the_known_items()
    {
        Assert.True(client.isConnected);
        // The keys are the list positions of the three known IDs, and position 2, Line1.Missing,
        // gets no entry.
        Assert.Equal(new[] { 1, 3, 4 }, client.dataCenter.Keys.OrderBy(k => k));
        Assert.Equal(new[] { "REAL", "INT", "String" }, client.dataCenter.OrderBy(e => e.Key).Select(e => e.Value.dataType));
        Data count = client.dataCenter[3];
        Assert.Equal(new[] { "Line1.Count", "Line1.Count text", "EQ Line1.Count", "Bad" }, new[] { count.itemID, count.description, count.equipMentCode, count.quality });
        Assert.Equal(3, count.id);
        // No refresh has run yet, so the entry still holds value 0 and quality Bad.
        Assert.Equal(0, count.value);
    }

    [Fact]
    public void AsyncRefreshAll_brings_every_value_as_a_change_notice()
    {
        client.AsyncRefreshAll();
        Assert.Equal(new[] { 1, 3, 4 }, Notice());
        Data temperature = client.dataCenter[1];
        // 21.5f and not 21.5 because the stub converts the stored value to the tag's type, which
        // is float for a REAL tag.
        Assert.Equal(21.5f, temperature.value);
        Assert.Equal("Good", temperature.quality);
        Assert.True(DateTime.TryParseExact(temperature.timeStamp, "yyyy/MM/dd HH:mm:ss:ffff", CultureInfo.CurrentCulture, DateTimeStyles.None, out _), temperature.timeStamp);
        // The stub sends quality 0 only for a tag without a value, as an empty third field in
        // tags.csv leaves it, and the client shows that as Bad.
        Assert.Equal("Bad", client.dataCenter[4].quality);
    }

    [Fact]
    public void WriteOneValue_returns_as_a_change_notice_and_skips_an_unknown_id()
    {
        // Id 2 has no entry, so only the second call may bring a notice, and the next assertion
        // takes the first queued one.
        client.WriteOneValue(2, 9);
        client.WriteOneValue(3, 8);
        Assert.Equal(new[] { 3 }, Notice());
        Assert.Equal(8, client.dataCenter[3].value);
        Assert.False(client.dataCenter.ContainsKey(2));
    }

    [Fact]
    public void AsyncWriteMuchValue_reports_each_item_and_returns_the_values()
    {
        var completed = new BlockingCollection<(int, int[])>();
        client.Async_WriteMuchComplete = (int id, int n, ref Array handles, ref Array errors) => completed.Add((id, errors.Cast<int>().ToArray()));

        client.AsyncWriteMuchValue(2, new List<int> { 1, 3 }, new List<object> { 30.5, 12 }, out _, 42, out _);
        Assert.True(completed.TryTake(out var result, 5000));
        Assert.Equal(42, result.Item1);
        Assert.Equal(new[] { 0, 0 }, result.Item2);
        Assert.Equal(new[] { 1, 3 }, Notice());
        // The double 30.5 is stored as the float 30.5f, converted to the tag's type as at connect.
        Assert.Equal(30.5f, client.dataCenter[1].value);
        Assert.Equal(12, client.dataCenter[3].value);

        // "twelve" can't be converted for the Count tag, so the stub reports a nonzero error and
        // sends no DataChange, since the written list is empty. For that reason this write is
        // followed by no Notice call.
        client.AsyncWriteMuchValue(1, new List<int> { 3 }, new List<object> { "twelve" }, out _, 43, out _);
        Assert.True(completed.TryTake(out result, 5000));
        Assert.NotEqual(0, result.Item2.Single());

        // An unknown id keeps its place, and the values list can be sent again as it is.
        var values = new List<object> { 40.5, 99, 13 };
        // The second pass sends the same list again and must get the same errors and values.
        for (int i = 0; i < 2; i++)
        {
            client.AsyncWriteMuchValue(3, new List<int> { 1, 2, 3 }, values, out _, 44, out _);
            Assert.True(completed.TryTake(out result, 5000));
            // Id 2 has no server handle, so only its error is nonzero, and items 1 and 3 are still
            // written.
            Assert.Equal(new[] { true, false, true }, result.Item2.Select(e => e == 0));
            Assert.Equal(new[] { 1, 3 }, Notice());
            Assert.Equal(40.5f, client.dataCenter[1].value);
            Assert.Equal(13, client.dataCenter[3].value);
        }
    }

    [Fact]
    public void Server_shutdown_disconnects()
    {
        // The call is static and raises ServerShutDown on every server still connected, and
        // isConnected must drop as that event arrives.
        OPCServer.ShutDownAll("stopped");
        Assert.False(client.isConnected);
    }
}
