/*
 * Runs as a child process that reads JSON requests from standard input, passes each one to the
 * Windows Store context and writes one JSON reply per request, tagged with that request's "n".
 * Main parses each line and starts Handle, which awaits Store operations through Op. Replies are
 * written from task continuations, so they can arrive out of order, and a shared lock keeps them
 * from mixing. An "init" request is finished before the next line is read, so later requests use a
 * context that already has its window.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Windows.Foundation;
using Windows.Services.Store;

/// <summary>
/// Windows interface through which the Store context is given an owner window handle.
/// </summary>
[ComImport]
[Guid("3E68D4BD-7135-4D10-8018-9FB6D9F33FA1")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IInitializeWithWindow
{
    void Initialize(IntPtr hwnd);
}

// Relays Store API calls for a peer process over a stdin/stdout line protocol.
// One request per line IN: {"n":N,"op":"init"|"products"|"key"|"buy", hwnd, uid, ticket, store}
// One reply per line OUT: {"n":N, ...}
static class RealDriftStore
{
    /// <summary>
    /// Limits both parsed requests and serialized replies to 1048576 characters.
    /// </summary>
    static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 1048576 };
    /// <summary>
    /// Replies come from continuation threads, so this lock keeps each write and flush together and
    /// stops two replies from mixing.
    /// </summary>
    static readonly object outLock = new object();

    static void Reply(object n, Dictionary<string, object> r)
    {
        // Overwrites any "n" in the result so the peer can match the reply to its request.
        r["n"] = n;
        string s = json.Serialize(r);
        lock (outLock) { Console.Out.WriteLine(s); Console.Out.Flush(); }
    }
    static Dictionary<string, object> Fail(string why)
    {
        return new Dictionary<string, object> { { "ok", false }, { "error", why } };
    }
    /// <summary>
    /// Wraps a WinRT async operation as a Task. Completed gives the result, Error gives ErrorCode
    /// or a generic exception if that is null, and any other status cancels the task.
    /// </summary>
    static Task<T> Op<T>(IAsyncOperation<T> op)
    {
        var tcs = new TaskCompletionSource<T>();
        op.Completed = delegate (IAsyncOperation<T> o, AsyncStatus st)
        {
            if (st == AsyncStatus.Completed) tcs.TrySetResult(o.GetResults());
            else if (st == AsyncStatus.Error) tcs.TrySetException(o.ErrorCode ?? new Exception("store"));
            else tcs.TrySetCanceled();
        };
        return tcs.Task;
    }
    /// <summary>
    /// Created on first use and shared by all requests, so the window set by "init" also applies to
    /// later purchases.
    /// </summary>
    static StoreContext ctx;
    static StoreContext Ctx()
    {
        if (ctx == null) ctx = StoreContext.GetDefault();
        return ctx;
    }
    static async Task<Dictionary<string, object>> Handle(Dictionary<string, object> m)
    {
        string op = m.ContainsKey("op") ? Convert.ToString(m["op"]) : "";
        switch (op)
        {
            case "init":
            {
                // Reads hwnd as text and parses it as a long, so 1234 or "1234" both give 1234. A
                // value that fails to parse, or 0, returns Fail("hwnd").
                long h; if (!long.TryParse(m.ContainsKey("hwnd") ? Convert.ToString(m["hwnd"]) : "", out h) || h == 0) return Fail("hwnd");
                ((IInitializeWithWindow)(object)Ctx()).Initialize(new IntPtr(h));
                return new Dictionary<string, object> { { "ok", true } };
            }
            case "products":
            {
                var q = await Op(Ctx().GetAssociatedStoreProductsAsync(new[] { "Consumable", "UnmanagedConsumable" }));
                if (q.ExtendedError != null) return Fail(q.ExtendedError.Message);
                var list = new List<object>();
                foreach (var kv in q.Products)
                {
                    var p = kv.Value;
                    // A missing offer token or price becomes "" instead of null.
                    list.Add(new Dictionary<string, object> {
                        { "id", p.InAppOfferToken ?? "" },
                        { "store", p.StoreId },
                        { "price", p.Price != null ? p.Price.FormattedPrice : "" }
                    });
                }
                return new Dictionary<string, object> { { "ok", true }, { "list", list } };
            }
            case "key":
            {
                // If "ticket" or "uid" is missing, the indexer throws and the task faults, and
                // Main turns that into a failure reply.
                string k = await Op(Ctx().GetCustomerCollectionsIdAsync(Convert.ToString(m["ticket"]), Convert.ToString(m["uid"])));
                if (string.IsNullOrEmpty(k)) return Fail("key");
                return new Dictionary<string, object> { { "ok", true }, { "key", k } };
            }
            case "buy":
            {
                var r = await Op(Ctx().RequestPurchaseAsync(Convert.ToString(m["store"])));
                // AlreadyPurchased also counts as ok, and the status name is always included.
                var o = new Dictionary<string, object> { { "ok", r.Status == StorePurchaseStatus.Succeeded || r.Status == StorePurchaseStatus.AlreadyPurchased }, { "status", r.Status.ToString() } };
                if (r.ExtendedError != null) o["error"] = r.ExtendedError.Message;
                return o;
            }
        }
        return Fail("op");
    }
    static void Main()
    {
        // Stdio is declared UTF-8 explicitly, output without a byte order mark.
        Console.InputEncoding = Encoding.UTF8;
        Console.OutputEncoding = new UTF8Encoding(false);
        string line;
        var pending = new List<Task>();
        while ((line = Console.In.ReadLine()) != null)
        {
            Dictionary<string, object> m;
            try { m = json.Deserialize<Dictionary<string, object>>(line); }
            catch { continue; }
            if (m == null) continue;
            // A request without "n" is answered with n 0.
            object n = m.ContainsKey("n") ? m["n"] : 0;
            Task<Dictionary<string, object>> t;
            // Handle usually reports errors by faulting its task; this catch only handles
            // exceptions thrown before its first await.
            try { t = Handle(m); }
            catch (Exception e) { Reply(n, Fail(e.Message)); continue; }
            // Errors are ignored here because the continuation below reports them.
            if (Convert.ToString(m.ContainsKey("op") ? m["op"] : "") == "init") try { t.Wait(); } catch { }
            pending.Add(t.ContinueWith(delegate (Task<Dictionary<string, object>> x)
            {
                Reply(n, x.IsFaulted ? Fail(x.Exception.GetBaseException().Message) : x.Result);
            }));
        }
        // At end of input, waits until every pending reply has been written before exiting.
        Task.WaitAll(pending.ToArray());
    }
}
