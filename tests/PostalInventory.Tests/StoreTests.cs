/*
 * Covers the stored data file and the licence rules. It checks that records and the device id
 * survive a reload and that the dashboard opens on a new file. An expired trial must block writes,
 * and bad activation keys must leave the licence unchanged. Loading sample data must give figures
 * that agree with each other, a purge must keep the trial start, and the desktop shortcut must
 * point at the program.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TALDARIO.PostalInventory;
using TALDARIO.PostalInventory.Native;
using Xunit;

public class StoreTests
{
    [Fact]
    public void StartOpensDashboardOnANewDataFileAndKeepsRecordsAcrossRestarts()
    {
        var db = Ui.Fresh();
        string file = Path.Combine(Ui.Root, "data", "TALDARIO", "PostalInventory", "postal_database.json");
        Assert.True(File.Exists(file));
        Assert.Equal("trial", db.License.Status);
        db.AttachedOffices.Add(new AttachedOffice { Name = "Alavil SO", Type = "SO", Active = true });
        // Saving and then calling `Initialize` reads the file back. The office list and device id
        // must come back unchanged.
        Repository.SaveDatabase();

        Repository.Initialize();
        Assert.Equal(new[] { "Alavil SO" }, Repository.DB.Offices);
        Assert.Equal(db.License.DeviceId, Repository.DB.License.DeviceId);
        Ui.Run(form =>
        {
            string text = Ui.Text(form);
            foreach (var kpi in new[] { "TOTAL ITEMS", "GeM PROCUREMENT", "SUPPLIES ISSUED", "TRACKED ASSETS", "SUB-OFFICES" }) Assert.Contains(kpi, text);
            Assert.Contains("Record GeM Purchase", text);
            var dashboard = Ui.All<Button>(form).First(b => b.Text.Contains("Record GeM Purchase"));
            Ui.Call(form, "ShowTab", "items");
            // Switching tabs disposes the dashboard's controls, so the button captured earlier
            // must become disposed.
            Ui.WaitFor(() => dashboard.IsDisposed);
        });
    }

    [Fact]
    public void ExpiredTrialRefusesWritesAndOpensLicensing()
    {
        // A trial started 49 hours ago is past the 48-hour limit.
        Ui.Fresh().License.TrialStartedAt = DateTime.UtcNow.AddHours(-49).ToString("o");
        Ui.Run(form =>
        {
            Ui.Call(form, "ShowTab", "categories");
            Ui.Click(form, "Add Category");
            // The refused write moves the form to the licensing tab and adds no category.
            Assert.Equal("licensing", Ui.Field<string>(form, "activeTab"));
            Ui.Call(form, "UpdateTrialLabel");
            Assert.Contains("48h Trial Expired", Ui.Field<ToolStripStatusLabel>(form, "lblTrialStatus").Text);
        }, Ui.Answer("Evaluation Period Expired!"));
        Assert.Empty(Repository.DB.Categories);
    }

    [Fact]
    public void LicenceRuleReadsStoredDatesAsUtc()
    {
        var lic = new LicenseData();
        Assert.True(lic.CanWrite());
        // Dates are stored as round-trip UTC strings. At 47 hours writes are allowed, and at 48
        // hours and one minute they are refused.
        lic.TrialStartedAt = DateTime.UtcNow.AddHours(-47).ToString("o");
        Assert.True(lic.CanWrite());
        lic.TrialStartedAt = DateTime.UtcNow.AddHours(-48).AddMinutes(-1).ToString("o");
        Assert.False(lic.CanWrite());
        // An activated licence with no expiry can always write, but one that expired a minute ago
        // cannot.
        lic.Status = "activated";
        lic.ExpiresAt = null;
        Assert.True(lic.CanWrite());
        lic.ExpiresAt = DateTime.UtcNow.AddMinutes(-1).ToString("o");
        Assert.False(lic.CanWrite());
    }

    [Fact]
    public void ActivationRefusesEmptyForgedAndRedeemedKeysOnScreen()
    {
        var db = Ui.Fresh();
        // The key is a Base64 JSON payload naming this device, followed by a dot and a signature
        // segment that is not genuine.
        string forged = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("{\"plan\":\"Enterprise\",\"deviceId\":\"" + db.License.DeviceId + "\"}")) + ".c2lnbmF0dXJl";
        db.RedeemedKeys.Add("USED-KEY-0001");
        Ui.Run(form =>
        {
            // The keys are tried in the same order as the three answers below: empty, then forged,
            // then already redeemed.
            foreach (var key in new[] { "", forged, "USED-KEY-0001" })
            {
                Ui.Call(form, "ShowTab", "licensing");
                Ui.All<TextBox>(form).Single().Text = key;
                Ui.Click(form, "Activate & Unlock");
            }
        }, Ui.Answer("Please enter"), Ui.Answer("signature is not genuine"), Ui.Answer("already been redeemed"));
        Assert.Equal("trial", db.License.Status);
        Assert.Equal("TRIAL-ACTIVE", db.License.LicenseKey);
        // No refused key may be added to the redeemed list or change the trial licence.
        Assert.Single(db.RedeemedKeys);
    }

    [Fact]
    public void SampleDataIsTrueToItselfAndPurgeKeepsTheLicence()
    {
        var db = Ui.Fresh();
        string trial = db.License.TrialStartedAt;
        Ui.Run(form =>
        {
            Ui.Call(form, "ShowTab", "settings");
            Ui.Click(form, "Load Realistic Postal Dummy Data");
        }, Ui.Answer("realistic sample", "Yes"), Ui.Answer("loaded successfully"));

        db = Repository.DB;
        foreach (var item in db.Items)
        {
            // Each item's stock must equal its purchased quantity minus its supplied quantity.
            int bought = db.Purchases.Where(p => p.ItemId == item.Id).Sum(p => p.Quantity);
            int supplied = db.Supplies.Where(s => s.ItemId == item.Id).Sum(s => s.Quantity);
            Assert.Equal(bought - supplied, item.Stock);
        }
        var serials = db.Purchases.SelectMany(p => p.SerialNumbers).ToList();
        // Every purchased serial number must have exactly one history sheet, and there must be no
        // extra sheets.
        Assert.Equal(serials.OrderBy(s => s), db.HistorySheets.Select(h => h.SerialNumber).OrderBy(s => s));
        foreach (var sup in db.Supplies)
            foreach (var sn in sup.SerialNumbers)
            {
                var h = db.HistorySheets.Single(x => x.SerialNumber == sn);
                Assert.Equal(("ACTIVE_AT_OFFICE", sup.TargetOffice, sup.DispatchDate), (h.Status, h.SuppliedOffice, h.SupplyDate));
                // A supplied serial is active at the target office with two timeline entries, one
                // for purchase and one for supply.
                Assert.Equal(2, h.Timeline.Count);
            }
        Assert.Equal(db.AttachedOffices.Select(o => o.Name), db.Offices);
        Assert.Contains(db.Purchases, p => p.InvoiceNo == "INV-2026-8812" && p.SerialNumbers.Contains("SN-HP-2026-001"));

        Ui.Run(form =>
        {
            Ui.Call(form, "ShowTab", "settings");
            Ui.Click(form, "Purge All Data");
        }, Ui.Answer("PERMANENT DATA PURGE", "Yes"), Ui.Answer("successfully cleared"));
        db = Repository.DB;
        Assert.True(db.Categories.Count + db.Items.Count + db.Purchases.Count + db.StockMovements.Count + db.Supplies.Count + db.HistorySheets.Count + db.AttachedOffices.Count + db.Offices.Count == 0);
        // The purge empties every data collection but keeps the trial start, so it cannot be used
        // to restart the trial.
        Assert.Equal(trial, db.License.TrialStartedAt);
    }

    [Fact]
    public void DesktopShortcutStartsThisExe()
    {
        Ui.Fresh();
        Ui.Run(form =>
        {
            Ui.Call(form, "ShowTab", "settings");
            Ui.Click(form, "Create Desktop Shortcut");
        }, Ui.Answer("has been created"));
        // The shortcut is a `.url` file in the Desktop folder under the test root, and it must
        // name the program's exe.
        string link = File.ReadAllText(Path.Combine(Ui.Root, "Desktop", "Postal Inventory & Asset Management.url"));
        Assert.Contains("PostalInventory.exe", link);
        Assert.StartsWith("[InternetShortcut]", link);
    }
}
