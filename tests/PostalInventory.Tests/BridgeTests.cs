/*
 * Tests the local web bridge that Repository.Initialize starts, over real HTTP on port 5173. They
 * drive MainForm's sync and restore buttons and seed and read the bridge's admin state. They also
 * point ServerUrl at a closed port to check the offline path, and run the executable as a separate
 * process over a corrupt data file. Tests run one at a time, and each starts from Ui.Fresh.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using TALDARIO.PostalInventory;
using TALDARIO.PostalInventory.Native;
using Xunit;

public class BridgeTests
{
    /// <summary>
    /// Paths are appended without a leading slash, so this base keeps its trailing one.
    /// </summary>
    private const string Server = "http://localhost:5173/";

    /// <summary>
    /// Error statuses come back as values because the WebException's response is unwrapped.
    /// Failures with no response at all, such as a refused connection, still throw.
    /// </summary>
    private static (int status, string body) Send(string method, string path, string body = null)
    {
        var req = (HttpWebRequest)WebRequest.Create(Server + path);
        req.Method = method;
        // The request stream is opened only when there is a body, since a GET with a body stream
        // is refused by HttpWebRequest.
        if (body != null)
        {
            byte[] data = Encoding.UTF8.GetBytes(body);
            using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
        }
        HttpWebResponse resp;
        try { resp = (HttpWebResponse)req.GetResponse(); }
        catch (WebException ex) when (ex.Response != null) { resp = (HttpWebResponse)ex.Response; }
        using (resp)
        using (var r = new StreamReader(resp.GetResponseStream()))
            return ((int)resp.StatusCode, r.ReadToEnd());
    }

    /// <summary>
    /// JavaScriptSerializer returns nested objects as dictionaries and arrays as ArrayList, which
    /// is why the callers cast the way they do.
    /// </summary>
    private static Dictionary<string, object> Json(string s)
    {
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(s);
    }

    [Fact]
    public void SyncNowReachesTheBridgeAndTheAdminPortalShowsIt()
    {
        var db = Ui.Fresh();
        // Seeds a pending licence entry for this device so the test can see what the sync does to
        // it.
        Send("POST", "api/admin/state", "{\"licenses\":[{\"deviceId\":\"" + db.License.DeviceId + "\",\"status\":\"Pending\"}]}");
        Ui.Run(form =>
        {
            Ui.Call(form, "ShowTab", "settings");
            Ui.Click(form, "Backup & Sync to Server Now");
            // Waits for the status-bar label that is updated through OnSyncStatusChanged.
            Ui.WaitFor(() => Ui.Field<ToolStripStatusLabel>(form, "lblSyncStatus").Text.Contains("Live Synced"));
        }, Ui.Answer("Cloud Backup Complete!"));
        Assert.True(Repository.IsOnline);

        var info = (Dictionary<string, object>)Json(Send("GET", "api/sync").body)["lastSyncInfo"];
        // The bridge must have recorded this device, this office and the same serverTime it
        // returned to the app.
        Assert.Equal((db.License.DeviceId, db.Settings.OfficeName, Repository.LastSyncTime), ((string)info["deviceId"], (string)info["officeName"], (string)info["syncTime"]));
        var lic = (Dictionary<string, object>)((System.Collections.ArrayList)Json(Send("GET", "api/admin/state").body)["licenses"])[0];
        // After the sync, the seeded pending entry is expected to read Trial with key
        // TRIAL-ACTIVE, and its customer name is the office name.
        Assert.Equal(("Trial", "TRIAL-ACTIVE", db.Settings.OfficeName), ((string)lic["status"], (string)lic["key"], (string)lic["customerName"]));
        var portal = Send("GET", "admin/");
        Assert.Equal(200, portal.status);
        Assert.Contains("/api/admin/state", portal.body);
    }

    [Fact]
    public void SyncWithoutTheBridgeReportsOfflineNamingTheServer()
    {
        // Nothing listens on port 1, so the connection fails quickly and the catch path runs.
        Ui.Fresh().Settings.ServerUrl = "http://localhost:1";
        (bool ok, string msg)? result = null;
        string status = null;
        Action<bool, string> listener = (online, text) => status = text;
        Repository.OnSyncStatusChanged += listener;
        Repository.TriggerManualSync((ok, msg) => result = (ok, msg));
        Ui.WaitFor(() => result != null);
        // The event is static and outlives the test, so the listener is detached.
        Repository.OnSyncStatusChanged -= listener;
        Assert.False(result.Value.ok);
        Assert.Contains("http://localhost:1/api/sync", result.Value.msg);
        Assert.Contains("Offline", status);
        Assert.False(Repository.IsOnline);
    }

    [Fact]
    public void RestoreBringsBackWhatTheLastSyncHeld()
    {
        var db = Ui.Fresh();
        // Lets the startup sync finish first, so its upload cannot land after the inventory file
        // is deleted below.
        Ui.AfterFirstSync();
        string inventory = Path.Combine(Ui.WebRoot, "app", "shared_inventory.json");
        if (File.Exists(inventory)) File.Delete(inventory);
        // With no stored inventory the bridge answers 404.
        Assert.Equal(404, Send("GET", "api/restore").status);

        db.Categories.Add(new Category { Id = "cat-1", Code = "PRN", Name = "Printers", Active = true });
        bool? synced = null;
        Repository.TriggerManualSync((ok, msg) => synced = ok);
        Ui.WaitFor(() => synced != null);
        // Clearing and saving locally means the category can only come back from the server copy.
        db.Categories.Clear();
        Repository.SaveDatabase();
        Ui.Run(form =>
        {
            Ui.Call(form, "ShowTab", "settings");
            Ui.Click(form, "Restore Data from Cloud Server");
        }, Ui.Answer("Confirm Cloud Restore", "Yes"), Ui.Answer("Database Restored Successfully!"));
        // Reads Repository.DB rather than the captured db, since a restore may replace the whole
        // object.
        Assert.Equal("Printers", Repository.DB.Categories.Single().Name);
    }

    [Fact]
    public void BridgeApiAnswersPreflightStoresStateAndInventoryAndRefusesUnknownPaths()
    {
        // Sending the app's own syncs to a closed port keeps them from posting to the bridge while
        // this test sets its state.
        Ui.Fresh().Settings.ServerUrl = "http://localhost:1";
        var req = (HttpWebRequest)WebRequest.Create(Server + "api/inventory");
        req.Method = "OPTIONS";
        using (var resp = (HttpWebResponse)req.GetResponse())
        {
            Assert.Equal(200, (int)resp.StatusCode);
            // Preflight must allow the bridge's own origin.
            Assert.Equal("http://localhost:5173", resp.Headers["Access-Control-Allow-Origin"]);
        }
        Assert.Equal(404, Send("GET", "no/such/file.txt").status);
        // A JSON body of null makes the bridge answer 500.
        Assert.Equal(500, Send("POST", "api/sync", "null").status);
        // The posted inventory is stored verbatim and served back by both the inventory and
        // restore endpoints.
        Assert.Equal((200, "{\"status\":\"success\"}"), Send("POST", "api/inventory", "{\"Categories\":[]}"));
        Assert.Equal("{\"Categories\":[]}", Send("GET", "api/inventory").body);
        Assert.Equal("{\"Categories\":[]}", Send("GET", "api/restore").body);
        Send("POST", "api/admin/state", "{\"licenses\":[]}");
        Assert.Equal("{\"licenses\":[]}", Send("GET", "api/admin/state").body);
    }

    [Fact]
    public void StartupErrorsAreLoggedBesideTheExe()
    {
        string exe = typeof(MainForm).Assembly.Location;
        string log = Path.Combine(Path.GetDirectoryName(exe), "startup_error.log");
        if (File.Exists(log)) File.Delete(log);
        string data = Path.Combine(Ui.Root, "broken");
        Directory.CreateDirectory(Path.Combine(data, "TALDARIO", "PostalInventory"));
        File.WriteAllText(Path.Combine(data, "TALDARIO", "PostalInventory", "postal_database.json"), "{ not json");
        // Runs the executable under mono with XDG_DATA_HOME redirected, so the corrupt JSON is the
        // file Initialize reads.
        var start = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false };
        start.EnvironmentVariables["XDG_DATA_HOME"] = data;
        using (var p = Process.Start(start))
        {
            // Gives the log up to 30 seconds to appear, and the process is killed whatever the
            // outcome.
            try { Ui.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Length > 0, 30000); }
            finally { p.Kill(); }
        }
        // The deserializer's ArgumentException must reach the log.
        Assert.Contains("ArgumentException", File.ReadAllText(log));
    }
}
