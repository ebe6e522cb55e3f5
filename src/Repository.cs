/*
 * Keeps the whole inventory as one PostalDatabase object, saved as a single JSON file under the
 * user's local application data folder. Initialize must run first: it loads or creates the store,
 * fills any missing collections and recomputes the device id. It then starts the local web server
 * and a timer that posts a snapshot to the sync server on a pool thread. Every later change is
 * persisted by SaveDatabase rewriting the file and raising OnDataChanged. Licence keys are checked
 * offline against the embedded RSA public key and bound to the device id. Saving, sync snapshots,
 * sample loading and resetting all lock on the DB object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using TALDARIO.PostalInventory.Native;

namespace TALDARIO.PostalInventory
{
    // The local data store: one PostalDatabase kept as JSON in LocalApplicationData, plus licence, cloud sync and utilities.
    public static class Repository
    {
        // Vendor's public key for offline licence verification (the private half is held by the vendor only).
        private const string LicensePublicKey = "<RSAKeyValue><Modulus>lJjYEws6Ntylp+oMzWfFNXzlw7s17EUSTZdWRMDJPfcGL0cKcyFP1xUZO+Jdf0FFkI1RA4W3HCtgV7x2dqLkdpnhP6VALpQNvMubOPq1i0RTQa1z3s9NWXvBuumKYlBlc9FdPMuSH4jf9CysPV4K89OuaC1WEIMrLpyHAh0EIPMFmUW7ZIvhTLG/vA+eUBHy4ITOWHQEyIzsI5OuqH440PAeKdHesLPPrsXZWRfmp4qlbYxOhkvXSa0R/47Yt2Q0tWSZY/cXKD8qqhDBQ7b9DXunOpiWUOuRympPgXBok8HKgtaL1xPH+0MdkqMAftGXbIYXpxEUDOyRvjdaV0DVdw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// The single in-memory store and also the lock object. Initialize replaces the instance
        /// outright, so a reference taken before it keeps pointing at the old object.
        /// </summary>
        public static PostalDatabase DB { get; private set; } = new PostalDatabase();
        /// <summary>
        /// Set only by the outcome of a sync attempt and stays false until one succeeds.
        /// </summary>
        public static bool IsOnline { get; private set; }
        /// <summary>
        /// The server's serverTime value from the last successful reply, kept as the raw string;
        /// null before the first success.
        /// </summary>
        public static string LastSyncTime { get; private set; }
        /// <summary>
        /// Raised after every SaveDatabase, on whatever thread called it.
        /// </summary>
        public static event Action OnDataChanged;
        /// <summary>
        /// Always raised from a thread-pool thread inside TriggerManualSync, so subscribers run off
        /// the UI thread.
        /// </summary>
        public static event Action<bool, string> OnSyncStatusChanged;

        /// <summary>
        /// The field reference keeps the periodic sync timer alive, so it is not garbage-collected.
        /// </summary>
        private static Timer backgroundSync;

        private static string DataFile
        {
            // Recomputed on each access, so a change to the environment between calls changes
            // which file is read and written.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TALDARIO", "PostalInventory", "postal_database.json"); }
        }

        private static JavaScriptSerializer Serializer()
        {
            // Without the raised limit, the serializer's default length cap would reject a large
            // database on save or load.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        public static void Initialize()
        {
            // A missing file yields a fresh database, but unparseable content throws out of
            // Initialize; the startup test expects this to surface as an ArgumentException.
            DB = File.Exists(DataFile) ? Serializer().Deserialize<PostalDatabase>(File.ReadAllText(DataFile, Encoding.UTF8)) : new PostalDatabase();
            // Used only as a source of default values for any collection that the loaded JSON left
            // null.
            var fresh = new PostalDatabase();
            DB.Settings = DB.Settings ?? fresh.Settings;
            DB.License = DB.License ?? fresh.License;
            DB.Categories = DB.Categories ?? fresh.Categories;
            DB.Items = DB.Items ?? fresh.Items;
            DB.Purchases = DB.Purchases ?? fresh.Purchases;
            DB.StockMovements = DB.StockMovements ?? fresh.StockMovements;
            DB.Supplies = DB.Supplies ?? fresh.Supplies;
            DB.HistorySheets = DB.HistorySheets ?? fresh.HistorySheets;
            DB.AttachedOffices = DB.AttachedOffices ?? fresh.AttachedOffices;
            DB.Offices = DB.Offices ?? fresh.Offices;
            DB.RedeemedKeys = DB.RedeemedKeys ?? fresh.RedeemedKeys;
            DB.Settings.EnsureDefaults();
            // Recomputed on every start instead of trusting the stored value, so a JSON file
            // copied to another PC takes that PC's id, and licence keys are matched against it.
            DB.License.DeviceId = GetHardwareId();
            // Offices is derived data, so it is rebuilt before the first save.
            SyncOfficeNamesList();
            // Writes the normalised store back, creating the file on first run, and fires
            // OnDataChanged.
            SaveDatabase();

            LocalWebServer.StartIfAvailable();
            // First sync runs 2 seconds after start and then every 60 seconds; each tick just
            // queues another pool work item with no completion callback.
            backgroundSync = new Timer(state => TriggerManualSync(), null, 2000, 60000);
        }

        public static void SaveDatabase()
        {
            // Holding the lock stops the write from interleaving with a sync snapshot or a
            // sample-data reload.
            lock (DB)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(DataFile));
                File.WriteAllText(DataFile, Serializer().Serialize(DB), Encoding.UTF8);
            }
            // Raised after the lock is released, so handlers run without holding the DB lock.
            OnDataChanged?.Invoke();
        }

        public static void SyncOfficeNamesList()
        {
            // Only active offices with a non-blank name count, and duplicates collapse in
            // first-seen order: offices A, A, B (inactive) and a blank name give just A.
            DB.Offices = DB.AttachedOffices.Where(o => o.Active && !string.IsNullOrWhiteSpace(o.Name)).Select(o => o.Name).Distinct().ToList();
        }

        public static bool IsWriteAllowed()
        {
            return DB.License.CanWrite();
        }

        private static string GetHardwareId()
        {
            using (var sha = SHA256.Create())
            {
                // Machine name, processor count and OS bitness are joined with '|' before hashing,
                // so renaming the PC or changing any of these changes the id.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.ProcessorCount + "|" + Environment.Is64BitOperatingSystem));
                // Takes the first 8 hash bytes, which gives 16 uppercase hex characters once the
                // dashes are removed.
                string hex = BitConverter.ToString(hash, 0, 8).Replace("-", "");
                // Splits the 16 characters into four groups of 4, giving TALD-XXXX-XXXX-XXXX-XXXX.
                return "TALD-" + hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4);
            }
        }

        private static byte[] FromBase64Url(string s)
        {
            // Converts the URL-safe alphabet back to standard Base64.
            s = s.Replace('-', '+').Replace('_', '/');
            // Restores the padding that base64url drops: a 6-character input gets (4 - 2) % 4 = 2
            // '=' signs, while an 8-character input gets (4 - 0) % 4 = 0.
            return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
        }

        // Key = base64url(JSON {plan, deviceId, expiresAt}) + "." + base64url(RSA SHA-256 signature of that JSON).
        public static bool ValidateAndRedeemKey(string key, out string msg)
        {
            // A null key is treated as empty, and the trimmed form is what gets compared and later
            // stored.
            key = (key ?? "").Trim();
            if (key.Length == 0) { msg = "Please enter your license key."; return false; }
            // Any key already activated on this database is refused by exact string match, even
            // when it is being re-entered on the same PC.
            if (DB.RedeemedKeys.Contains(key)) { msg = "This license key has already been redeemed and cannot be used again."; return false; }

            Dictionary<string, object> claims;
            try
            {
                // A well-formed key has exactly one dot. The length check below runs before
                // parts[1] is read, so a key without a dot fails the check instead of indexing
                // past the array.
                string[] parts = key.Split('.');
                byte[] payload = FromBase64Url(parts[0]);
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(LicensePublicKey);
                    // The signature covers the raw payload bytes, using SHA-256 with PKCS#1 v1.5
                    // padding. Bad Base64, a wrong part count and a failed signature all end in
                    // the same catch.
                    if (parts.Length != 2 || !rsa.VerifyData(payload, FromBase64Url(parts[1]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                        throw new CryptographicException();
                }
                // Claims are parsed only after the signature is verified.
                claims = Serializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(payload));
            }
            catch (Exception)
            {
                msg = "Invalid license key: the key could not be read or its signature is not genuine.";
                return false;
            }

            string plan = claims.ContainsKey("plan") ? Convert.ToString(claims["plan"]) : "Commercial License";
            // A key with no deviceId claim compares "" against an id that always starts with
            // TALD-, so it is always refused.
            string deviceId = claims.ContainsKey("deviceId") ? Convert.ToString(claims["deviceId"]) : "";
            string expiresAt = claims.ContainsKey("expiresAt") ? Convert.ToString(claims["expiresAt"]) : null;
            if (deviceId != DB.License.DeviceId) { msg = "This license key was issued for another PC (" + deviceId + ") and cannot be used on this one."; return false; }
            // A throwaway LicenseData applies CanWrite's expiry rule to the claimed date without
            // touching the stored licence.
            var probe = new LicenseData { Status = "activated", ExpiresAt = expiresAt };
            if (!probe.CanWrite()) { msg = "This license key expired on " + expiresAt + "."; return false; }

            // The stored licence changes only once every check above has passed.
            DB.License.Status = "activated";
            DB.License.Plan = plan;
            DB.License.LicenseKey = key;
            DB.License.ActivatedAt = DateTime.UtcNow.ToString("o");
            // An empty claim is stored as null.
            DB.License.ExpiresAt = string.IsNullOrEmpty(expiresAt) ? null : expiresAt;
            // Recording the key here is what makes the redeemed-key check refuse it next time; it
            // is persisted immediately.
            DB.RedeemedKeys.Add(key);
            SaveDatabase();
            msg = "License activated successfully!\n\nPlan: " + plan + (string.IsNullOrEmpty(expiresAt) ? "" : "\nValid until: " + expiresAt);
            return true;
        }

        /// <summary>
        /// Returns at once and does the work on a pool thread. done, if given, is invoked on that
        /// thread with the success flag and either the server's message or an error text. Both the
        /// timer and the UI call this.
        /// </summary>
        public static void TriggerManualSync(Action<bool, string> done = null)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                // Falls back to the local bridge port when no server is configured. Trailing
                // slashes are trimmed so the path is not doubled.
                string url = (DB.Settings.ServerUrl ?? "http://localhost:5173").TrimEnd('/') + "/api/sync";
                try
                {
                    var json = Serializer();
                    string body;
                    // The lock covers only building and serialising the snapshot; the network
                    // round trip happens outside it, so saves are not held up for the request
                    // timeout.
                    lock (DB)
                    {
                        // The payload carries the device id, office name, per-collection counts
                        // and licence fields, plus the entire database under fullDatabase.
                        var snapshot = new Dictionary<string, object>
                        {
                            { "deviceId", DB.License.DeviceId },
                            { "officeName", DB.Settings.OfficeName },
                            { "stats", new Dictionary<string, object> { { "categories", DB.Categories.Count }, { "items", DB.Items.Count }, { "purchases", DB.Purchases.Count }, { "supplies", DB.Supplies.Count }, { "historySheets", DB.HistorySheets.Count }, { "offices", DB.AttachedOffices.Count } } },
                            { "license", new Dictionary<string, object> { { "status", DB.License.Status }, { "plan", DB.License.Plan }, { "licenseKey", DB.License.LicenseKey } } },
                            { "fullDatabase", DB }
                        };
                        body = json.Serialize(snapshot);
                    }
                    byte[] data = Encoding.UTF8.GetBytes(body);
                    var req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = "POST";
                    req.ContentType = "application/json; charset=utf-8";
                    // An 8-second limit applies to GetRequestStream and GetResponse.
                    req.Timeout = 8000;
                    using (var reqStream = req.GetRequestStream()) reqStream.Write(data, 0, data.Length);
                    string reply;
                    using (var resp = req.GetResponse())
                    using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) reply = sr.ReadToEnd();
                    // The reply must be a JSON object with serverTime and message keys. A missing
                    // key throws, lands in the catch, and is reported as offline.
                    var res = json.Deserialize<Dictionary<string, object>>(reply);
                    IsOnline = true;
                    LastSyncTime = Convert.ToString(res["serverTime"]);
                    OnSyncStatusChanged?.Invoke(true, "🟢 Sync: Live Synced with Admin Portal • " + LastSyncTime);
                    done?.Invoke(true, Convert.ToString(res["message"]));
                }
                catch (Exception ex)
                {
                    // Any exception ends here: refused connection, timeout, a non-success HTTP
                    // status (which GetResponse throws as WebException) or an unreadable reply.
                    // The message names the URL tried.
                    IsOnline = false;
                    OnSyncStatusChanged?.Invoke(false, "🟡 Sync: Offline • Local Store Active (Server Unreachable)");
                    done?.Invoke(false, "Could not reach the sync server at " + url + ".\n\n" + ex.Message);
                }
            });
        }

        /// <summary>
        /// Replaces every catalogue and transaction list with a fixed demo set, leaving Settings,
        /// License and RedeemedKeys as they are. Five purchases of three serials each create 15
        /// history sheets, then four supplies move five of them out.
        /// </summary>
        public static void LoadRealisticSampleData()
        {
            // The background sync serializes DB under this lock: no list changes mid-snapshot.
            lock (DB)
            {
                DB.Categories = new List<Category>
                {
                    new Category { Id = "cat-it", Code = "ITH", Name = "IT Hardware & Peripherals", Description = "Desktop POS terminals, barcode scanners and UPS units for counters", Active = true },
                    new Category { Id = "cat-prn", Code = "PRN", Name = "Printing Devices", Description = "Passbook and thermal receipt printers", Active = true }
                };
                DB.Items = new List<ItemMaster>
                {
                    new ItemMaster { Id = "itm-hp", CategoryId = "cat-it", Name = "HP ProDesk POS Desktop", Make = "HP", Model = "ProDesk 400 G9" },
                    new ItemMaster { Id = "itm-scn", CategoryId = "cat-it", Name = "Barcode Scanner", Make = "Honeywell", Model = "Voyager 1250g" },
                    new ItemMaster { Id = "itm-ups", CategoryId = "cat-it", Name = "UPS 1 KVA", Make = "APC", Model = "BX1100C-IN" },
                    new ItemMaster { Id = "itm-eps", CategoryId = "cat-prn", Name = "Epson Passbook Printer", Make = "Epson", Model = "PLQ-35" },
                    new ItemMaster { Id = "itm-tvs", CategoryId = "cat-prn", Name = "TVS Thermal Receipt Printer", Make = "TVS", Model = "RP 3160 Gold" }
                };
                // Fields shared by all five demo items are set in one pass; the reorder level of 1
                // is what the stock health columns compare against.
                foreach (var it in DB.Items) { it.Type = "Standard"; it.Unit = "Nos"; it.ReorderLevel = 1; it.CreatedAt = "2026-01-05"; }
                DB.AttachedOffices = new List<AttachedOffice>
                {
                    new AttachedOffice { Name = "Alavil SO", Type = "SO", Pincode = "670008", OfficerInCharge = "S. T. Kumar", Designation = "Sub Postmaster (SPM)", ContactPhone = "9000000001", ContactEmail = "alavil.so@postoffice.example", Address = "Alavil Main Road, Kannur - 670008", Active = true },
                    new AttachedOffice { Name = "Chovva SO", Type = "SO", Pincode = "670006", OfficerInCharge = "R. V. Nair", Designation = "Sub Postmaster (SPM)", ContactPhone = "9000000002", ContactEmail = "chovva.so@postoffice.example", Address = "South Bazaar, Chovva, Kannur - 670006", Active = true },
                    new AttachedOffice { Name = "Payyanur HO", Type = "HO", Pincode = "670307", OfficerInCharge = "K. P. Menon", Designation = "Postmaster (HSG-I)", ContactPhone = "9000000003", ContactEmail = "payyanur.ho@postoffice.example", Address = "Main Road, Payyanur, Kannur - 670307", Active = true }
                };
                DB.Purchases = new List<PurchaseOrder>();
                DB.StockMovements = new List<StockMovement>();
                DB.Supplies = new List<SupplyDispatch>();
                DB.HistorySheets = new List<ProductHistorySheet>();

                // Each call always buys 3 units with serials formed as prefix plus a 3-digit
                // index, e.g. ...001 to ...003. Stock rises by 3 and the invoice amount is cost ×
                // 3, e.g. 52000 × 3 = 156000.
                Action<string, string, string, string, string, decimal, int, string> purchase = (itemId, date, gem, inv, supplier, cost, warranty, serialPrefix) =>
                {
                    var item = DB.Items.First(i => i.Id == itemId);
                    var serials = Enumerable.Range(1, 3).Select(n => serialPrefix + n.ToString("D3")).ToList();
                    item.Stock += serials.Count;
                    var po = new PurchaseOrder { Id = "pur-" + inv, PurchaseDate = date, GemOrderNo = gem, InvoiceNo = inv, Supplier = supplier, InvoiceAmount = cost * serials.Count, ItemId = itemId, ItemName = item.Name, Quantity = serials.Count, UnitCost = cost, WarrantyMonths = warranty, SerialNumbers = serials };
                    // Inserting at index 0 keeps lists newest first, so the last purchase made
                    // ends up at the head.
                    DB.Purchases.Insert(0, po);
                    // BalanceAfter is read after the increment, so it shows the new stock.
                    DB.StockMovements.Insert(0, new StockMovement { Id = "mov-" + inv, Timestamp = date, Type = "Inward", ItemId = itemId, ItemName = item.Name, Change = serials.Count, BalanceAfter = item.Stock, RefNo = gem, Office = "Divisional Store", SerialNumbers = serials });
                    foreach (var sn in serials) DB.HistorySheets.Add(ProductHistorySheet.InStock(sn, item, po));
                };
                // Every serial passed must belong to the same item, and at least one must match a
                // sheet, because the item is taken from the first matching sheet.
                Action<string, string, string, string[]> supply = (date, letter, office, serials) =>
                {
                    var sheets = DB.HistorySheets.Where(h => serials.Contains(h.SerialNumber)).ToList();
                    var item = DB.Items.First(i => i.Id == sheets[0].ItemId);
                    // Stock drops by the number of matched sheets, not by the number of serials
                    // passed.
                    item.Stock -= sheets.Count;
                    foreach (var h in sheets)
                    {
                        h.Status = "ACTIVE_AT_OFFICE";
                        h.SupplyDate = date;
                        h.SuppliedOffice = office;
                        h.Timeline.Add(new TimelineEntry { Date = date, Event = "Dispatched and supplied to " + office + " vide Supply Letter No: " + letter + "." });
                    }
                    // Slashes in the letter number become dashes in the id, e.g.
                    // INV/SUPPLY/2026/01 gives sup-INV-SUPPLY-2026-01.
                    DB.Supplies.Insert(0, new SupplyDispatch { Id = "sup-" + letter.Replace('/', '-'), DispatchDate = date, LetterNumber = letter, TargetOffice = office, Remarks = "Sanctioned for counter operations", ItemId = item.Id, ItemName = item.Name, Quantity = sheets.Count, SerialNumbers = serials.ToList(), CreatedAt = date });
                    DB.StockMovements.Insert(0, new StockMovement { Id = "mov-" + letter.Replace('/', '-'), Timestamp = date, Type = "Outward", ItemId = item.Id, ItemName = item.Name, Change = -sheets.Count, BalanceAfter = item.Stock, RefNo = letter, Office = office, SerialNumbers = serials.ToList() });
                };

                purchase("itm-hp", "2026-01-12", "GEMC-511687712345001", "INV-2026-8812", "Hewlett Packard India Sales Pvt Ltd", 52000m, 36, "SN-HP-2026-");
                purchase("itm-scn", "2026-01-20", "GEMC-511687712345002", "INV-2026-8857", "Honeywell Automation India Ltd", 6500m, 12, "SN-HON-2026-");
                purchase("itm-ups", "2026-02-03", "GEMC-511687712345003", "INV-2026-9021", "Schneider Electric IT Business India", 5800m, 24, "SN-APC-2026-");
                purchase("itm-eps", "2026-02-10", "GEMC-511687712345004", "INV-2026-9104", "Epson India Pvt Ltd", 21500m, 12, "SN-EPS-2026-");
                purchase("itm-tvs", "2026-02-18", "GEMC-511687712345005", "INV-2026-9188", "TVS Electronics Ltd", 9800m, 12, "SN-TVS-2026-");
                // After these four supplies the stocks are 2 desktops, 1 scanner, 2 UPS, 2
                // passbook printers and 3 thermal printers. The scanner is the only one at its
                // reorder level of 1.
                supply("2026-02-20", "INV/SUPPLY/2026/01", "Alavil SO", new[] { "SN-HP-2026-001" });
                supply("2026-02-25", "INV/SUPPLY/2026/02", "Chovva SO", new[] { "SN-EPS-2026-001" });
                supply("2026-03-02", "INV/SUPPLY/2026/03", "Payyanur HO", new[] { "SN-HON-2026-001", "SN-HON-2026-002" });
                supply("2026-03-05", "INV/SUPPLY/2026/04", "Alavil SO", new[] { "SN-APC-2026-001" });

                // Rebuilds Offices from the three active demo offices.
                SyncOfficeNamesList();
            }
            SaveDatabase();
        }

        /// <summary>
        /// Empties the lists in place rather than replacing them, so anything holding a list
        /// reference sees it emptied. Settings, License and RedeemedKeys survive.
        /// </summary>
        public static void ResetToBlankSlate()
        {
            lock (DB)
            {
                DB.Categories.Clear();
                DB.Items.Clear();
                DB.Purchases.Clear();
                DB.StockMovements.Clear();
                DB.Supplies.Clear();
                DB.HistorySheets.Clear();
                DB.AttachedOffices.Clear();
                DB.Offices.Clear();
            }
            SaveDatabase();
        }

        /// <summary>
        /// Never throws: returns false when no Desktop path is available or when any step fails.
        /// </summary>
        public static bool CreateDesktopShortcut()
        {
            try
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (string.IsNullOrEmpty(desktop)) return false;
                Directory.CreateDirectory(desktop);
                string exe = System.Reflection.Assembly.GetExecutingAssembly().Location;
                // Writes an internet-shortcut file whose URL is the executable's file URI and
                // whose icon is taken from the executable itself.
                File.WriteAllText(Path.Combine(desktop, "Postal Inventory & Asset Management.url"), "[InternetShortcut]\r\nURL=" + new Uri(exe).AbsoluteUri + "\r\nIconFile=" + exe + "\r\nIconIndex=0\r\n");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
