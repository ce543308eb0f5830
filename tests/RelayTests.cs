/*
 * Runs the relay program as a child process under mono and checks its JSON-line replies, one test
 * per operation. Run gives the child the STORE_CATALOG path and feeds it request lines. It closes
 * the child's input, then collects exactly `expect` replies keyed by their "n" field. It also
 * asserts that nothing more is printed after those replies. Buy additionally calls the program's
 * handler inside the test process, because StoreContext.PurchaseStatus is a static that only this
 * process can set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Windows.Services.Store;
using Xunit;

public class RelayTests
{
    static readonly JavaScriptSerializer json = new JavaScriptSerializer();
    static readonly string catalog = Path.GetTempFileName();
    static RelayTests()
    {
        // Three add-ons, two consumable kinds and one durable; Products expects only c1 and c2
        // back.
        File.WriteAllText(catalog, "c1\tConsumable\tgems\t$1\nc2\tUnmanagedConsumable\tcoins\t$2\nd1\tDurable\tcar\t$5\n");
    }
    static Dictionary<string, object> Parse(string line) { return json.Deserialize<Dictionary<string, object>>(line); }

    // Starts the program as its peer does, writes the lines (' for "), and reads `expect` replies by n.
    static Dictionary<int, Dictionary<string, object>> Run(int expect, string catalogPath, params string[] lines)
    {
        var psi = new ProcessStartInfo("mono", typeof(StoreContext).Assembly.Location)
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        // A null catalogPath falls back to the shared temp catalog; Products passes a missing path
        // to force a catalog read error.
        psi.EnvironmentVariables["STORE_CATALOG"] = catalogPath ?? catalog;
        using (var p = Process.Start(psi))
        {
            foreach (var l in lines) p.StandardInput.WriteLine(l.Replace('\'', '"'));
            // Closing input lets the child reach end of input, so the final ReadLine below returns
            // null rather than blocking.
            p.StandardInput.Close();
            var r = new Dictionary<int, Dictionary<string, object>>();
            // Replies may arrive in any order, hence the keying by n; a repeated n makes Add
            // throw.
            while (r.Count < expect) { var m = Parse(p.StandardOutput.ReadLine()); r.Add((int)m["n"], m); }
            Assert.Null(p.StandardOutput.ReadLine());
            return r;
        }
    }

    [Fact]
    public void LineProtocol()
    {
        // Only two replies are expected: the three non-object lines get none, and the init without
        // n is answered as n 0.
        var r = Run(2, null, "not json", "[1,2]", "null", "{'op':'init','hwnd':7}", "{'n':5,'op':'sell'}");
        Assert.True((bool)r[0]["ok"]);
        Assert.Equal("op", r[5]["error"]);
    }

    [Fact]
    public void Init()
    {
        var r = Run(5, null, "{'n':1,'op':'init','hwnd':42}", "{'n':2,'op':'init','hwnd':'42'}",
            "{'n':3,'op':'init','hwnd':0}", "{'n':4,'op':'init'}", "{'n':5,'op':'init','hwnd':'w'}");
        Assert.True((bool)r[1]["ok"] && (bool)r[2]["ok"]);
        // A zero, missing or non-numeric handle is rejected, while 42 as number or string is
        // accepted.
        foreach (int n in new[] { 3, 4, 5 }) Assert.Equal("hwnd", r[n]["error"]);
    }

    [Fact]
    public void Products()
    {
        var list = ((IEnumerable)Run(1, null, "{'n':1,'op':'products'}")[1]["list"]).Cast<Dictionary<string, object>>();
        Assert.Equal("gems c1 $1|coins c2 $2", string.Join("|", list.Select(p => p["id"] + " " + p["store"] + " " + p["price"])));
        var missing = Run(1, "/nonexistent", "{'n':1,'op':'products'}")[1];
        Assert.False((bool)missing["ok"]);
        Assert.NotEmpty((string)missing["error"]);
    }

    [Fact]
    public void Key()
    {
        var r = Run(2, null, "{'n':1,'op':'key','ticket':'t','uid':'u'}", "{'n':2,'op':'key','ticket':'','uid':'u'}");
        Assert.NotEmpty((string)r[1]["key"]);
        // An empty ticket yields an empty key, which is reported as an error.
        Assert.Equal("key", r[2]["error"]);
    }

    [Fact]
    public async Task Buy()
    {
        var r = Run(4, null, "{'n':1,'op':'buy','store':'c1'}", "{'n':2,'op':'init','hwnd':7}",
            "{'n':3,'op':'buy','store':'c1'}", "{'n':4,'op':'buy','store':'zz'}");
        // Buying before init fails because the store context has no window yet.
        Assert.NotEmpty((string)r[1]["error"]);
        Assert.False((bool)r[3]["ok"]);
        Assert.Equal("NotPurchased", r[3]["status"]);
        Assert.NotEmpty((string)r[4]["error"]);

        // AlreadyPurchased counts as ok: the program's own handler, in this process.
        Environment.SetEnvironmentVariable("STORE_CATALOG", catalog);
        StoreContext.PurchaseStatus = StorePurchaseStatus.AlreadyPurchased;
        var handle = typeof(StoreContext).Assembly.GetType("RealDriftStore").GetMethod("Handle", BindingFlags.NonPublic | BindingFlags.Static);
        Func<string, Task<Dictionary<string, object>>> call = s => (Task<Dictionary<string, object>>)handle.Invoke(null, new object[] { Parse(s.Replace('\'', '"')) });
        // Init is needed here too, since a purchase with a zero window throws.
        await call("{'op':'init','hwnd':7}");
        Assert.True((bool)(await call("{'op':'buy','store':'c1'}"))["ok"]);
    }
}
