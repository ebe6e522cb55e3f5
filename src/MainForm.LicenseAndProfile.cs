/*
 * Builds the licensing and settings screens of the main form as WinForms panels created in code
 * and added to pnlContent. Both views read Repository.DB once at render time, so their labels show
 * the values of that moment; the handlers write through Repository and then re-render with ShowTab
 * or RefreshActiveView. Profile edits are copied into the shared Settings object and saved with
 * Repository.SaveDatabase. Manual sync hands a callback to the repository. Cloud restore downloads
 * JSON on a thread-pool thread, merges it into Repository.DB under a lock, and returns to the UI
 * thread through Invoke.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using System.Net;
using System.Text;
using System.IO;

using System.Web.Script.Serialization;

namespace TALDARIO.PostalInventory.Native
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Renders the license status and the key activation form into pnlContent. The info labels
        /// are plain strings built once from the license object, so after a redeem the tab is
        /// requested again instead of updating labels in place.
        /// </summary>
        private void RenderLicensingView()
        {
            // The license object must be non-null, because its members are read directly below
            // without null checks.
            var license = Repository.DB.License;
            var container = new Panel { Dock = DockStyle.Fill, AutoScroll = true };

            var grpInfo = new GroupBox { Text = "Current License & Evaluation Status", Dock = DockStyle.Top, Height = 170, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
            grpInfo.Controls.Add(new Label { Text = "Unique Windows PC Hardware ID:\n" + license.DeviceId, Location = new Point(20, 26), AutoSize = true, Font = new Font("Consolas", 10f, FontStyle.Bold) });
            // Status must be non-null here, since ToUpper is called on it, while a null ExpiresAt
            // is shown as N/A on the next line.
            grpInfo.Controls.Add(new Label { Text = "Current Plan: " + license.Plan + " (" + license.Status.ToUpper() + ")", Location = new Point(20, 68), AutoSize = true, ForeColor = Color.FromArgb(215, 25, 32) });
            grpInfo.Controls.Add(new Label { Text = "Expiration Date: " + (license.ExpiresAt ?? "N/A"), Location = new Point(20, 96), AutoSize = true });
            grpInfo.Controls.Add(new Label { Text = "Active Key: " + license.LicenseKey, Location = new Point(20, 122), AutoSize = true, Font = new Font("Consolas", 9f) });
            container.Controls.Add(grpInfo);

            var grpActive = new GroupBox { Text = "Enter Commercial Activation Key", Dock = DockStyle.Top, Height = 180, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Margin = new Padding(0, 16, 0, 0) };
            grpActive.Controls.Add(new Label { Text = "Enter the single-use key provided upon purchase. The key is verified offline and binds to this Windows PC.", Location = new Point(20, 28), AutoSize = true, Font = new Font("Segoe UI", 8.5f), ForeColor = Color.FromArgb(100, 116, 139) });
            var txtKey = new TextBox { Location = new Point(20, 60), Size = new Size(360, 26), Font = new Font("Consolas", 11f, FontStyle.Bold) };
            grpActive.Controls.Add(txtKey);
            var btnActivate = CreatePrimaryButton("🔓 Activate & Unlock Software", () => {
                // ValidateAndRedeemKey reports both outcomes through msg, so the same text is
                // shown in either the success box or the warning box.
                if (Repository.ValidateAndRedeemKey(txtKey.Text, out var msg))
                {
                    MessageBox.Show(msg, "License Activated", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // Asks for the licensing tab again so the status group is rebuilt with the
                    // plan, expiry and key just redeemed.
                    ShowTab("licensing");
                }
                else
                {
                    MessageBox.Show(msg, "Activation Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            });
            btnActivate.Location = new Point(20, 100);
            grpActive.Controls.Add(btnActivate);
            container.Controls.Add(grpActive);
            // WinForms lays out docked controls starting from the back of the z-order. Moving
            // grpActive to the front makes it dock after grpInfo, so it stacks below the status
            // group instead of above it.
            grpActive.BringToFront();

            pnlContent.Controls.Add(container);
        }

        /// <summary>
        /// Renders the settings page as three stacked cards: office profile, cloud backup and
        /// system utilities. Each card's buttons act on the shared Settings object or on
        /// Repository.DB.
        /// </summary>
        private void RenderSettingsView()
        {
            // s is the live Settings instance, not a copy, so the handlers below change repository
            // state by assigning to it directly.
            var s = Repository.DB.Settings;
            var container = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(12) };

            // 1. Profile Card
            var pnlProfile = new Panel { Dock = DockStyle.Top, Height = 415, BackColor = Color.White, Padding = new Padding(24, 18, 24, 18), Margin = new Padding(0, 0, 0, 20) };
            // UseMnemonic is false on these labels so that a literal ampersand, as in
            // "Registration & In-Charge", is drawn as text instead of being taken as an access-key
            // prefix that hides itself and underlines the next character.
            var lblTitle = new Label { Text = "Post Office Registration & In-Charge Profile", Font = new Font("Segoe UI", 12f, FontStyle.Bold), ForeColor = Color.FromArgb(215, 25, 32), Location = new Point(24, 16), AutoSize = true, UseMnemonic = false };
            var lblDesc = new Label { Text = "These details appear automatically on all generated GeM dispatches, official supply letters, and asset history sheets.", Font = new Font("Segoe UI", 8.5f), ForeColor = Color.FromArgb(100, 116, 139), Location = new Point(24, 42), AutoSize = true, UseMnemonic = false };
            pnlProfile.Controls.Add(lblTitle);
            pnlProfile.Controls.Add(lblDesc);

            // Passed as the last argument to AddProfileInput for most fields. The email row passes
            // 280 instead, which leaves room for the verify control placed at x = 318, just past
            // 28 + 280.
            int col2X = 450;
            // Null settings values are shown as empty boxes, so a fresh profile opens with blank
            // fields.
            var txtOffice = AddProfileInput(pnlProfile, "Post Office Name (HO / SO):", s.OfficeName ?? "", 28, 76, col2X);
            var txtCircle = AddProfileInput(pnlProfile, "Postal Circle / State:", s.Circle ?? "", 28, 140, col2X);
            var txtPin = AddProfileInput(pnlProfile, "PIN Code (6 Digits):", s.Pincode ?? "", 28, 204, col2X);
            var txtDiv = AddProfileInput(pnlProfile, "Postal Division Name:", s.DivisionName ?? "", 28, 268, col2X);
            var txtEmail = AddProfileInput(pnlProfile, "Official Post Office Email ID:", s.Email ?? "", 28, 332, 280);

            // Whether a verified badge or a verify button appears is decided once, at render time.
            // The card only changes after the view is rebuilt.
            if (s.EmailVerified)
            {
                var lblEmailVerified = new Label
                {
                    Text = "✅ Verified with OTP",
                    Location = new Point(318, 356),
                    AutoSize = true,
                    Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(16, 185, 129),
                    UseMnemonic = false
                };
                pnlProfile.Controls.Add(lblEmailVerified);
            }
            else
            {
                var btnVerifyEmail = new Button
                {
                    Text = "🔐 Verify Email OTP",
                    Location = new Point(318, 352),
                    Size = new Size(150, 28),
                    BackColor = Color.FromArgb(215, 25, 32),
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                    Cursor = Cursors.Hand,
                    UseMnemonic = false
                };
                btnVerifyEmail.FlatAppearance.BorderSize = 0;
                // Stores and saves the typed address before the OTP dialog opens, so the saved
                // Email matches the textbox even if the user never presses Save.
                btnVerifyEmail.Click += (sender, e) =>
                {
                    s.Email = txtEmail.Text.Trim();
                    Repository.SaveDatabase();
                    OpenEmailOtpVerificationDialog();
                };
                pnlProfile.Controls.Add(btnVerifyEmail);
            }

            var txtUser = AddProfileInput(pnlProfile, "Name of User / In-Charge:", s.UserName ?? "", 510, 76, col2X);
            var txtDesig = AddProfileInput(pnlProfile, "Official Designation:", s.Designation ?? "", 510, 140, col2X);
            var txtMobile = AddProfileInput(pnlProfile, "Mobile / WhatsApp Number:", s.MobileNumber ?? "", 510, 204, col2X);
            var txtAddr = AddProfileInput(pnlProfile, "Full Complex Address:", s.Address ?? "", 510, 268, col2X);

            // The generated Hindi and English titles are used only when the stored header is null.
            // Save stores the trimmed text, so a box cleared and saved keeps an empty string and
            // no longer falls back to the generated title.
            var txtHindiHeader = AddProfileInput(pnlProfile, "Official Letterhead (Hindi Header):", s.OfficeNameHindi ?? GetHindiOfficeTitle(), 28, 396, col2X);
            var txtEngHeader = AddProfileInput(pnlProfile, "Official Letterhead (English Header):", s.OfficeHeaderEnglish ?? GetEnglishOfficeTitle(), 510, 396, col2X);

            // A null AttachedOffices list is counted as 0, so the label still renders on a
            // database that has no office list yet.
            int officeCount = Repository.DB.AttachedOffices?.Count ?? 0;
            var lblOfficeCount = new Label
            {
                Text = string.Format("🏛️ Attached Subordinate Offices: {0} active units under this office", officeCount),
                Location = new Point(510, 338),
                Size = new Size(320, 24),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(71, 85, 105),
                UseMnemonic = false
            };
            // Switches to the offices tab without saving. Unsaved edits in this card's textboxes
            // are not written to settings by this button.
            var btnManageOffices = CreateSecondaryButton("🏛️ Manage Sub-Offices", () => ShowTab("offices"));
            btnManageOffices.Location = new Point(510, 362);
            btnManageOffices.Height = 28;

            pnlProfile.Controls.Add(lblOfficeCount);
            pnlProfile.Controls.Add(btnManageOffices);

            // Copies every textbox into Settings, trimmed, then saves and refreshes the window
            // header so the new office name shows at once.
            var btnSave = CreatePrimaryButton("Save & Update Office Details", () => {
                s.OfficeName = txtOffice.Text.Trim();
                s.Circle = txtCircle.Text.Trim();
                s.Pincode = txtPin.Text.Trim();
                s.MobileNumber = txtMobile.Text.Trim();
                s.Email = txtEmail.Text.Trim();
                s.UserName = txtUser.Text.Trim();
                s.Designation = txtDesig.Text.Trim();
                s.DivisionName = txtDiv.Text.Trim();
                s.Address = txtAddr.Text.Trim();
                // The signatory fields are overwritten on every save with the in-charge name and
                // designation, so they always follow the profile rather than holding separate
                // values.
                s.SignatoryName = s.UserName;
                s.SignatoryDesignation = s.Designation;

                s.OfficeNameHindi = txtHindiHeader.Text.Trim();
                s.OfficeHeaderEnglish = txtEngHeader.Text.Trim();

                Repository.SaveDatabase();
                UpdateHeaderTitle();

                MessageBox.Show($"Office Details Saved Successfully!\n\nOffice: {s.OfficeName}\nEmail: {s.Email}\nCircle: {s.Circle} (PIN: {s.Pincode})\nIn-Charge: {s.UserName}\nMobile: {s.MobileNumber}\n\nLetterhead:\n• {s.OfficeNameHindi}\n• {s.OfficeHeaderEnglish}", "Office Profile Updated", MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
            // The save button sits below the letterhead row at y = 396. It ends at 465 + 38 = 503,
            // which is why the card grows from its initial 415 to 525 below.
            btnSave.Location = new Point(28, 465);
            btnSave.Height = 38;
            btnSave.Width = 260;
            // Keeps the ampersand in "Save & Update" visible instead of turning it into an access
            // key for U.
            btnSave.UseMnemonic = false;
            pnlProfile.Controls.Add(btnSave);
            // With the bottom padding of 18, the button's lower edge at 503 needs about 521
            // pixels, which the new height of 525 covers.
            pnlProfile.Height = 525;

            // 2. Cloud Backup & Sync Card
            var pnlCloud = new Panel { Dock = DockStyle.Top, Height = 200, BackColor = Color.White, Padding = new Padding(24, 18, 24, 18), Margin = new Padding(0, 0, 0, 20) };
            var lblCloudTitle = new Label { Text = "☁️ Cloud Backup & Server Data Protection", Font = new Font("Segoe UI", 12f, FontStyle.Bold), ForeColor = Color.FromArgb(15, 23, 42), Location = new Point(24, 16), AutoSize = true, UseMnemonic = false };
            var lblCloudDesc = new Label { Text = "Your inventory data is continuously synced in the background. In case of local computer crash or file corruption, your complete database is safely preserved on the server.", Font = new Font("Segoe UI", 8.5f), ForeColor = Color.FromArgb(100, 116, 139), Location = new Point(24, 42), AutoSize = true, UseMnemonic = false };
            pnlCloud.Controls.Add(lblCloudTitle);
            pnlCloud.Controls.Add(lblCloudDesc);

            // IsOnline and LastSyncTime are read once here, so the status line does not change
            // while the page stays open. A null last sync time is shown as Continuous.
            var lblCloudStatus = new Label
            {
                Text = (Repository.IsOnline ? "🟢 Live Connected to Central Server" : "🟡 Local Store Active • Server Auto-Connecting") + "  •  Device ID: " + Repository.DB.License.DeviceId + "  •  Last Cloud Backup: " + (Repository.LastSyncTime ?? "Continuous"),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Repository.IsOnline ? Color.FromArgb(16, 185, 129) : Color.FromArgb(217, 119, 6),
                Location = new Point(28, 76),
                AutoSize = true,
                UseMnemonic = false
            };
            pnlCloud.Controls.Add(lblCloudStatus);

            var btnSyncNow = new Button
            {
                Text = "☁️ Backup & Sync to Server Now",
                Location = new Point(28, 120),
                Height = 40,
                Width = 260,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                BackColor = Color.FromArgb(16, 185, 129),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                UseMnemonic = false
            };
            btnSyncNow.FlatAppearance.BorderSize = 0;
            btnSyncNow.Click += (sender, e) =>
            {
                // The button is disabled while the sync runs so repeated clicks cannot start
                // overlapping syncs. The callback below turns it back on.
                btnSyncNow.Enabled = false;
                btnSyncNow.Text = "⏳ Backing up to Server...";

                Repository.TriggerManualSync((bool success, string msg) =>
                {
                    // The callback is marshalled through Invoke so the button and message box are
                    // touched on the UI thread, whichever thread the repository calls it from.
                    // Invoke needs a live window handle, so it is skipped once the form has no
                    // handle or has been disposed.
                    if (!this.IsDisposed && this.IsHandleCreated)
                    {
                        this.Invoke(new MethodInvoker(() =>
                        {
                            btnSyncNow.Enabled = true;
                            btnSyncNow.Text = "☁️ Backup & Sync to Server Now";
                            if (success)
                            {
                                MessageBox.Show("Cloud Backup Complete!\n\nAll office records, stock items, purchases, supplies, dispatches, asset history sheets, and attached subordinate offices are safely preserved on the live server.", "Cloud Backup Successful", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            }
                            else
                            {
                                MessageBox.Show(msg, "Backup Notice", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }
                        }));
                    }
                });
            };

            var btnRestore = new Button
            {
                Text = "📥 Restore Data from Cloud Server",
                Location = new Point(300, 120),
                Height = 40,
                Width = 260,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                BackColor = Color.FromArgb(30, 41, 59),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                UseMnemonic = false
            };
            btnRestore.FlatAppearance.BorderSize = 0;
            btnRestore.Click += (sender, e) =>
            {
                // Restore replaces local collections, so it runs only after an explicit Yes.
                var dr = MessageBox.Show("Are you sure you want to restore your data from the live cloud backup?\n\nThis will safely recover all items, purchases, supplies, and attached sub-offices stored on the central server.", "Confirm Cloud Restore", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (dr == DialogResult.Yes)
                {
                    btnRestore.Enabled = false;
                    btnRestore.Text = "⏳ Restoring from Cloud...";

                    // The HTTP call and JSON parsing run on a thread-pool thread so the form stays
                    // responsive for the full timeout. Any failure on that thread ends in the
                    // catch below, which re-enables the button.
                    System.Threading.ThreadPool.QueueUserWorkItem(delegate (object st)
                    {
                        try
                        {
                            string url = (s.ServerUrl ?? "http://localhost:5173").TrimEnd('/') + "/api/restore";
                            var req = (HttpWebRequest)WebRequest.Create(url);
                            // Timeout is in milliseconds, so GetResponse gives up after 6 seconds.
                            // Non-success HTTP status codes also throw a WebException here, which
                            // is reported through the catch.
                            req.Timeout = 6000;
                            using (var resp = (HttpWebResponse)req.GetResponse())
                            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                            {
                                string json = sr.ReadToEnd();
                                // The default JavaScriptSerializer limit of 2,097,152 characters
                                // would reject a large backup, so the limit is raised to the
                                // maximum.
                                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                                PostalDatabase cloudDb = serializer.Deserialize<PostalDatabase>(json);
                                // A null result means the body held no usable object. Throwing
                                // sends it to the same error path as network failures.
                                if (cloudDb == null) throw new InvalidDataException("The server returned an empty backup.");
                                // The merge is done under a lock on the DB object so that code
                                // locking the same object does not see a half-replaced database.
                                lock (Repository.DB)
                                {
                                    // Each collection is replaced only when the backup carries it,
                                    // so a backup without a section keeps the local data for that
                                    // section.
                                    if (cloudDb.Categories != null) Repository.DB.Categories = cloudDb.Categories;
                                    if (cloudDb.Items != null) Repository.DB.Items = cloudDb.Items;
                                    if (cloudDb.Purchases != null) Repository.DB.Purchases = cloudDb.Purchases;
                                    if (cloudDb.Supplies != null) Repository.DB.Supplies = cloudDb.Supplies;
                                    if (cloudDb.HistorySheets != null) Repository.DB.HistorySheets = cloudDb.HistorySheets;
                                    if (cloudDb.AttachedOffices != null) Repository.DB.AttachedOffices = cloudDb.AttachedOffices;
                                    if (cloudDb.Offices != null) Repository.DB.Offices = cloudDb.Offices;
                                    // The license is taken from the cloud only when it carries a
                                    // non-empty key, so a backup without a key cannot overwrite a
                                    // local activation. Settings are not copied at all, which
                                    // keeps the local profile and ServerUrl.
                                    if (cloudDb.License != null && !string.IsNullOrEmpty(cloudDb.License.LicenseKey))
                                        Repository.DB.License = cloudDb.License;
                                }
                                // Saved outside the lock, after the merge is complete, so the file
                                // holds the merged state.
                                Repository.SaveDatabase();
                                if (!this.IsDisposed && this.IsHandleCreated)
                                {
                                    // The button is reset and the active view refreshed on the UI
                                    // thread, so the screens rebuild from the restored
                                    // collections.
                                    this.Invoke(new MethodInvoker(() =>
                                    {
                                        btnRestore.Enabled = true;
                                        btnRestore.Text = "📥 Restore Data from Cloud Server";
                                        MessageBox.Show("Database Restored Successfully!\n\nAll records were successfully loaded from the live server backup.", "Cloud Restore Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                        RefreshActiveView();
                                    }));
                                }
                            }
                        }
                        catch (Exception exRest)
                        {
                            // The same handle check as on success applies here. If the form is
                            // gone, the error is dropped silently.
                            if (!this.IsDisposed && this.IsHandleCreated)
                            {
                                this.Invoke(new MethodInvoker(() =>
                                {
                                    btnRestore.Enabled = true;
                                    btnRestore.Text = "📥 Restore Data from Cloud Server";
                                    MessageBox.Show("Cloud Restore failed: " + exRest.Message + "\n\nPlease ensure the server is running and a cloud backup exists.", "Restore Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                }));
                            }
                        }
                    });
                }
            };

            var btnAdminPortal = new Button
            {
                Text = "🌐 Open Web Admin Portal",
                Location = new Point(572, 120),
                Height = 40,
                Width = 220,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(15, 23, 42),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                UseMnemonic = false
            };
            btnAdminPortal.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            btnAdminPortal.Click += (sender, e) =>
            {
                try
                {
                    // Uses the same ServerUrl fallback and slash trimming as restore, with the
                    // /admin/ path appended.
                    string url = (s.ServerUrl ?? "http://localhost:5173").TrimEnd('/') + "/admin/";
                    // On the .NET Framework, Process.Start with a URL goes through the shell,
                    // which opens the default browser. Launch failures are caught and shown
                    // instead of escaping the click handler.
                    System.Diagnostics.Process.Start(url);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Could not launch browser: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            pnlCloud.Controls.Add(btnSyncNow);
            pnlCloud.Controls.Add(btnRestore);
            pnlCloud.Controls.Add(btnAdminPortal);

            // 3. System Utilities & Dummy Data Card
            var pnlResetCard = new Panel { Dock = DockStyle.Top, Height = 165, BackColor = Color.FromArgb(248, 250, 252), Padding = new Padding(24, 18, 24, 18), Margin = new Padding(0, 0, 0, 20) };
            pnlResetCard.Paint += (sReset, eReset) => {
                using (var penBorder = new Pen(Color.FromArgb(226, 232, 240), 1f))
                {
                    // DrawRectangle with a width of w covers w + 1 pixels, so Width - 1 keeps the
                    // right and bottom edges inside the panel. For example, an 800-pixel-wide card
                    // gets its border from x = 0 to x = 799.
                    eReset.Graphics.DrawRectangle(penBorder, 0, 0, pnlResetCard.Width - 1, pnlResetCard.Height - 1);
                }
            };

            var lblResetTitle = new Label { Text = "🛠️ System Utilities: Postal Dummy Data, Blank Slate & Desktop Shortcuts", Font = new Font("Segoe UI", 11f, FontStyle.Bold), ForeColor = Color.FromArgb(30, 41, 59), Location = new Point(24, 16), AutoSize = true, UseMnemonic = false };
            var lblResetDesc = new Label { Text = "Load authentic postal store sample data (IT Hardware, Passbook Printers, GeM Invoices, Serials, Dispatches) for evaluation,\nor permanently purge all records to a 100% clean blank slate. You can also re-create the Desktop shortcut anytime.", Font = new Font("Segoe UI", 8.5f), ForeColor = Color.FromArgb(100, 116, 139), Location = new Point(24, 42), AutoSize = true, UseMnemonic = false };

            pnlResetCard.Controls.Add(lblResetTitle);
            pnlResetCard.Controls.Add(lblResetDesc);

            // Button 1: Load Dummy Data (Green)
            var btnLoadDummy = new Button
            {
                Text = "📥 Load Realistic Postal Dummy Data",
                Location = new Point(28, 96),
                Height = 42,
                Width = 270,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                BackColor = Color.FromArgb(16, 185, 129), // Emerald Green
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                UseMnemonic = false
            };
            btnLoadDummy.FlatAppearance.BorderSize = 0;
            btnLoadDummy.Click += (sender, e) =>
            {
                // The prompt warns that existing records are replaced, so the load runs only after
                // Yes.
                var dr = MessageBox.Show("Would you like to populate the database with realistic sample postal store data?\n\nThis includes:\n• IT Hardware & Peripherals (HP ProDesk POS, Scanners, UPS)\n• Printing Devices (Epson Passbook & TVS Thermal Printers)\n• Official GeM Purchase Orders & Invoices (INV-2026-8812, etc.)\n• Attached Sub Post Offices (Alavil SO, Chovva SO, Payyanur HO)\n• Outward Supply Dispatches with Sanction Reference Letters\n• Serial Number History Sheets & Warranty tracking\n\nAny existing records will be replaced with this realistic sample dataset.", "Load Realistic Postal Sample Data", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (dr == DialogResult.Yes)
                {
                    // After loading, the active view is refreshed so it shows the sample records.
                    Repository.LoadRealisticSampleData();
                    MessageBox.Show("Realistic postal store sample data has been loaded successfully!\n\nYou can now test serial lookup, stock registers, GeM procurements, and supply letters.", "Sample Data Loaded", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    RefreshActiveView();
                }
            };
            pnlResetCard.Controls.Add(btnLoadDummy);

            // Button 2: Clean Blank Slate (Red)
            var btnResetClean = new Button
            {
                Text = "🗑️ Purge All Data / Clean Blank Slate",
                Location = new Point(310, 96),
                Height = 42,
                Width = 270,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                BackColor = Color.FromArgb(220, 38, 38), // Rose Red
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                UseMnemonic = false
            };
            btnResetClean.FlatAppearance.BorderSize = 0;
            btnResetClean.Click += (sender, e) =>
            {
                // Purging cannot be undone, so it needs an explicit Yes from a warning box.
                // ResetToBlankSlate then runs and the view is refreshed.
                var dr = MessageBox.Show("⚠️ WARNING: PERMANENT DATA PURGE\n\nAre you sure you want to completely erase ALL categories, items, stock, purchase orders, vendor invoices, serial numbers, and attached offices?\n\nThis will reset your system to a 100% CLEAN BLANK SLATE for fresh production use.\n\nThis operation cannot be undone. Do you wish to proceed?", "Confirm 100% Blank Slate Reset", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (dr == DialogResult.Yes)
                {
                    Repository.ResetToBlankSlate();
                    MessageBox.Show("Database successfully cleared!\n\nAll categories, items, stock, invoices, and serial numbers have been purged to a 100% clean blank slate.", "Database Cleared", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    RefreshActiveView();
                }
            };
            pnlResetCard.Controls.Add(btnResetClean);

            // Button 3: Create Desktop Shortcut (Blue)
            var btnShortcut = new Button
            {
                Text = "📌 Create Desktop Shortcut",
                Location = new Point(592, 96),
                Height = 42,
                Width = 220,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                BackColor = Color.FromArgb(37, 99, 235), // Royal Blue
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                UseMnemonic = false
            };
            btnShortcut.FlatAppearance.BorderSize = 0;
            btnShortcut.Click += (sender, e) =>
            {
                // The repository reports success as a bool, and a false result is shown as a
                // permissions notice instead of an exception.
                bool created = Repository.CreateDesktopShortcut();
                if (created)
                {
                    MessageBox.Show("Desktop shortcut 'Postal Inventory & Asset Management' has been created on your Windows Desktop!", "Shortcut Created", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show("Could not create shortcut automatically. Please verify write permissions to your Desktop.", "Notice", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            pnlResetCard.Controls.Add(btnShortcut);

            // Docked panels in a plain Panel do not honour Margin, so these transparent 16-pixel
            // panels create the visible gaps between the cards.
            var paddingSpacer1 = new Panel { Dock = DockStyle.Top, Height = 16, BackColor = Color.Transparent };
            var paddingSpacer2 = new Panel { Dock = DockStyle.Top, Height = 16, BackColor = Color.Transparent };

            container.Controls.Add(pnlResetCard);
            container.Controls.Add(paddingSpacer2);
            container.Controls.Add(pnlCloud);
            container.Controls.Add(paddingSpacer1);
            container.Controls.Add(pnlProfile);

            // Each BringToFront moves a control to the front of the z-order. Because docking
            // starts from the back, calling it in this order stacks the cards top to bottom as
            // profile, gap, cloud, gap and utilities, whatever order they were added in.
            pnlProfile.BringToFront();
            paddingSpacer1.BringToFront();
            pnlCloud.BringToFront();
            paddingSpacer2.BringToFront();
            pnlResetCard.BringToFront();

            pnlContent.Controls.Add(container);
        }
    }
}
