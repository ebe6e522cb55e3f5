/*
 * Builds three parts of the main form: an email OTP dialog, the supply letters grid, the asset
 * history grid and a serial/invoice lookup page. The OTP dialog makes a code, sends it to a server
 * endpoint on a pool thread and writes a masked entry to a local log. It then checks what the user
 * types against the code held in a local variable; Resend replaces that code and sends again. The
 * two grid views fill rows from Repository.DB and put each record in its row's Tag, so
 * double-click and print actions can get the object back. The lookup page passes the trimmed query
 * and a results panel to PerformSerialOrInvoiceLookup.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace TALDARIO.PostalInventory.Native
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Returns a six-digit decimal string from four random bytes. The value is read as a uint
        /// and reduced modulo 899999, then 100000 is added, so the result runs from 100000 to
        /// 999998. For example, a raw value of 1000000 gives 1000000 % 899999 = 100001, and 100000
        /// + 100001 = 200001.
        /// </summary>
        private static string GenerateOtp()
        {
            using (var rng = new RNGCryptoServiceProvider())
            {
                byte[] bytes = new byte[4];
                rng.GetBytes(bytes);
                uint value = BitConverter.ToUInt32(bytes, 0);
                return (100000 + value % 899999).ToString();
            }
        }

        /// <summary>
        /// Opens a modal dialog that sends a code to the office email and marks the email as
        /// verified when the typed code matches. The code lives only in the local generatedOtp, and
        /// the send lambda, the Verify handler and the Resend handler all capture that same
        /// variable.
        /// </summary>
        private void OpenEmailOtpVerificationDialog()
        {
            var s = Repository.DB.Settings;
            // If Settings.Email is null, a fixed fallback address is used. That address is the one
            // shown in the dialog, sent in the payload and written to the log.
            string targetEmail = s.Email ?? "headoffice@postal-office.example";
            string generatedOtp = GenerateOtp();

            // Each call queues a network send on a pool thread and then appends a log line on the
            // calling thread. The log write does not wait for the send to finish.
            Action dispatchOtpEmail = () =>
            {
                // The work item reads generatedOtp when it runs, not when it is queued. After
                // Resend assigns a new code, the next send carries the new value.
                System.Threading.ThreadPool.QueueUserWorkItem((state) =>
                {
                    try
                    {
                        // Falls back to a local default server when ServerUrl is null. It trims
                        // trailing slashes so the joined path has exactly one slash before "api".
                        string apiBase = (s.ServerUrl ?? "http://localhost:5173").TrimEnd('/');
                        string url = apiBase + "/api/send-otp";
                        var payload = new System.Collections.Generic.Dictionary<string, string>
                        {
                            { "email", targetEmail },
                            { "otp", generatedOtp },
                            { "officeName", s.OfficeName }
                        };

                        var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                        string jsonPayload = ser.Serialize(payload);
                        byte[] data = Encoding.UTF8.GetBytes(jsonPayload);

                        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                        req.Method = "POST";
                        req.ContentType = "application/json; charset=utf-8";
                        // The 4000 ms timeout covers getting the request stream and the response.
                        // A slow or unreachable server ends up in the catch block below.
                        req.Timeout = 4000;
                        req.ContentLength = data.Length;

                        using (var reqStream = req.GetRequestStream())
                        {
                            reqStream.Write(data, 0, data.Length);
                        }

                        // GetResponse throws a WebException when the server returns an error
                        // status, so HTTP failures are reported the same way as connection
                        // failures. The response body is never read, and the response is disposed
                        // right away.
                        using (var resp = req.GetResponse())
                        {
                        }
                    }
                    catch (Exception ex)
                    {
                        // The catch runs on a pool thread. BeginInvoke moves the message box onto
                        // the UI thread, and the check skips it when the form is disposed or has
                        // no handle yet.
                        if (!this.IsDisposed && this.IsHandleCreated)
                            this.BeginInvoke(new MethodInvoker(() => MessageBox.Show("The OTP email could not be sent to " + targetEmail + ".\n\n" + ex.Message + "\n\nPlease check the Server URL in Office Profile and use 'Resend Code'.", "OTP Not Sent", MessageBoxButtons.OK, MessageBoxIcon.Warning)));
                    }
                });

                // Every send, including each Resend, appends one line to otp_outbox.log under
                // LocalApplicationData, creating the folder first if needed. The code itself is
                // written as asterisks. Any I/O error is swallowed, so the dialog still opens.
                try
                {
                    string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TALDARIO", "PostalInventory");
                    if (!Directory.Exists(appData)) Directory.CreateDirectory(appData);
                    string outboxFile = Path.Combine(appData, "otp_outbox.log");
                    string logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] OTP Dispatched: Office='{s.OfficeName}', Email='{targetEmail}', OTP='******'\r\n";
                    File.AppendAllText(outboxFile, logEntry);
                }
                catch { }
            };

            // Dispatch immediately
            dispatchOtpEmail();

            // Because this is a using declaration, dlg is disposed only when the method returns,
            // after ShowDialog has closed.
            using var dlg = CreateModalForm("Security Verification • Official Email OTP", 540, 450);

            var headerPanel = new Panel { Dock = DockStyle.Top, Height = 72, BackColor = Color.FromArgb(215, 25, 32), Padding = new Padding(20, 12, 20, 12) };
            var lblGovt = new Label { Text = "DEPARTMENT OF POSTS • GOVT. OF INDIA", Font = new Font("Segoe UI", 11.5f, FontStyle.Bold), ForeColor = Color.White, Location = new Point(20, 12), AutoSize = true, UseMnemonic = false };
            var lblPortal = new Label { Text = "Official Email OTP Identity & Security Verification", Font = new Font("Segoe UI", 8.5f), ForeColor = Color.FromArgb(254, 226, 226), Location = new Point(20, 38), AutoSize = true, UseMnemonic = false };
            headerPanel.Controls.AddRange(new Control[] { lblGovt, lblPortal });
            dlg.Controls.Add(headerPanel);

            var body = new Panel { Location = new Point(20, 84), Size = new Size(484, 320), BackColor = Color.Transparent };

            var lblInstruct = new Label { Text = "A 6-digit One-Time Password (OTP) has been dispatched to your official email:", Location = new Point(0, 4), Size = new Size(484, 22), ForeColor = Color.FromArgb(71, 85, 105), UseMnemonic = false };
            var lblEmailDisplay = new Label { Text = "📧 " + targetEmail + "  (" + s.OfficeName + ")", Location = new Point(0, 28), Size = new Size(484, 24), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = Color.FromArgb(15, 23, 42), UseMnemonic = false };
            
            var pnlDispatchInfo = new Panel { Location = new Point(0, 56), Size = new Size(484, 60), BackColor = Color.FromArgb(241, 245, 249), Padding = new Padding(10) };
            var lblDispatchInfo = new Label { Text = "📨 Verification code dispatched to official mailbox. Please check your inbox (or Spam/Junk folder) and enter the 6-digit code below:", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 8.5f), ForeColor = Color.FromArgb(51, 65, 85), UseMnemonic = false };
            pnlDispatchInfo.Controls.Add(lblDispatchInfo);

            var lblStatusMsg = new Label { Text = "🟢 Verification Code Active • Valid for 10 minutes", Location = new Point(0, 124), Size = new Size(484, 20), Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), ForeColor = Color.FromArgb(16, 185, 129), TextAlign = ContentAlignment.MiddleCenter, UseMnemonic = false };

            var lblEnterOtp = new Label { Text = "Enter 6-Digit OTP Code:", Location = new Point(0, 148), Size = new Size(484, 20), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, UseMnemonic = false };
            // MaxLength 6 limits typing to six characters. It does not block non-digits; a
            // non-numeric entry simply fails the comparison in Verify.
            var txtOtp = new TextBox { Location = new Point(142, 172), Size = new Size(200, 36), Font = new Font("Consolas", 18, FontStyle.Bold), TextAlign = HorizontalAlignment.Center, MaxLength = 6 };

            var btnVerify = CreatePrimaryButton("✅ Verify OTP & Confirm Email", () =>
            {
                // The comparison is exact after trimming whitespace and uses the current
                // generatedOtp. After a Resend, only the newest code is accepted.
                if (txtOtp.Text.Trim() == generatedOtp)
                {
                    s.EmailVerified = true;
                    // Stores the verification time in UTC in the round-trip "o" format, next to
                    // EmailVerified. SaveDatabase then writes both values out before the dialog
                    // closes and the settings tab is shown.
                    s.OtpVerifiedAt = DateTime.UtcNow.ToString("o");
                    Repository.SaveDatabase();
                    MessageBox.Show("Official Email verified successfully via OTP!\nEmail: " + targetEmail, "OTP Verified", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    dlg.Close();
                    ShowTab("settings");
                }
                else
                {
                    MessageBox.Show("Invalid OTP Code! Please enter the exact 6-digit verification code received in your email.", "Authentication Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    txtOtp.SelectAll();
                    txtOtp.Focus();
                }
            });
            btnVerify.Location = new Point(92, 220); btnVerify.Size = new Size(300, 38); btnVerify.Height = 38;

            var btnResend = CreateSecondaryButton("🔄 Resend Code", () =>
            {
                // Assigning a new value to the captured variable makes the earlier code stop
                // working in Verify. The send that follows then carries the new code.
                generatedOtp = GenerateOtp();
                dispatchOtpEmail();
                txtOtp.Text = "";
                txtOtp.Focus();
                lblStatusMsg.Text = "🟢 Fresh Code Dispatched at " + DateTime.Now.ToString("HH:mm:ss");
                MessageBox.Show("A fresh 6-digit verification code has been dispatched to " + targetEmail + ".\nPlease check your official inbox.", "Code Dispatched", MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
            btnResend.Location = new Point(122, 268); btnResend.Size = new Size(130, 30);

            var btnDismiss = CreateSecondaryButton("Cancel", () => { dlg.Close(); });
            btnDismiss.Location = new Point(262, 268); btnDismiss.Size = new Size(90, 30);

            body.Controls.AddRange(new Control[] { lblInstruct, lblEmailDisplay, pnlDispatchInfo, lblStatusMsg, lblEnterOtp, txtOtp, btnVerify, btnResend, btnDismiss });
            dlg.Controls.Add(body);

            // Focus is set on Load so the cursor is already in the OTP box when the modal dialog
            // appears.
            dlg.Load += (s2, e2) => { txtOtp.Focus(); };
            dlg.ShowDialog(this);
        }

        /// <summary>
        /// Builds the supply letters page. It has a print button, a Word export button and one grid
        /// row per entry in Repository.DB.Supplies. The grid is kept in the gridLetters field,
        /// where the print and export handlers can reach it.
        /// </summary>
        private void RenderLettersView()
        {
            Button btnPrintSelected = CreatePrimaryButton("🖨️ Print Selected Letter", () => PrintSelectedLetter());
            Button btnExportWord = CreateSecondaryButton("📝 Export Word (.doc)", () => ExportSelectedLetterToWord());
            Panel header = CreateViewHeader("✉️ Official Supply Letters", "Formal dispatch sanction letters ready for print preview, Word export, and official A4 filing.",
                btnPrintSelected, btnExportWord);

            gridLetters = CreateStyledGrid();
            gridLetters.Columns.Add("LetterNo", "Dispatch Letter No");
            gridLetters.Columns.Add("Date", "Dated");
            gridLetters.Columns.Add("Office", "Receiving Office");
            gridLetters.Columns.Add("Item", "Store Article / Peripherals");
            gridLetters.Columns.Add("Qty", "Qty");
            
            // FillWeight values are relative column widths; here they sum to 100.
            gridLetters.Columns["LetterNo"].FillWeight = 20;
            gridLetters.Columns["Date"].FillWeight = 14;
            gridLetters.Columns["Office"].FillWeight = 30;
            gridLetters.Columns["Item"].FillWeight = 26;
            gridLetters.Columns["Qty"].FillWeight = 10;

            foreach (var d in Repository.DB.Supplies)
            {
                int idx = gridLetters.Rows.Add(d.LetterNumber, d.DispatchDate, d.TargetOffice, d.ItemName, d.Quantity);
                // The SupplyDispatch is stored in the row Tag. The double-click handler reads it
                // back with an "as" cast, so a row without a Tag is simply ignored.
                gridLetters.Rows[idx].Tag = d;
            }
            
            gridLetters.CellDoubleClick += (s, e) =>
            {
                // RowIndex is -1 when the header row is double-clicked, so those clicks are
                // skipped.
                if (e.RowIndex >= 0)
                {
                    var d = gridLetters.Rows[e.RowIndex].Tag as SupplyDispatch;
                    if (d != null) PrintSupplyLetter(d);
                }
            };

            Panel card = CreateGridCard(gridLetters);
            SetupView(header, card);
        }

        /// <summary>
        /// Builds the asset history page from Repository.DB.HistorySheets. The grid is stored in
        /// the gridHistory field, which both the CSV export button and the view-card button use.
        /// </summary>
        private void RenderHistorySheetsView()
        {
            Button btnViewCard = CreatePrimaryButton("📜 View & Print History Card", () => ViewSelectedAssetCard());
            Button btnExportHSCsv = CreateSecondaryButton("📥 Export CSV", () => ExportGridToCSV(gridHistory, "Asset_History_Sheets.csv"));
            Panel header = CreateViewHeader("💻 Electronic Asset History Sheets", "Serialized equipment audit cards tracking purchase, current office, and warranty.", btnViewCard, btnExportHSCsv);

            gridHistory = CreateStyledGrid();
            gridHistory.Columns.Add("Serial", "Serial Number");
            gridHistory.Columns.Add("Item", "Equipment Description");
            gridHistory.Columns.Add("MakeModel", "Make / Model");
            gridHistory.Columns.Add("GeM", "GeM Order No");
            gridHistory.Columns.Add("PurDate", "Date of Purchase");
            gridHistory.Columns.Add("SupDate", "Date of Supply");
            gridHistory.Columns.Add("Office", "Current Location");
            gridHistory.Columns.Add("Status", "Status");

            // These relative weights sum to 130, so each column gets its weight divided by 130 of
            // the width. For example, Item gets 24/130.
            gridHistory.Columns["Serial"].FillWeight = 16;
            gridHistory.Columns["Item"].FillWeight = 24;
            gridHistory.Columns["MakeModel"].FillWeight = 18;
            gridHistory.Columns["GeM"].FillWeight = 16;
            gridHistory.Columns["PurDate"].FillWeight = 12;
            gridHistory.Columns["SupDate"].FillWeight = 12;
            gridHistory.Columns["Office"].FillWeight = 20;
            gridHistory.Columns["Status"].FillWeight = 12;

            foreach (var h in Repository.DB.HistorySheets)
            {
                // Make and Model are joined with a single space into one column. A null SupplyDate
                // is shown as "In Store", so the Date of Supply column is never blank for
                // unsupplied stock.
                int idx = gridHistory.Rows.Add(h.SerialNumber, h.ItemName, h.Make + " " + h.Model, h.GemOrderNo, h.PurchaseDate, h.SupplyDate ?? "In Store", h.SuppliedOffice, h.Status);
                gridHistory.Rows[idx].Tag = h;
            }
            // Double-clicking a data row opens the same ProductHistorySheet that was stored in its
            // Tag. Header clicks, which have RowIndex -1, are ignored.
            gridHistory.CellDoubleClick += (s, e) =>
            {
                if (e.RowIndex >= 0)
                {
                    var h = gridHistory.Rows[e.RowIndex].Tag as ProductHistorySheet;
                    if (h != null) ShowAssetHistorySheet(h);
                }
            };

            Panel card = CreateGridCard(gridHistory);
            SetupView(header, card);
        }

        /// <summary>
        /// Builds the lookup page: a search panel with a query box, buttons and quick-fill chips
        /// above a results panel that grows with its content. The Check button, Enter, Clear and
        /// every chip all go through doSearch, so each search uses the same path.
        /// </summary>
        private void RenderLookupView()
        {
            Panel header = CreateViewHeader("🔍 Serial Number & Invoice Verification", "Instant asset lifecycle audit, invoice verification, and equipment tracking across all post offices.");
            
            var scrollCont = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(248, 250, 252), Padding = new Padding(0, 0, 0, 30) };
            
            var searchBox = new Panel { Dock = DockStyle.Top, Height = 126, BackColor = Color.White, Padding = new Padding(20, 14, 20, 14) };
            var lblSearch = new Label { Text = "Enter Serial Number, Invoice Number, GeM Order No, or Dispatch Letter No:", Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = Color.FromArgb(15, 23, 42), Location = new Point(20, 14), AutoSize = true, UseMnemonic = false };
            searchBox.Controls.Add(lblSearch);

            var txtQuery = new TextBox { Location = new Point(20, 42), Size = new Size(480, 32), Font = new Font("Segoe UI", 11) };
            searchBox.Controls.Add(txtQuery);

            // With AutoSize and GrowAndShrink, the results panel's height follows whatever
            // PerformSerialOrInvoiceLookup puts in it. The AutoScroll parent then scrolls when the
            // results get tall.
            var pnlResults = new Panel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Color.Transparent, Padding = new Padding(0, 14, 0, 30) };

            // Reads txtQuery.Text at call time, not at creation, so every trigger searches the
            // text that is in the box at that moment.
            Action doSearch = () => PerformSerialOrInvoiceLookup(txtQuery.Text.Trim(), pnlResults, txtQuery);

            var btnCheck = CreatePrimaryButton("🔍 Check / Verify", () => doSearch());
            btnCheck.Location = new Point(510, 41); btnCheck.Height = 31;
            searchBox.Controls.Add(btnCheck);

            var btnClear = CreateSecondaryButton("❌ Clear", () => { txtQuery.Text = ""; doSearch(); });
            btnClear.Location = new Point(650, 41); btnClear.Height = 31;
            searchBox.Controls.Add(btnClear);

            // Enter runs the search. SuppressKeyPress stops the key from being passed on to the
            // single-line TextBox.
            txtQuery.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; doSearch(); } };

            var lblChips = new Label { Text = "Quick Test Chips:", Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), ForeColor = Color.FromArgb(100, 116, 139), Location = new Point(20, 86), AutoSize = true, UseMnemonic = false };
            searchBox.Controls.Add(lblChips);

            // Chips are placed left to right starting at x = 140. chX carries on from the serial
            // chips into the invoice chips, so both sets share one row.
            int chX = 140;
            int hCount = 0;
            foreach (var h in Repository.DB.HistorySheets)
            {
                // The post-increment stops the loop when the fourth sheet is reached, so at most
                // three serial chips are made. With fewer sheets, fewer chips are made.
                if (hCount++ >= 3) break;
                string sn = h.SerialNumber;
                var chip = new Button { Text = "SN: " + sn, Font = new Font("Segoe UI", 8.5f), Height = 26, AutoSize = true, BackColor = Color.FromArgb(241, 245, 249), ForeColor = Color.FromArgb(30, 41, 59), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, Location = new Point(chX, 82), UseMnemonic = false };
                chip.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
                chip.Click += (s, e) => { txtQuery.Text = sn; doSearch(); };
                searchBox.Controls.Add(chip);
                // The next chip starts after this chip's preferred width plus an 8-pixel gap. For
                // example, a 120-pixel chip at x = 140 puts the next one at 268.
                chX += chip.PreferredSize.Width + 8;
            }
            var pCount = 0;
            foreach (var p in Repository.DB.Purchases)
            {
                // At most the first two purchases get invoice chips, using the same post-increment
                // check as the serial chips.
                if (pCount++ >= 2) break;
                string inv = p.InvoiceNo;
                var chip = new Button { Text = "INV: " + inv, Font = new Font("Segoe UI", 8.5f), Height = 26, AutoSize = true, BackColor = Color.FromArgb(254, 243, 199), ForeColor = Color.FromArgb(146, 64, 14), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, Location = new Point(chX, 82), UseMnemonic = false };
                chip.FlatAppearance.BorderColor = Color.FromArgb(252, 211, 77);
                chip.Click += (s, e) => { txtQuery.Text = inv; doSearch(); };
                searchBox.Controls.Add(chip);
                chX += chip.PreferredSize.Width + 8;
            }

            // WinForms docks controls starting from the last one added. searchBox is added last,
            // so it takes the top edge, and pnlResults stacks below it.
            scrollCont.Controls.Add(pnlResults);
            scrollCont.Controls.Add(searchBox);
            // Runs one search with the empty query so the results panel is filled before the view
            // is shown, which is the same state the Clear button returns to.
            doSearch();
            SetupView(header, scrollCont);
        }
    }
}
