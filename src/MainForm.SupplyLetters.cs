/*
 * Runs the whole supply-issue flow. A modal dialog collects the date, office, letter number,
 * in-stock item, quantity and optional serial numbers. On confirmation it deducts the item's
 * stock, marks the chosen history sheets as supplied and inserts a SupplyDispatch at the head of
 * Repository.DB.Supplies. It then saves the database, closes the dialog and prints the letter.
 * Static helpers derive a city name, a Hindi city name and bilingual office titles from Settings,
 * and the letter HTML reuses them. The print and Word-export entry points pick a dispatch from the
 * letters grid (selected row, then current row, then the newest record) and render it.
 */
using System;
using System.Text;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;

namespace TALDARIO.PostalInventory.Native
{
    public partial class MainForm : Form
    {
        void OpenIssueSupplyDialog()
        {
            // The write permission check runs before any control is built, so an expired licence
            // only shows the prompt and the method returns.
            if (!Repository.IsWriteAllowed()) { PromptLicenseExpired(); return; }
            // The using declaration disposes the modal form when the method returns, which is
            // after ShowDialog below has finished blocking.
            using var dlg = CreateModalForm("Issue Supply to Office & Generate Letter", 560, 460);

            var dtp = new DateTimePicker { Location = new Point(160, 20), Size = new Size(160, 24), Format = DateTimePickerFormat.Short };
            var cmbOffice = new ComboBox { Location = new Point(160, 54), Size = new Size(320, 24), DropDownStyle = ComboBoxStyle.DropDownList };

            // Office names are synced before the two lists below are read.
            Repository.SyncOfficeNamesList();
            // Builds the office list from active attached offices first and then from plain office
            // names. Blank names are skipped, and duplicates are dropped by exact, case-sensitive
            // match. A name present in both lists appears once, at its attached-office position.
            var allOffices = new List<string>();
            if (Repository.DB.AttachedOffices != null) {
                foreach (var att in Repository.DB.AttachedOffices)
                    if (att.Active && !string.IsNullOrWhiteSpace(att.Name) && !allOffices.Contains(att.Name))
                        allOffices.Add(att.Name);
            }
            if (Repository.DB.Offices != null) {
                foreach (var off in Repository.DB.Offices)
                    if (!string.IsNullOrWhiteSpace(off) && !allOffices.Contains(off))
                        allOffices.Add(off);
            }
            foreach (var o in allOffices)
                cmbOffice.Items.Add(o);
            // The first office is preselected. With no offices, cmbOffice.Text stays empty and the
            // dispatch is recorded with an empty office name.
            if (cmbOffice.Items.Count > 0) cmbOffice.SelectedIndex = 0;

            // The suggested reference uses the UTC year and the existing supply count plus one,
            // padded to two digits. For example, four recorded supplies give
            // "INV/SUPPLY/<year>/05". The user may edit the text freely.
            var txtLetterNo = new TextBox { Location = new Point(160, 88), Size = new Size(240, 24), Text = "INV/SUPPLY/" + DateTime.UtcNow.Year + "/" + string.Format("{0:D2}", Repository.DB.Supplies.Count + 1) };

            var cmbItem = new ComboBox { Location = new Point(160, 122), Size = new Size(320, 24), DropDownStyle = ComboBoxStyle.DropDownList };
            // inStockItems is index-aligned with cmbItem's entries because both are filled in the
            // same loop with the same Stock > 0 filter. refreshSerials and the OK handler map
            // cmbItem.SelectedIndex straight into this list.
            var inStockItems = new List<ItemMaster>();
            foreach (var it in Repository.DB.Items) {
                if (it.Stock > 0) {
                    inStockItems.Add(it);
                    cmbItem.Items.Add(it.Name + " (Available: " + it.Stock + " " + it.Unit + ")");
                }
            }
            if (cmbItem.Items.Count > 0) cmbItem.SelectedIndex = 0;

            // The spin box starts at 1 with a floor of 1. Its ceiling is reset to the chosen
            // item's stock by refreshSerials.
            var numQty = new NumericUpDown { Location = new Point(160, 156), Size = new Size(80, 24), Value = 1, Minimum = 1 };
            var chkSerials = new CheckedListBox { Location = new Point(160, 190), Size = new Size(320, 130), CheckOnClick = true };

            // Rebuilds the serial checklist for the chosen item from history sheets whose status
            // is "IN_STOCK" or "In Store". When none match, the list is hidden. That hidden state
            // is what makes the OK handler treat the item as untracked and skip serial validation.
            Action refreshSerials = () => {
                chkSerials.Items.Clear();
                if (cmbItem.SelectedIndex >= 0 && cmbItem.SelectedIndex < inStockItems.Count) {
                    var selected = inStockItems[cmbItem.SelectedIndex];
                    // Every item here has Stock > 0, so Maximum never drops below Minimum.
                    // Lowering Maximum also clamps a larger current Value down to the stock.
                    numQty.Maximum = selected.Stock;

                    var availableSerials = new List<string>();
                    foreach (var h in Repository.DB.HistorySheets) {
                        if (h.ItemId == selected.Id && (h.Status == "IN_STOCK" || h.Status == "In Store")) {
                            availableSerials.Add(h.SerialNumber);
                        }
                    }
                    if (availableSerials.Count > 0) {
                        chkSerials.Visible = true;
                        foreach (var s in availableSerials) {
                            chkSerials.Items.Add(s);
                        }
                    } else {
                        chkSerials.Visible = false;
                    }
                }
            };
            cmbItem.SelectedIndexChanged += (s, e) => refreshSerials();
            // Called once after wiring so the initially selected item has its serials and quantity
            // ceiling set before the dialog shows.
            refreshSerials();

            dlg.Controls.Add(new Label { Text = "Date of Supply:", Location = new Point(20, 22), AutoSize = true });
            dlg.Controls.Add(dtp);
            dlg.Controls.Add(new Label { Text = "Receiving Office:", Location = new Point(20, 56), AutoSize = true });
            dlg.Controls.Add(cmbOffice);
            dlg.Controls.Add(new Label { Text = "Sanction / Ref No:", Location = new Point(20, 90), AutoSize = true });
            dlg.Controls.Add(txtLetterNo);
            dlg.Controls.Add(new Label { Text = "Select Store Item:", Location = new Point(20, 124), AutoSize = true });
            dlg.Controls.Add(cmbItem);
            dlg.Controls.Add(new Label { Text = "Quantity to Supply:", Location = new Point(20, 158), AutoSize = true });
            dlg.Controls.Add(numQty);
            dlg.Controls.Add(new Label { Text = "Choose Serial Numbers:", Location = new Point(20, 192), AutoSize = true });
            dlg.Controls.Add(chkSerials);

            // The handler validates in order: an item exists, the quantity is within stock, and,
            // if serials are shown, the serial count matches. Any failure shows a message and
            // returns before any data is touched.
            var btnOk = CreatePrimaryButton("🚚 Dispatch Stock & Issue Letter", () => {
                if (inStockItems.Count == 0 || cmbItem.SelectedIndex < 0) {
                    MessageBox.Show("No in-stock items available."); return;
                }
                var selected = inStockItems[cmbItem.SelectedIndex];
                int deductQty = (int)numQty.Value;
                string dispatchOffice = cmbOffice.Text;
                string letterNum = txtLetterNo.Text.Trim();

                // Stock is checked again here against the in-memory item, independently of the
                // spin box ceiling.
                if (deductQty > selected.Stock) {
                    MessageBox.Show("Insufficient stock: Requested " + deductQty + ", but only " + selected.Stock + " are available.", "Stock Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var chosenSerials = new List<string>();
                // Serial matching applies only when the checklist is visible and populated. For
                // example, a quantity of 3 with 2 boxes checked is rejected and nothing changes.
                // Untracked items leave chosenSerials empty.
                if (chkSerials.Visible && chkSerials.Items.Count > 0) {
                    foreach (var chk in chkSerials.CheckedItems)
                        chosenSerials.Add(chk.ToString());
                    if (chosenSerials.Count != deductQty) {
                        MessageBox.Show("You specified quantity " + deductQty + ", but checked " + chosenSerials.Count + " serial numbers. Please check exactly " + deductQty + " serial numbers.", "Selection Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }

                // Stock is reduced in memory first. Neither this nor the sheet changes below are
                // persisted until SaveDatabase runs after the dispatch record is inserted.
                selected.Stock -= deductQty;

                // For each chosen serial, only the first sheet that still matches the serial, the
                // item and an in-stock status is updated, because the break stops the inner loop.
                // Its status change then keeps it from matching again.
                foreach (var serial in chosenSerials) {
                    foreach (var s in Repository.DB.HistorySheets) {
                        if (s.SerialNumber == serial && s.ItemId == selected.Id && (s.Status == "IN_STOCK" || s.Status == "In Store")) {
                            s.Status = "ACTIVE_AT_OFFICE";
                            // The supply date is stored as yyyy-MM-dd from the picker, and the
                            // timeline entry reuses that same string.
                            s.SupplyDate = dtp.Value.ToString("yyyy-MM-dd");
                            s.SuppliedOffice = dispatchOffice;
                            s.Timeline.Add(new TimelineEntry { Date = s.SupplyDate, Event = "Dispatched and supplied to " + dispatchOffice + " vide Supply Letter No: " + letterNum + "." });
                            break;
                        }
                    }
                }

                // The Id comes from the current UTC tick count. DispatchDate is the picked date,
                // while CreatedAt is today's UTC date. SerialNumbers holds the chosenSerials list
                // itself, which is empty for untracked items.
                var disp = new SupplyDispatch {
                    Id = "sup-" + DateTime.UtcNow.Ticks,
                    DispatchDate = dtp.Value.ToString("yyyy-MM-dd"),
                    LetterNumber = letterNum,
                    TargetOffice = dispatchOffice,
                    ItemId = selected.Id,
                    ItemName = selected.Name,
                    Quantity = deductQty,
                    SerialNumbers = chosenSerials,
                    CreatedAt = DateTime.UtcNow.ToString("yyyy-MM-dd")
                };
                // Inserting at index 0 keeps the newest dispatch first. PrintSelectedLetter and
                // ExportSelectedLetterToWord fall back to Supplies[0] when no grid row yields a
                // dispatch.
                Repository.DB.Supplies.Insert(0, disp);
                Repository.SaveDatabase();

                MessageBox.Show("Stock dispatched successfully!\nIssued " + deductQty + " " + selected.Unit + " of \"" + selected.Name + "\" to " + dispatchOffice + ".\nSupply Letter No: " + letterNum, "Supply Issued", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The dialog is closed before the letter is printed, so printing happens outside
                // the modal form.
                dlg.Close();
                PrintSupplyLetter(disp);
            });
            btnOk.Location = new Point(160, 340);
            dlg.Controls.Add(btnOk);

            dlg.ShowDialog(this);
        }

        /// <summary>
        /// Returns a title-cased city name for letter headers. It uses DivisionName, then
        /// OfficeName, then a fixed default. The fixed prefix is removed, only the text before the
        /// first comma is kept, and office words and suffixes are stripped. For example, "O/o the
        /// Superintendent of Post Offices, Patna Division, Bihar" becomes "Patna Division", then
        /// "Patna".
        /// </summary>
        public static string GetDivisionCity()
        {
            string div = Repository.DB.Settings.DivisionName;
            if (string.IsNullOrWhiteSpace(div)) div = Repository.DB.Settings.OfficeName;
            if (string.IsNullOrWhiteSpace(div)) return "Bhagalpur";
            string city = div.Replace("O/o the Superintendent of Post Offices,", "").Trim();
            if (city.Contains(",")) city = city.Split(',')[0].Trim();
            // "Postal Division" is removed before "Division" so that "Postal" is not left behind.
            // These Replace calls are case-sensitive, unlike the suffix checks below.
            string cleaned = city.Replace("Postal Division", "").Replace("Division", "").Replace("Head Post Office", "").Replace("Sub Post Office", "").Replace("Dn", "").Trim();
            // Each suffix check runs once, in order, and the cut lengths match the suffix lengths
            // (3, 5, 4). A trailing " H.O." is caught before the shorter " H.O" check can leave a
            // stray period.
            if (cleaned.EndsWith(" HO", StringComparison.OrdinalIgnoreCase)) cleaned = cleaned.Substring(0, cleaned.Length - 3).Trim();
            if (cleaned.EndsWith(" SO", StringComparison.OrdinalIgnoreCase)) cleaned = cleaned.Substring(0, cleaned.Length - 3).Trim();
            if (cleaned.EndsWith(" H.O.", StringComparison.OrdinalIgnoreCase)) cleaned = cleaned.Substring(0, cleaned.Length - 5).Trim();
            if (cleaned.EndsWith(" S.O.", StringComparison.OrdinalIgnoreCase)) cleaned = cleaned.Substring(0, cleaned.Length - 5).Trim();
            if (cleaned.EndsWith(" H.O", StringComparison.OrdinalIgnoreCase)) cleaned = cleaned.Substring(0, cleaned.Length - 4).Trim();
            if (cleaned.EndsWith(" S.O", StringComparison.OrdinalIgnoreCase)) cleaned = cleaned.Substring(0, cleaned.Length - 4).Trim();
            // The default also covers names that become empty after stripping, for example a
            // setting that was only "Head Post Office".
            if (string.IsNullOrWhiteSpace(cleaned)) return "Bhagalpur";
            var ti = System.Globalization.CultureInfo.CurrentCulture.TextInfo;
            // Lowercasing first makes ToTitleCase normalise all-caps input, so "NEW DELHI" becomes
            // "New Delhi".
            return ti.ToTitleCase(cleaned.ToLowerInvariant());
        }

        /// <summary>
        /// Maps an English city to Hindi by lowercase substring match, and the first match in the
        /// listed order wins. An unknown city is returned as passed in, untrimmed, and a blank
        /// input gets the fixed default.
        /// </summary>
        public static string GetHindiCityName(string city)
        {
            if (string.IsNullOrWhiteSpace(city)) return "भागलपुर";
            string c = city.Trim().ToLowerInvariant();
            if (c.Contains("bhagalpur")) return "भागलपुर";
            if (c.Contains("kannur")) return "कन्नूर";
            if (c.Contains("patna")) return "पटना";
            if (c.Contains("ranchi")) return "राँची";
            if (c.Contains("gaya")) return "गया";
            if (c.Contains("muzaffarpur")) return "मुजफ्फरपुर";
            if (c.Contains("darbhanga")) return "दरभंगा";
            if (c.Contains("purnea")) return "पूर्णिया";
            if (c.Contains("delhi")) return "नई दिल्ली";
            if (c.Contains("mumbai")) return "मुंबई";
            if (c.Contains("kolkata")) return "कोलकाता";
            return city;
        }

        /// <summary>
        /// A configured Hindi office name takes priority. Otherwise the title is built from the
        /// derived city's Hindi name and the pincode.
        /// </summary>
        public static string GetHindiOfficeTitle()
        {
            if (!string.IsNullOrWhiteSpace(Repository.DB.Settings.OfficeNameHindi))
                return Repository.DB.Settings.OfficeNameHindi;

            string city = GetDivisionCity();
            string cityHin = GetHindiCityName(city);
            string pin = Repository.DB.Settings.Pincode;
            if (string.IsNullOrWhiteSpace(pin)) pin = "812 001";
            // Only a six-character pin with no space is split three-and-three, so "800001" becomes
            // "800 001". Pins of other lengths or already spaced are used unchanged.
            if (pin.Length == 6 && !pin.Contains(" "))
                pin = pin.Substring(0, 3) + " " + pin.Substring(3);
            return string.Format("कार्यालय- डाक अधीक्षक, {0}-{1}", cityHin, pin);
        }

        /// <summary>
        /// This mirrors GetHindiOfficeTitle: the configured English header wins, otherwise the
        /// title is built from the English city and the formatted pin.
        /// </summary>
        public static string GetEnglishOfficeTitle()
        {
            if (!string.IsNullOrWhiteSpace(Repository.DB.Settings.OfficeHeaderEnglish))
                return Repository.DB.Settings.OfficeHeaderEnglish;

            string city = GetDivisionCity();
            string pin = Repository.DB.Settings.Pincode;
            if (string.IsNullOrWhiteSpace(pin)) pin = "812 001";
            if (pin.Length == 6 && !pin.Contains(" "))
                pin = pin.Substring(0, 3) + " " + pin.Substring(3);
            return string.Format("O/o the Superintendent of Post Offices, {0}-{1}", city, pin);
        }

        void PrintSelectedLetter()
        {
            // Exits early when no dispatch exists, so the Supplies[0] fallback below always has an
            // element.
            if (Repository.DB.Supplies.Count == 0) { MessageBox.Show("No supply dispatches recorded yet."); return; }
            
            // The grid's selected row is tried first, then the current row, then the newest
            // dispatch. Using as means a row tagged with anything else yields null and falls
            // through to the next choice.
            SupplyDispatch selectedSup = null;
            if (gridLetters != null && gridLetters.SelectedRows.Count > 0)
                selectedSup = gridLetters.SelectedRows[0].Tag as SupplyDispatch;
            if (selectedSup == null && gridLetters != null && gridLetters.CurrentRow != null)
                selectedSup = gridLetters.CurrentRow.Tag as SupplyDispatch;
            if (selectedSup == null)
                selectedSup = Repository.DB.Supplies[0];

            PrintSupplyLetter(selectedSup);
        }

        /// <summary>
        /// Uses the same selection fallback as PrintSelectedLetter but hands the chosen dispatch to
        /// the Word export.
        /// </summary>
        void ExportSelectedLetterToWord()
        {
            if (Repository.DB.Supplies.Count == 0) { MessageBox.Show("No supply dispatches recorded yet."); return; }
            
            SupplyDispatch selectedSup = null;
            if (gridLetters != null && gridLetters.SelectedRows.Count > 0)
                selectedSup = gridLetters.SelectedRows[0].Tag as SupplyDispatch;
            if (selectedSup == null && gridLetters != null && gridLetters.CurrentRow != null)
                selectedSup = gridLetters.CurrentRow.Tag as SupplyDispatch;
            if (selectedSup == null)
                selectedSup = Repository.DB.Supplies[0];

            ExportSupplyLetterToWord(selectedSup);
        }

        void ExportSupplyLetterToWord(SupplyDispatch sup)
        {
            try {
                using (var dlg = new SaveFileDialog()) {
                    // Replaces slashes, backslashes, colons and spaces with underscores, so
                    // "INV/SUPPLY/X/05" becomes "INV_SUPPLY_X_05". A null letter number becomes
                    // "Letter".
                    string safeName = (sup.LetterNumber ?? "Letter").Replace('/', '_').Replace('\\', '_').Replace(':', '_').Replace(' ', '_');
                    dlg.FileName = "Supply_Letter_" + safeName + ".doc";
                    // Both filter choices receive the same HTML text. Only the saved extension
                    // differs, and the .doc name lets Word open the HTML as a document.
                    dlg.Filter = "Microsoft Word Document (*.doc)|*.doc|HTML Document (*.html)|*.html";
                    dlg.Title = "Save Official Supply Sanction Letter";
                    if (dlg.ShowDialog(this) == DialogResult.OK) {
                        string html = GenerateSupplyLetterWordHtml(sup);
                        // UTF-8 is needed so the Devanagari header text survives in the saved
                        // file.
                        File.WriteAllText(dlg.FileName, html, Encoding.UTF8);
                        if (MessageBox.Show(
                            "Official supply letter saved successfully to:\n" + dlg.FileName + "\n\n" +
                            "Would you like to open it in Microsoft Word now?",
                            "Letter Exported", MessageBoxButtons.YesNo, MessageBoxIcon.Information)
                            == DialogResult.Yes)
                        {
                            Process.Start(dlg.FileName);
                        }
                    }
                }
            } catch (Exception ex) {
                // Any exception from the save dialog, HTML generation, file write or launching the
                // file is reported here instead of propagating.
                MessageBox.Show("Error exporting letter: " + ex.Message, "Export Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds the letter as Word-compatible HTML. It has a bilingual header, the recipient
        /// office, a reference and date row, and a subject line. These are followed by the item
        /// table and a signature block derived from Settings and the dispatch.
        /// </summary>
        string GenerateSupplyLetterWordHtml(SupplyDispatch sup)
        {
            string city = GetDivisionCity();
            string pin = Repository.DB.Settings.Pincode;
            if (string.IsNullOrWhiteSpace(pin)) pin = "812 001";
            if (pin.Length == 6 && !pin.Contains(" "))
                pin = pin.Substring(0, 3) + " " + pin.Substring(3);

            string titleHin = "भारतीय डाक विभाग";
            string titleEng = "Department of Posts";
            string officeHindi = GetHindiOfficeTitle();
            string officeEnglish = GetEnglishOfficeTitle();

            DateTime dispatchDate;
            // A stored yyyy-MM-dd date is shown as dd.MM.yyyy. Text that does not parse is printed
            // as stored.
            string dateText = DateTime.TryParse(sup.DispatchDate, out dispatchDate) ? dispatchDate.ToString("dd.MM.yyyy") : sup.DispatchDate;

            // Item names that already begin with "One ", "1 " or "01 " are used unchanged.
            // Otherwise the name is prefixed with "One" for a quantity of 1 or less, or with the
            // number, so 3 of "Printer" gives "3 Printer".
            string subItemText;
            if (sup.ItemName.StartsWith("One ", StringComparison.OrdinalIgnoreCase) ||
                sup.ItemName.StartsWith("1 ", StringComparison.OrdinalIgnoreCase) ||
                sup.ItemName.StartsWith("01 ", StringComparison.OrdinalIgnoreCase))
            {
                subItemText = sup.ItemName;
            }
            else
            {
                subItemText = string.Format("{0} {1}", sup.Quantity <= 1 ? "One" : sup.Quantity.ToString(), sup.ItemName);
            }

            string tableRowItemText;
            if (sup.ItemName.StartsWith("01 ", StringComparison.OrdinalIgnoreCase) ||
                sup.ItemName.StartsWith("1 ", StringComparison.OrdinalIgnoreCase) ||
                sup.ItemName.StartsWith("One ", StringComparison.OrdinalIgnoreCase))
            {
                tableRowItemText = sup.ItemName;
            }
            else
            {
                // Each table row describes a single piece, so names without a count prefix get "01
                // Pc" in front.
                tableRowItemText = string.Format("01 Pc {0}", sup.ItemName);
            }

            string signDesig = !string.IsNullOrWhiteSpace(Repository.DB.Settings.SignatoryDesignation) ? Repository.DB.Settings.SignatoryDesignation : "Supdt. of Post Offices";
            // The {0} placeholder is used twice. A city of "Patna" with pin "800 001" gives "Patna
            // Dn, Patna- 800 001".
            string signCity = string.Format("{0} Dn, {0}- {1}", city, pin);

            var sb = new StringBuilder();
            // The Office and Word XML namespaces on the root element mark the HTML as a Word
            // document when it is opened from the .doc file.
            sb.AppendLine("<html xmlns:o='urn:schemas-microsoft-com:office:office' xmlns:w='urn:schemas-microsoft-com:office:word' xmlns='http://www.w3.org/TR/REC-html40'>");
            sb.AppendLine("<head><meta charset='utf-8'><title>Postal Supply Sanction Letter</title>");
            sb.AppendLine("<style>");
            sb.AppendLine("@page { size: A4; margin: 2cm 2cm 2cm 2cm; }");
            sb.AppendLine("body { font-family: 'Times New Roman', serif; font-size: 12pt; line-height: 1.35; color: #000; margin: 0; padding: 20px; }");
            sb.AppendLine(".hindi-title { font-family: 'Nirmala UI', sans-serif; font-size: 14pt; font-weight: bold; text-align: center; }");
            sb.AppendLine(".eng-title { font-family: 'Times New Roman', serif; font-size: 16pt; font-weight: bold; text-align: center; }");
            sb.AppendLine(".tbl { width: 100%; border-collapse: collapse; margin-top: 14px; margin-bottom: 14px; }");
            sb.AppendLine(".tbl th, .tbl td { border: 1px solid #000; padding: 6px 8px; font-size: 11pt; }");
            sb.AppendLine(".tbl th { font-weight: bold; background-color: #f8fafc; }");
            sb.AppendLine("</style></head><body>");

            // Header
            sb.AppendLine("<div style='text-align: center; margin-bottom: 20px;'>");
            sb.AppendLine("<div class='hindi-title'>" + titleHin + "</div>");
            sb.AppendLine("<div class='eng-title'>" + titleEng + "</div>");
            sb.AppendLine("<div class='hindi-title'>" + officeHindi + "</div>");
            sb.AppendLine("<div class='eng-title'>" + officeEnglish + "</div>");
            sb.AppendLine("</div>");

            // Recipient letterhead
            sb.AppendLine("<div style='margin-top: 15px;'>");
            sb.AppendLine("<div>To, &hellip;.. <b>Copy</b></div>");
            sb.AppendLine("<div>The Sub-Postmaster</div>");
            sb.AppendLine("<div style='padding-left: 50px;'>" + sup.TargetOffice + "</div>");
            sb.AppendLine("<div>.</div>");
            sb.AppendLine("</div>");

            // Reference and date row
            sb.AppendLine("<table style='width: 100%; margin-top: 15px; border: none;'><tr>");
            sb.AppendLine("<td style='border: none; padding: 0; text-align: left;'><b>No:-</b>" + sup.LetterNumber + "</td>");
            sb.AppendLine("<td style='border: none; padding: 0; text-align: right;'><b>Dated at " + city + " the " + dateText + "</b></td>");
            sb.AppendLine("</tr></table>");

            // Sub line
            sb.AppendLine("<div style='margin-top: 15px;'><b>Sub: -Regarding Supply of " + subItemText + " for " + sup.TargetOffice + "</b></div>");

            // Intro paragraph
            sb.AppendLine("<div style='margin-top: 15px; text-align: justify;'>");
            sb.AppendLine("The following <b>" + sup.ItemName + "</b> are being sent herewith N/A.  Please make entry of same in <b>Asset Register, maintain History Sheets</b> and <b>3<sup>rd</sup> Copy</b> of invoice no. mentioned above may please be returned under proper receipt. The detail is mentioned below:-");
            sb.AppendLine("</div>");

            // Table
            sb.AppendLine("<table class='tbl'>");
            sb.AppendLine("<thead><tr>");
            sb.AppendLine("<th style='width: 8%; text-align: center;'>Sl. No</th>");
            sb.AppendLine("<th style='width: 22%; text-align: left;'>Office Name</th>");
            sb.AppendLine("<th style='width: 32%; text-align: left;'>Item</th>");
            sb.AppendLine("<th style='width: 24%; text-align: left;'>Serial No</th>");
            sb.AppendLine("<th style='width: 14%; text-align: center;'>Receiving Official</th>");
            sb.AppendLine("</tr></thead><tbody>");

            // Writes one row per serial number. Only the first row carries the serial number "01"
            // and the office name, so the rows read as one entry.
            if (sup.SerialNumbers != null && sup.SerialNumbers.Count > 0) {
                for (int i = 0; i < sup.SerialNumbers.Count; i++) {
                    sb.AppendLine("<tr>");
                    sb.AppendLine("<td style='text-align: center;'>" + (i == 0 ? "01" : "") + "</td>");
                    sb.AppendLine("<td>" + (i == 0 ? sup.TargetOffice : "") + "</td>");
                    sb.AppendLine("<td>" + tableRowItemText + "</td>");
                    sb.AppendLine("<td>" + sup.SerialNumbers[i] + "</td>");
                    sb.AppendLine("<td></td>");
                    sb.AppendLine("</tr>");
                }
            } else {
                // Untracked items get a single row showing the quantity padded to two digits, for
                // example "05 Nos Toner". The serial column reads "Consumable / Stock".
                sb.AppendLine("<tr>");
                sb.AppendLine("<td style='text-align: center;'>01</td>");
                sb.AppendLine("<td>" + sup.TargetOffice + "</td>");
                sb.AppendLine("<td>" + string.Format("{0:D2} Nos {1}", sup.Quantity, sup.ItemName) + "</td>");
                sb.AppendLine("<td>Consumable / Stock</td>");
                sb.AppendLine("<td></td>");
                sb.AppendLine("</tr>");
            }

            sb.AppendLine("</tbody></table>");

            // Bold footer note
            sb.AppendLine("<div style='margin-top: 15px; font-size: 14pt; font-weight: bold;'>Kindly maintain history sheets and arrange to return the old.</div>");

            // Signature block
            sb.AppendLine("<div style='margin-top: 40px; text-align: right; padding-right: 20px; font-weight: bold;'>");
            sb.AppendLine("<div>" + signDesig + "</div>");
            sb.AppendLine("<div>" + signCity + "</div>");
            sb.AppendLine("</div>");

            sb.AppendLine("</body></html>");
            return sb.ToString();
        }
    }
}
