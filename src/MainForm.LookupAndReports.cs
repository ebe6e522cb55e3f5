/*
 * Builds the search page and the stock-register report for the main window.
 * PerformSerialOrInvoiceLookup fills a results panel from the repository. An empty query shows a
 * help box and a grid of every asset history sheet. Any other query is run as a case-insensitive
 * substring filter over history sheets, purchase bills and supply dispatches, and each match
 * becomes its own docked card. Several click handlers write a serial into the query box and call
 * the lookup again, so the same panel and text box travel through every nested call.
 * RenderReportsView lists every item with a reorder flag and stores that grid in the gridReports
 * field, which the CSV export button reads when clicked.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace TALDARIO.PostalInventory.Native {
    public partial class MainForm : Form {
        /// <summary>
        /// Rebuilds pnlResults for one query. txtQuery is passed in so the click handlers created
        /// below can put the chosen serial back into the search box before they call this method
        /// again with the same panel. A null or empty query shows the browse view. A
        /// whitespace-only query is not empty, so it goes to the filters and matches any field that
        /// contains a space.
        /// </summary>
        private void PerformSerialOrInvoiceLookup(string query, Panel pnlResults, TextBox txtQuery) {
            ClearAndDispose(pnlResults);

            // Browse mode shows a help box and a grid of every registered serial, then returns
            // before any filtering runs.
            if (string.IsNullOrEmpty(query)) {
                Panel pnlInstructions = new Panel {
                    Dock = DockStyle.Top,
                    Height = 110,
                    BackColor = Color.White,
                    Padding = new Padding(20, 16, 20, 16),
                    Margin = new Padding(0, 0, 0, 16)
                };
                // UseMnemonic is off so the '&' in the heading is drawn literally instead of
                // underlining the next character; the same setting keeps '&' in record text and
                // queries visible on the labels below.
                Label lblInstHeading = new Label {
                    Text = "💡 How to Check & Verify Assets, Invoices, and Dispatches",
                    Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(215, 25, 32),
                    Location = new Point(20, 14),
                    AutoSize = true,
                    UseMnemonic = false
                };
                Label lblInstText = new Label {
                    Text = "• Enter any Serial Number (e.g. SN-HP-2026-001 or 001) to verify current custody (In Store vs Sub Office), GeM procurement order, warranty, and lifecycle events.\n" +
                           "• Enter any Invoice Number (e.g. INV-2026-8812 or 8812) to verify vendor bill amount, GeM order, purchase date, and all linked serial numbers.\n" +
                           "• You can also search by GeM Order No (GEMC-...) or Supply Dispatch Letter Ref.",
                    Font = new Font("Segoe UI", 9f),
                    ForeColor = Color.FromArgb(71, 85, 105),
                    Location = new Point(20, 40),
                    Size = new Size(950, 56),
                    UseMnemonic = false
                };
                pnlInstructions.Controls.AddRange(new Control[] { lblInstHeading, lblInstText });
                pnlResults.Controls.Add(pnlInstructions);

                Panel pnlAllCards = new Panel {
                    Dock = DockStyle.Top,
                    Height = 280,
                    BackColor = Color.White,
                    Padding = new Padding(20, 16, 20, 16),
                    Margin = new Padding(0, 16, 0, 0)
                };
                // The total is read from HistorySheets once, when the panel is built, and the
                // label is not updated afterwards.
                Label lblAllTitle = new Label {
                    Text = "📋 Currently Registered Hardware Serial Numbers (" + Repository.DB.HistorySheets.Count + " Total)",
                    Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(15, 23, 42),
                    Location = new Point(20, 14),
                    AutoSize = true,
                    UseMnemonic = false
                };
                pnlAllCards.Controls.Add(lblAllTitle);

                // FillWeight values are relative to each other. Here they sum to 108, so when the
                // columns fill the grid width, Item gets 26/108 ≈ 24% and Status 10/108 ≈ 9%.
                DataGridView gridAll = CreateStyledGrid();
                gridAll.Location = new Point(20, 46);
                gridAll.Size = new Size(950, 216);
                gridAll.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                gridAll.Columns.Add("Serial", "Serial Number");
                gridAll.Columns.Add("Item", "Item Description");
                gridAll.Columns.Add("MakeModel", "Make / Model");
                gridAll.Columns.Add("Location", "Current Location");
                gridAll.Columns.Add("Status", "Status");
                // With UseColumnTextForButtonValue set, every row's button shows the column Text.
                // That is why the row values added below fill only the first five columns.
                DataGridViewButtonColumn colAction = new DataGridViewButtonColumn();
                colAction.Name = "Action";
                colAction.HeaderText = "Action";
                colAction.Text = "🔍 Verify Asset";
                colAction.UseColumnTextForButtonValue = true;
                colAction.FlatStyle = FlatStyle.Flat;
                colAction.DefaultCellStyle.ForeColor = Color.FromArgb(215, 25, 32);
                colAction.DefaultCellStyle.SelectionForeColor = Color.FromArgb(215, 25, 32);
                colAction.DefaultCellStyle.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
                gridAll.Columns.Add(colAction);
                gridAll.Columns["Serial"].FillWeight = 20f;
                gridAll.Columns["Item"].FillWeight = 26f;
                gridAll.Columns["MakeModel"].FillWeight = 20f;
                gridAll.Columns["Location"].FillWeight = 18f;
                gridAll.Columns["Status"].FillWeight = 10f;
                gridAll.Columns["Action"].FillWeight = 14f;

                // Each row's Tag holds the sheet object itself, so the click handlers get the
                // record back directly instead of searching again by the serial text.
                foreach (ProductHistorySheet h in Repository.DB.HistorySheets) {
                    // Make and Model are joined with a space, so two empty values show as a single
                    // blank.
                    int r = gridAll.Rows.Add(new object[] { h.SerialNumber, h.ItemName, h.Make + " " + h.Model, h.SuppliedOffice, h.Status });
                    gridAll.Rows[r].Tag = h;
                }
                // RowIndex is -1 for the header row, so clicks on the header are ignored. Only the
                // Action column starts a new lookup. The serial goes into the search box first,
                // then the lookup runs again for that exact serial, and the panel is rebuilt while
                // this grid's event is still being handled.
                gridAll.CellClick += (s, e) => {
                    if (e.RowIndex >= 0 && e.ColumnIndex == gridAll.Columns["Action"].Index) {
                        ProductHistorySheet selected = gridAll.Rows[e.RowIndex].Tag as ProductHistorySheet;
                        if (selected != null) {
                            txtQuery.Text = selected.SerialNumber;
                            PerformSerialOrInvoiceLookup(selected.SerialNumber, pnlResults, txtQuery);
                        }
                    }
                };
                // A double-click on any data row opens the full asset card directly and leaves the
                // search box and the results as they are.
                gridAll.CellDoubleClick += (s, e) => {
                    if (e.RowIndex >= 0) {
                        ProductHistorySheet selected = gridAll.Rows[e.RowIndex].Tag as ProductHistorySheet;
                        if (selected != null) {
                            ShowAssetHistorySheet(selected);
                        }
                    }
                };
                pnlAllCards.Controls.Add(gridAll);
                pnlResults.Controls.Add(pnlAllCards);
                return;
            }

            // Filter
            List<ProductHistorySheet> matchedHistory = Repository.DB.HistorySheets.FindAll(h =>
                (!string.IsNullOrEmpty(h.SerialNumber) && h.SerialNumber.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) ||
                (!string.IsNullOrEmpty(h.GemOrderNo) && h.GemOrderNo.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) ||
                (!string.IsNullOrEmpty(h.ItemName) && h.ItemName.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) ||
                (!string.IsNullOrEmpty(h.Make) && h.Make.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) ||
                (!string.IsNullOrEmpty(h.Model) && h.Model.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) ||
                (!string.IsNullOrEmpty(h.SuppliedOffice) && h.SuppliedOffice.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
            );

            // Purchases use the same rule as the history filter above: each text field is checked
            // with a case-insensitive substring match, and null or empty fields are skipped. A
            // bill also matches when any entry in SerialNumbers contains the query. For example,
            // "8812" matches InvoiceNo "INV-2026-8812". The null check covers only the list
            // itself, so every entry in it must be non-null for sn.IndexOf to run.
            List<PurchaseOrder> matchedPurchases = Repository.DB.Purchases.FindAll(p =>
                (!string.IsNullOrEmpty(p.InvoiceNo) && p.InvoiceNo.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) ||
                (!string.IsNullOrEmpty(p.GemOrderNo) && p.GemOrderNo.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) ||
                (!string.IsNullOrEmpty(p.Supplier) && p.Supplier.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) ||
                (!string.IsNullOrEmpty(p.ItemName) && p.ItemName.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) ||
                (p.SerialNumbers != null && p.SerialNumbers.Exists(sn => sn.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0))
            );

            // Dispatches are matched by letter number, target office, item name or any included
            // serial. Their GeM order number is not searched, so a GEMC query reaches dispatches
            // only if that text also appears in one of these fields.
            List<SupplyDispatch> matchedSupplies = Repository.DB.Supplies.FindAll(s =>
                (!string.IsNullOrEmpty(s.LetterNumber) && s.LetterNumber.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) ||
                (!string.IsNullOrEmpty(s.TargetOffice) && s.TargetOffice.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) ||
                (!string.IsNullOrEmpty(s.ItemName) && s.ItemName.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) ||
                (s.SerialNumbers != null && s.SerialNumbers.Exists(sn => sn.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0))
            );

            // FindAll tests each record once, so a record that matches on several fields is
            // counted once. The same serial can still yield one history card and one purchase
            // card, and both count here.
            int totalMatches = matchedHistory.Count + matchedPurchases.Count + matchedSupplies.Count;

            if (totalMatches == 0) {
                Panel pnlEmpty = new Panel {
                    Dock = DockStyle.Top,
                    Height = 140,
                    BackColor = Color.White,
                    Padding = new Padding(24),
                    Margin = new Padding(0, 0, 0, 16)
                };
                // The raw query is echoed inside quotes so the user can spot a typing mistake.
                Label lblNo = new Label {
                    Text = "❌ No Record Found Matching \"" + query + "\"",
                    Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(239, 68, 68),
                    Location = new Point(24, 20),
                    AutoSize = true,
                    UseMnemonic = false
                };
                Label lblSub = new Label {
                    Text = "No hardware serial number, GeM invoice, or dispatch letter matched your query.\n" +
                           "• Verify if there is any typing mistake.\n" +
                           "• Try searching by partial serial number (e.g., \"001\" or \"HP\") or partial invoice number.\n" +
                           "• Check 'Item Master' or 'Stock Ledger' if the article is consumable stationery without serial numbers.",
                    Font = new Font("Segoe UI", 9f),
                    ForeColor = Color.FromArgb(100, 116, 139),
                    Location = new Point(24, 48),
                    Size = new Size(900, 68),
                    UseMnemonic = false
                };
                pnlEmpty.Controls.AddRange(new Control[] { lblNo, lblSub });
                pnlResults.Controls.Add(pnlEmpty);
                return;
            }

            Panel pnlCounter = new Panel {
                Dock = DockStyle.Top,
                Height = 36,
                BackColor = Color.FromArgb(241, 245, 249),
                Padding = new Padding(16, 8, 16, 8),
                Margin = new Padding(0, 0, 0, 12)
            };
            // The three counts are shown separately. For example, one history match, two bills and
            // no letters give "Found 1 Serialized Asset(s), 2 Purchase Bill(s), and 0 Supply
            // Letter(s)".
            Label lblCounter = new Label {
                Text = "✅ Found " + matchedHistory.Count + " Serialized Asset(s), " + matchedPurchases.Count + " Purchase Bill(s), and " + matchedSupplies.Count + " Supply Letter(s) matching \"" + query + "\":",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 41, 59),
                Dock = DockStyle.Fill,
                UseMnemonic = false
            };
            pnlCounter.Controls.Add(lblCounter);
            pnlResults.Controls.Add(pnlCounter);

            // 1. Show Asset History Matches
            foreach (ProductHistorySheet h in matchedHistory) {
                // Each history card has a fixed height of 220. The two buttons at y 164 with
                // height 32 end at 196, which leaves the 14 px bottom padding within that height.
                Panel pnlCard = new Panel {
                    Dock = DockStyle.Top,
                    Height = 220,
                    BackColor = Color.White,
                    Padding = new Padding(20, 14, 20, 14),
                    Margin = new Padding(0, 0, 0, 16)
                };

                Label lblItem = new Label {
                    Text = "💻 " + h.ItemName + "  (" + h.Make + " " + h.Model + ")",
                    Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(15, 23, 42),
                    Location = new Point(20, 14),
                    AutoSize = true,
                    UseMnemonic = false
                };
                pnlCard.Controls.Add(lblItem);

                // The serial chip is placed to the right of the measured title. PreferredSize
                // works from the text and font before any layout happens, so a title 300 px wide
                // puts the chip at x 340.
                Label lblSerial = new Label {
                    Text = "Serial No: " + h.SerialNumber,
                    Font = new Font("Consolas", 9.5f, FontStyle.Bold),
                    BackColor = Color.FromArgb(241, 245, 249),
                    ForeColor = Color.FromArgb(15, 23, 42),
                    Location = new Point(lblItem.PreferredSize.Width + 40, 14),
                    AutoSize = true,
                    Padding = new Padding(6, 3, 6, 3),
                    UseMnemonic = false
                };
                pnlCard.Controls.Add(lblSerial);

                // Status is compared with "IN_STOCK" exactly and case-sensitively. Any other
                // value, null included, takes the "ACTIVE AT" branch, and that branch calls
                // SuppliedOffice.ToUpper(), so SuppliedOffice must be non-null whenever the status
                // is not IN_STOCK.
                bool isInStock = h.Status == "IN_STOCK";
                // The badge starts at title width + chip width + 56, which is a 16 px gap after
                // the chip, because the chip starts at title width + 40. A 300 px title and a 150
                // px chip put the chip's end at 490 and the badge at 506.
                Label lblLocBadge = new Label {
                    Text = isInStock ? "🟢 IN STORE (HEAD OFFICE)" : "🚚 ACTIVE AT: " + h.SuppliedOffice.ToUpper(),
                    Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                    BackColor = isInStock ? Color.FromArgb(220, 252, 231) : Color.FromArgb(224, 242, 254),
                    ForeColor = isInStock ? Color.FromArgb(22, 101, 52) : Color.FromArgb(3, 105, 161),
                    Location = new Point(lblItem.PreferredSize.Width + lblSerial.PreferredSize.Width + 56, 14),
                    AutoSize = true,
                    Padding = new Padding(6, 3, 6, 3),
                    UseMnemonic = false
                };
                pnlCard.Controls.Add(lblLocBadge);

                Label lblOrder = new Label {
                    Text = "GeM Order No: " + h.GemOrderNo,
                    Location = new Point(20, 50),
                    AutoSize = true,
                    Font = new Font("Segoe UI", 9f)
                };
                Label lblPurchase = new Label {
                    Text = "Date of Purchase: " + h.PurchaseDate,
                    Location = new Point(20, 74),
                    AutoSize = true,
                    Font = new Font("Segoe UI", 9f)
                };
                Label lblWarr = new Label {
                    Text = "Warranty Period: " + h.WarrantyMonths + " Months",
                    Location = new Point(20, 98),
                    AutoSize = true,
                    Font = new Font("Segoe UI", 9f)
                };
                // Only a null SupplyDate shows "In Store Balance"; an empty string is printed as
                // an empty date.
                Label lblSupply = new Label {
                    Text = "Date of Supply: " + (h.SupplyDate ?? "In Store Balance"),
                    Location = new Point(420, 50),
                    AutoSize = true,
                    Font = new Font("Segoe UI", 9f)
                };
                Label lblOffice = new Label {
                    Text = "Current Custody: " + h.SuppliedOffice,
                    Location = new Point(420, 74),
                    AutoSize = true,
                    Font = new Font("Segoe UI", 9f, FontStyle.Bold)
                };
                Label lblStat = new Label {
                    Text = "Operational Status: " + h.Status,
                    Location = new Point(420, 98),
                    AutoSize = true,
                    Font = new Font("Segoe UI", 9f)
                };
                pnlCard.Controls.AddRange(new Control[] { lblOrder, lblPurchase, lblWarr, lblSupply, lblOffice, lblStat });

                // The last element of Timeline is treated as the latest event, whatever its Date
                // value, so the list order decides which event is shown. Timeline must be
                // non-null, and an empty list shows the default "received and registered" line.
                string lastEvent = h.Timeline.Count > 0
                    ? "• Latest Audit Event: [" + h.Timeline[h.Timeline.Count - 1].Date + "] " + h.Timeline[h.Timeline.Count - 1].Event
                    : "• Asset received and registered.";
                Label lblEvent = new Label {
                    Text = lastEvent,
                    Location = new Point(20, 130),
                    AutoSize = true,
                    Font = new Font("Segoe UI", 8.5f, FontStyle.Italic),
                    ForeColor = Color.FromArgb(71, 85, 105),
                    UseMnemonic = false
                };
                pnlCard.Controls.Add(lblEvent);

                // Each pass of the foreach gets a fresh h in current C#, so every card's buttons
                // open or print their own sheet rather than the last one matched.
                Button btnFullCard = CreatePrimaryButton("📜 Full Asset Card", () => ShowAssetHistorySheet(h));
                btnFullCard.Location = new Point(20, 164);
                btnFullCard.Height = 32;

                Button btnPrint = CreateSecondaryButton("🖨️ Print Form MS-14", () => PrintAssetHistorySheet(h));
                btnPrint.Location = new Point(175, 164);
                btnPrint.Height = 32;

                pnlCard.Controls.AddRange(new Control[] { btnFullCard, btnPrint });
                pnlResults.Controls.Add(pnlCard);
            }

            // 2. Show Purchase Invoice Matches
            foreach (PurchaseOrder p in matchedPurchases) {
                // A bill with serials starts 50 px taller to make room for the serial label and
                // the first row of serial buttons. The wrapping loop below adds 32 px for each
                // extra row. SerialNumbers is read here without a null check, so it must be
                // non-null for every matched bill.
                Panel pnlCard = new Panel {
                    Dock = DockStyle.Top,
                    Height = p.SerialNumbers.Count > 0 ? 210 : 160,
                    BackColor = Color.White,
                    Padding = new Padding(20, 14, 20, 14),
                    Margin = new Padding(0, 0, 0, 16)
                };

                Label lblInv = new Label {
                    Text = "🛒 GeM Purchase Bill — Invoice No: " + p.InvoiceNo,
                    Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(15, 23, 42),
                    Location = new Point(20, 14),
                    AutoSize = true,
                    UseMnemonic = false
                };
                pnlCard.Controls.Add(lblInv);

                Label lblPdate = new Label {
                    Text = "Purchased: " + p.PurchaseDate,
                    Font = new Font("Segoe UI", 9f),
                    ForeColor = Color.FromArgb(100, 116, 139),
                    Location = new Point(lblInv.PreferredSize.Width + 40, 16),
                    AutoSize = true,
                    UseMnemonic = false
                };
                pnlCard.Controls.Add(lblPdate);

                Label lblSupp = new Label {
                    Text = "Supplier / Vendor: " + p.Supplier,
                    Location = new Point(20, 48),
                    AutoSize = true,
                    Font = new Font("Segoe UI", 9f)
                };
                Label lblGemOrd = new Label {
                    Text = "GeM Order No: " + p.GemOrderNo,
                    Location = new Point(20, 72),
                    AutoSize = true,
                    Font = new Font("Segoe UI", 9f)
                };
                Label lblItem = new Label {
                    Text = "Item Procured: " + p.ItemName + " (Qty: " + p.Quantity + ")",
                    Location = new Point(420, 48),
                    AutoSize = true,
                    Font = new Font("Segoe UI", 9f, FontStyle.Bold)
                };
                // InvoiceAmount and UnitCost are printed as stored with "N2", which gives culture
                // grouping and two decimals; for example, 12345.5 shows as "12,345.50" where comma
                // grouping is used. The total is not recomputed from Quantity.
                Label lblAmt = new Label {
                    Text = "Total Amount: ₹" + p.InvoiceAmount.ToString("N2") + "  (@ ₹" + p.UnitCost.ToString("N2") + "/unit)",
                    Location = new Point(420, 72),
                    AutoSize = true,
                    Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(215, 25, 32)
                };
                pnlCard.Controls.AddRange(new Control[] { lblSupp, lblGemOrd, lblItem, lblAmt });

                if (p.SerialNumbers.Count > 0) {
                    Label lblSerLabel = new Label {
                        Text = "Linked Serial Numbers (" + p.SerialNumbers.Count + " Nos - Click any to inspect):",
                        Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                        ForeColor = Color.FromArgb(71, 85, 105),
                        Location = new Point(20, 106),
                        AutoSize = true,
                        UseMnemonic = false
                    };
                    pnlCard.Controls.Add(lblSerLabel);

                    // The serial buttons are laid out by hand in rows, starting at (20, 132). Each
                    // row is 32 px high: a 26 px button plus a 6 px gap.
                    int currX = 20;
                    int currY = 132;
                    foreach (string sn in p.SerialNumbers) {
                        // Each serial is matched to its history sheet exactly, ignoring case, and
                        // the first match wins. This is a linear search of every history sheet for
                        // each serial on each matched bill.
                        ProductHistorySheet hist = Repository.DB.HistorySheets.Find(hs => string.Equals(hs.SerialNumber, sn, StringComparison.OrdinalIgnoreCase));
                        // With no history sheet the icon is empty, so the button text starts with
                        // a single space before the serial.
                        string statusIcon = hist != null ? (hist.Status == "IN_STOCK" ? "🟢" : "🚚") : "";
                        
                        Button btnSer = new Button {
                            Text = statusIcon + " " + sn,
                            Font = new Font("Consolas", 8.5f),
                            Height = 26,
                            AutoSize = true,
                            BackColor = Color.FromArgb(241, 245, 249),
                            ForeColor = Color.FromArgb(15, 23, 42),
                            FlatStyle = FlatStyle.Flat,
                            Cursor = Cursors.Hand,
                            Location = new Point(currX, currY),
                            UseMnemonic = false
                        };
                        btnSer.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
                        // A button moves to a new row only when it is not already first in its
                        // row. Without the currX > 20 test, a button wider than the panel would
                        // still be forced to a new row. The right limit is the panel's client
                        // width minus 40. For example, with width 1000 the limit is 960; at currX
                        // 800 a 180 px button would end at 980, so it moves to (20, 164) and the
                        // card grows by 32.
                        if (currX > 20 && currX + btnSer.PreferredSize.Width > pnlResults.ClientSize.Width - 40) {
                            currX = 20; currY += 32; pnlCard.Height += 32;
                            btnSer.Location = new Point(currX, currY);
                        }
                        // When a history sheet exists the button opens it directly. Otherwise the
                        // lookup runs again with the bare serial, which then searches all three
                        // sources for that text. hist and sn are captured fresh for each serial.
                        btnSer.Click += (s, e) => {
                            if (hist != null) {
                                ShowAssetHistorySheet(hist);
                            } else {
                                txtQuery.Text = sn;
                                PerformSerialOrInvoiceLookup(sn, pnlResults, txtQuery);
                            }
                        };
                        pnlCard.Controls.Add(btnSer);
                        // The next button starts 8 px after this one's preferred width. The width
                        // is read before layout, the same way the wrap test above measures it.
                        currX += btnSer.PreferredSize.Width + 8;
                    }
                }

                pnlResults.Controls.Add(pnlCard);
            }

            // 3. Show Supply Dispatch Matches
            foreach (SupplyDispatch sup in matchedSupplies) {
                Panel pnlCard = new Panel {
                    Dock = DockStyle.Top,
                    Height = 160,
                    BackColor = Color.White,
                    Padding = new Padding(20, 14, 20, 14),
                    Margin = new Padding(0, 0, 0, 16)
                };

                Label lblLetter = new Label {
                    Text = "✉️ Supply Dispatch Letter — " + sup.LetterNumber,
                    Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(15, 23, 42),
                    Location = new Point(20, 14),
                    AutoSize = true,
                    UseMnemonic = false
                };
                pnlCard.Controls.Add(lblLetter);

                Label lblDate = new Label {
                    Text = "Dispatch Date: " + sup.DispatchDate,
                    Location = new Point(20, 48),
                    AutoSize = true,
                    Font = new Font("Segoe UI", 9f)
                };
                Label lblOff = new Label {
                    Text = "Receiving Post Office: " + sup.TargetOffice,
                    Location = new Point(20, 72),
                    AutoSize = true,
                    Font = new Font("Segoe UI", 9f, FontStyle.Bold)
                };
                Label lblGood = new Label {
                    Text = "Article Dispatched: " + sup.ItemName + " (Qty: " + sup.Quantity + ")",
                    Location = new Point(420, 48),
                    AutoSize = true,
                    Font = new Font("Segoe UI", 9f)
                };
                // Serials are joined with ", " on a single AutoSize label, so a long list makes
                // the label wider and it does not wrap. An empty list is shown as "Consumable
                // Stock", and SerialNumbers must be non-null here as well.
                string serList = sup.SerialNumbers.Count > 0 ? string.Join(", ", sup.SerialNumbers.ToArray()) : "Consumable Stock";
                Label lblSer = new Label {
                    Text = "Included Serial Numbers: " + serList,
                    Location = new Point(420, 72),
                    AutoSize = true,
                    Font = new Font("Segoe UI", 9f)
                };
                pnlCard.Controls.AddRange(new Control[] { lblDate, lblOff, lblGood, lblSer });

                // The print lambda captures this dispatch's own sup, the same way the asset
                // buttons capture h.
                Button btnPrintSup = CreatePrimaryButton("🖨️ Print Dispatch Letter", () => PrintSupplyLetter(sup));
                btnPrintSup.Location = new Point(20, 108);
                btnPrintSup.Height = 32;

                pnlCard.Controls.Add(btnPrintSup);
                pnlResults.Controls.Add(pnlCard);
            }
        }

        /// <summary>
        /// Builds the Form MS-14 stock register view. The export lambda reads the gridReports field
        /// when clicked, not when it is created, so it exports the grid assigned further down even
        /// though the button is created first. Calling this method again replaces the field, and
        /// any earlier export button then exports the newer grid.
        /// </summary>
        private void RenderReportsView() {
            Button btnPrintReg = CreatePrimaryButton("🖨️ Print Stock Register", () => PrintStockRegister());
            Button btnExportCSV = CreateSecondaryButton("📥 Export CSV", () => ExportGridToCSV(gridReports, "Postal_Stock_Register.csv"));
            Panel viewHeader = CreateViewHeader(
                "📈 Statutory Postal Stock Register",
                "Official Form MS-14 inventory status report with balance and reorder alerts.",
                new Control[] { btnPrintReg, btnExportCSV }
            );

            gridReports = CreateStyledGrid();
            gridReports.Columns.Add("Sl", "Sl No");
            gridReports.Columns.Add("Name", "Item Name");
            gridReports.Columns.Add("Unit", "Unit");
            gridReports.Columns.Add("Stock", "In-Store Balance");
            gridReports.Columns.Add("Reorder", "Reorder Level");
            gridReports.Columns.Add("Status", "Status");

            gridReports.Columns["Sl"].FillWeight = 8f;
            gridReports.Columns["Name"].FillWeight = 34f;
            gridReports.Columns["Unit"].FillWeight = 12f;
            gridReports.Columns["Stock"].FillWeight = 14f;
            gridReports.Columns["Reorder"].FillWeight = 14f;
            gridReports.Columns["Status"].FillWeight = 18f;

            // Serial numbers start at 1 and follow the order of Repository.DB.Items, not any sort.
            int sl = 1;
            foreach (ItemMaster item in Repository.DB.Items) {
                // An item is flagged "Reorder" when its stock is at or below the reorder level, so
                // equal counts as low. A stock of 10 with a level of 10 shows "Reorder", and 11
                // shows "Adequate".
                gridReports.Rows.Add(new object[] { sl++, item.Name, item.Unit, item.Stock, item.ReorderLevel, item.Stock <= item.ReorderLevel ? "Reorder" : "Adequate" });
            }

            Panel viewCard = CreateGridCard(gridReports);
            SetupView(viewHeader, viewCard);
        }
    }
}
