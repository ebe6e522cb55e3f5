/*
 * Manages the directory of attached post offices through a single-office add/edit dialog, a bulk
 * importer and a paginated print preview of the register. Both dialogs return at once when
 * Repository.IsWriteAllowed fails. Their save paths change Repository.DB.AttachedOffices in place,
 * call SyncOfficeNamesList and SaveDatabase, close the dialog and show the "offices" tab. The
 * importer reads text that is pasted or loaded from a file, splits each row either on tabs or with
 * ParseCsvLine, and matches existing offices by name, ignoring case, so that re-importing a row
 * updates that office instead of adding a second one. Printing keeps a row cursor shared by the
 * BeginPrint and PrintPage handlers, so each page resumes at the first office not yet drawn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using System.IO;
using System.Text;

namespace TALDARIO.PostalInventory.Native {
    public partial class MainForm : Form {
        /// <summary>
        /// Serves both adding and editing: a null existing means add. In edit mode the field values
        /// are copied onto the passed object only when Save is pressed, so closing with Cancel
        /// leaves it untouched.
        /// </summary>
        private void OpenOfficeDialog(AttachedOffice existing) {
            // Returning before any controls are built means a blocked session can never reach
            // SaveDatabase from this dialog.
            if (!Repository.IsWriteAllowed()) { PromptLicenseExpired(); return; }
            bool isEdit = (existing != null);
            using Form dlg = CreateModalForm(isEdit ? "Edit Attached Office: " + existing.Name : "Add New Attached Post Office", 520, 500);

            TextBox txtName = new TextBox { Location = new Point(170, 20), Size = new Size(310, 24), Text = isEdit ? (existing.Name ?? "") : "" };
            ComboBox cmbType = new ComboBox { Location = new Point(170, 56), Size = new Size(180, 24), DropDownStyle = ComboBoxStyle.DropDownList };
            // The item order fixes the index mapping shared with the Save handler: 0 is SO, 1 BO,
            // 2 TSO, 3 HO. A stored type outside these, such as "XYZ", selects index 0 and becomes
            // "SO" if the office is saved again.
            cmbType.Items.AddRange(new object[] { "SO - Sub Post Office", "BO - Branch Post Office", "TSO - Town Sub Office", "HO - Head Post Office" });
            if (isEdit && !string.IsNullOrEmpty(existing.Type)) {
                if (existing.Type == "BO") cmbType.SelectedIndex = 1;
                else if (existing.Type == "TSO") cmbType.SelectedIndex = 2;
                else if (existing.Type == "HO") cmbType.SelectedIndex = 3;
                else cmbType.SelectedIndex = 0;
            } else { cmbType.SelectedIndex = 0; }

            TextBox txtPin = new TextBox { Location = new Point(170, 92), Size = new Size(140, 24), Text = isEdit ? (existing.Pincode ?? "") : "" };
            // Only the length is limited here. The value is stored as typed after trimming, with
            // no check on its characters.
            txtPin.MaxLength = 6;
            TextBox txtInCharge = new TextBox { Location = new Point(170, 128), Size = new Size(310, 24), Text = isEdit ? (existing.OfficerInCharge ?? "") : "" };
            // New offices, and existing ones whose Designation is null, start with the SPM
            // designation.
            TextBox txtDesig = new TextBox { Location = new Point(170, 164), Size = new Size(310, 24), Text = isEdit ? (existing.Designation ?? "Sub Postmaster (SPM)") : "Sub Postmaster (SPM)" };
            TextBox txtPhone = new TextBox { Location = new Point(170, 200), Size = new Size(240, 24), Text = isEdit ? (existing.ContactPhone ?? "") : "" };
            TextBox txtEmail = new TextBox { Location = new Point(170, 236), Size = new Size(310, 24), Text = isEdit ? (existing.ContactEmail ?? "") : "" };
            TextBox txtAddr = new TextBox { Location = new Point(170, 272), Size = new Size(310, 56), Multiline = true, Text = isEdit ? (existing.Address ?? "") : "" };
            // New offices default to active. Edits keep the stored flag until the box is changed.
            CheckBox chkActive = new CheckBox { Text = "Active Postal Unit (Operational for Supply Dispatch)", Location = new Point(170, 336), AutoSize = true, Checked = isEdit ? existing.Active : true };

            dlg.Controls.Add(new Label { Text = "Office Name:", Location = new Point(20, 22), AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold) });
            dlg.Controls.Add(txtName);
            dlg.Controls.Add(new Label { Text = "Office Category / Type:", Location = new Point(20, 58), AutoSize = true });
            dlg.Controls.Add(cmbType);
            dlg.Controls.Add(new Label { Text = "PIN Code (6-Digits):", Location = new Point(20, 94), AutoSize = true });
            dlg.Controls.Add(txtPin);
            dlg.Controls.Add(new Label { Text = "SPM / In-Charge Name:", Location = new Point(20, 130), AutoSize = true });
            dlg.Controls.Add(txtInCharge);
            dlg.Controls.Add(new Label { Text = "Official Designation:", Location = new Point(20, 166), AutoSize = true });
            dlg.Controls.Add(txtDesig);
            dlg.Controls.Add(new Label { Text = "Mobile / Phone No:", Location = new Point(20, 202), AutoSize = true });
            dlg.Controls.Add(txtPhone);
            dlg.Controls.Add(new Label { Text = "Official Email ID:", Location = new Point(20, 238), AutoSize = true });
            dlg.Controls.Add(txtEmail);
            dlg.Controls.Add(new Label { Text = "Full Postal Address:", Location = new Point(20, 274), AutoSize = true });
            dlg.Controls.Add(txtAddr);
            dlg.Controls.Add(chkActive);

            // The name is the only required field. The type code is rebuilt from the combo index,
            // and every text field is trimmed before it is stored.
            Button btnSave = CreatePrimaryButton(isEdit ? "Save Changes" : "Register Sub-Office", () => {
                if (string.IsNullOrWhiteSpace(txtName.Text)) { MessageBox.Show("Please enter the office name.", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                string type = "SO";
                if (cmbType.SelectedIndex == 1) type = "BO";
                else if (cmbType.SelectedIndex == 2) type = "TSO";
                else if (cmbType.SelectedIndex == 3) type = "HO";

                // Editing changes the object that is already in the list, so no Add is needed. The
                // add path appends a new instance without checking the name against existing
                // offices.
                if (isEdit) {
                    existing.Name = txtName.Text.Trim(); existing.Type = type; existing.Pincode = txtPin.Text.Trim();
                    existing.OfficerInCharge = txtInCharge.Text.Trim(); existing.Designation = txtDesig.Text.Trim();
                    existing.ContactPhone = txtPhone.Text.Trim(); existing.ContactEmail = txtEmail.Text.Trim();
                    existing.Address = txtAddr.Text.Trim(); existing.Active = chkActive.Checked;
                } else {
                    AttachedOffice o = new AttachedOffice {
                        Name = txtName.Text.Trim(), Type = type, Pincode = txtPin.Text.Trim(),
                        OfficerInCharge = txtInCharge.Text.Trim(), Designation = txtDesig.Text.Trim(),
                        ContactPhone = txtPhone.Text.Trim(), ContactEmail = txtEmail.Text.Trim(),
                        Address = txtAddr.Text.Trim(), Active = chkActive.Checked
                    };
                    Repository.DB.AttachedOffices.Add(o);
                }
                // The names list is synced from the updated collection before the database is
                // saved. The offices tab is shown after the dialog closes.
                Repository.SyncOfficeNamesList(); Repository.SaveDatabase(); dlg.Close(); ShowTab("offices");
            });
            btnSave.Location = new Point(170, 380);

            Button btnCancel = CreateSecondaryButton("Cancel", () => dlg.Close());
            btnCancel.Location = new Point(340, 380);

            dlg.Controls.AddRange(new Control[] { btnSave, btnCancel });
            dlg.ShowDialog(this);
        }

        /// <summary>
        /// Everything imported comes from the text box. Picking a file only fills it, and the
        /// import button parses whatever the box holds at the moment it is clicked.
        /// </summary>
        private void OpenUploadOfficesDialog() {
            if (!Repository.IsWriteAllowed()) { PromptLicenseExpired(); return; }
            using Form dlg = CreateModalForm("Upload & Import Sub-Offices Master (CSV / Excel)", 640, 560);

            Panel topPnl = new Panel { Dock = DockStyle.Top, Height = 72, BackColor = Color.FromArgb(241, 245, 249), Padding = new Padding(16, 12, 16, 12) };
            Label lblGuide = new Label { Text = "📤 Bulk Import Attached Post Offices (SO / BO / HO)", Font = new Font("Segoe UI", 11.5f, FontStyle.Bold), ForeColor = Color.FromArgb(15, 23, 42), Location = new Point(16, 10), AutoSize = true, UseMnemonic = false };
            Label subTip = new Label { Text = "Upload a CSV file or paste tabular office data. Format: Office Name, Type, PIN, In-Charge, Designation, Phone, Email, Address", Font = new Font("Segoe UI", 8.5f), ForeColor = Color.FromArgb(100, 116, 139), Location = new Point(16, 36), AutoSize = true, UseMnemonic = false };
            topPnl.Controls.AddRange(new Control[] { lblGuide, subTip });
            dlg.Controls.Add(topPnl);

            // No click action is passed here. The handler is attached further down, once txtCsv
            // and updateLineCount exist for it to use.
            Button btnPickFile = CreatePrimaryButton("📁 Select CSV File to Upload...", null);
            btnPickFile.Location = new Point(20, 86);
            btnPickFile.Width = 260;
            btnPickFile.Height = 36;

            Button btnDownload = CreateSecondaryButton("📥 Download Sample CSV Template", () => {
                try {
                    using SaveFileDialog sfd = new SaveFileDialog { Filter = "CSV File (*.csv)|*.csv", FileName = "Sample_Sub_Offices_Template.csv", Title = "Save Sample Sub-Offices CSV Template" };
                    if (sfd.ShowDialog(this) == DialogResult.OK) {
                        System.Text.StringBuilder sb = new System.Text.StringBuilder();
                        // The header starts with "Office Name", so the importer skips it. The
                        // column order matches the positions the import loop reads, from 0 (name)
                        // to 7 (address).
                        sb.AppendLine("Office Name,Type,Pincode,Officer In-Charge,Designation,Phone,Email,Address");
                        sb.AppendLine("Alavil Sub Post Office,SO,670008,S. T. Kumar,Sub Postmaster (SPM),9000000001,alavil.so@postoffice.example,Alavil Main Road");
                        sb.AppendLine("Chovva Sub Post Office,SO,670006,R. V. Nair,Sub Postmaster (SPM),9000000002,chovva.so@postoffice.example,South Bazaar");
                        sb.AppendLine("Kalliasseri Branch Post Office,BO,670562,L. G. Das,Branch Postmaster (BPM),9000000003,kalliasseri.bo@postoffice.example,Near Panchayat Office");
                        File.WriteAllText(sfd.FileName, sb.ToString(), System.Text.Encoding.UTF8);
                        MessageBox.Show("Sample CSV template saved successfully to:\n" + sfd.FileName + "\n\nYou can open this file in Excel, fill in your division's offices, and upload it here.", "Template Saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                } catch (Exception ex) { MessageBox.Show("Error saving template: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            });
            btnDownload.Location = new Point(295, 86);
            btnDownload.Width = 270;
            btnDownload.Height = 36;

            Label pasteLbl = new Label { Text = "Or paste CSV / Excel text below (one office per line):", Location = new Point(20, 132), Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = Color.FromArgb(51, 65, 85), AutoSize = true, UseMnemonic = false };
            TextBox txtCsv = new TextBox {
                Location = new Point(20, 156),
                Size = new Size(580, 220),
                Multiline = true,
                ScrollBars = ScrollBars.Both,
                Font = new Font("Consolas", 9f),
                WordWrap = false
            };

            Label lblPreview = new Label { Text = "💡 Ready to import. 0 lines detected.", Location = new Point(20, 386), AutoSize = true, Font = new Font("Segoe UI", 8.5f, FontStyle.Italic), ForeColor = Color.FromArgb(71, 85, 105), UseMnemonic = false };

            // Counts lines using the same header test as the import loop, e.g. a header, two data
            // rows and a blank line give 2. Rows with an empty first field are still counted here
            // but skipped at import, so the preview can be higher than the number actually
            // processed.
            Action updateLineCount = () => {
                string raw = txtCsv.Text.Trim();
                if (string.IsNullOrEmpty(raw)) { lblPreview.Text = "💡 Ready to import. 0 lines detected."; return; }
                string[] lines = raw.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                int count = 0;
                foreach (string l in lines) {
                    string t = l.Trim();
                    if (t.Length > 0 && !t.StartsWith("Office Name", StringComparison.OrdinalIgnoreCase) && !t.StartsWith("Name,Type", StringComparison.OrdinalIgnoreCase)) count++;
                }
                lblPreview.Text = string.Format("📊 Detected {0} office record(s) ready for bulk import.", count);
            };
            txtCsv.TextChanged += (s, e) => updateLineCount();

            btnPickFile.Click += (s, e) => {
                using OpenFileDialog ofd = new OpenFileDialog { Filter = "CSV and Text Files (*.csv;*.txt)|*.csv;*.txt|All Files (*.*)|*.*", Title = "Select Sub-Offices CSV File" };
                if (ofd.ShowDialog(this) == DialogResult.OK) {
                    try {
                        // Reading as UTF-8 drops a leading byte-order mark, such as the one
                        // written with the template, so the "Office Name" header test still
                        // matches the first line.
                        string content = File.ReadAllText(ofd.FileName, System.Text.Encoding.UTF8);
                        txtCsv.Text = content;
                        updateLineCount();
                    } catch (Exception ex) { MessageBox.Show("Could not read file: " + ex.Message, "File Read Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                }
            };

            Button btnImport = CreatePrimaryButton("🚀 Process & Import Offices", () => {
                string raw = txtCsv.Text.Trim();
                if (string.IsNullOrEmpty(raw)) { MessageBox.Show("Please select a CSV file or paste office details first.", "No Data", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

                // Splitting on both '\r' and '\n' with empty entries removed handles Windows and
                // Unix line endings alike and discards blank lines.
                string[] lines = raw.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                int addCount = 0; int updateCount = 0;

                foreach (string lRaw in lines) {
                    string line = lRaw.Trim();
                    // Header rows are found only by prefix, so any data row whose text begins with
                    // "Office Name" or "Name,Type" is skipped too.
                    if (string.IsNullOrEmpty(line) || line.StartsWith("Office Name", StringComparison.OrdinalIgnoreCase) || line.StartsWith("Name,Type", StringComparison.OrdinalIgnoreCase)) continue;

                    // Split CSV columns (supports comma or tab separators)
                    string[] fields;
                    // Any tab in a line means tab-separated text, for example cells copied from
                    // Excel. That line is split on tabs without quote handling, and commas inside
                    // cells stay in their field. Other lines go through ParseCsvLine, which
                    // honours quoted commas.
                    if (line.Contains("\t")) fields = line.Split('\t');
                    else fields = ParseCsvLine(line);

                    if (fields == null || fields.Length == 0) continue;

                    string name = fields.Length > 0 ? fields[0].Trim() : "";
                    if (string.IsNullOrEmpty(name)) continue;

                    // A missing type column gives "SO". Free text is upper-cased and tested in a
                    // fixed order, so the first match wins: "Branch Office" becomes BO, "Head Post
                    // Office" HO, "Town Sub Office" TSO, an empty value SO. Any text containing
                    // "BO", such as "BOX", is treated as a branch office.
                    string type = fields.Length > 1 ? fields[1].Trim().ToUpper() : "SO";
                    if (type != "BO" && type != "HO" && type != "TSO" && type != "SO") {
                        if (type.Contains("BRANCH") || type.Contains("BO")) type = "BO";
                        else if (type.Contains("HEAD") || type.Contains("HO")) type = "HO";
                        else if (type.Contains("TOWN") || type.Contains("TSO")) type = "TSO";
                        else type = "SO";
                    }

                    string pincode = fields.Length > 2 ? fields[2].Trim() : "";
                    string incharge = fields.Length > 3 ? fields[3].Trim() : "";
                    // A blank or missing designation gets a default chosen by the resolved type:
                    // BO rows get BPM, every other type gets SPM.
                    string desig = fields.Length > 4 && !string.IsNullOrEmpty(fields[4].Trim()) ? fields[4].Trim() : (type == "BO" ? "Branch Postmaster (BPM)" : "Sub Postmaster (SPM)");
                    string phone = fields.Length > 5 ? fields[5].Trim() : "";
                    string email = fields.Length > 6 ? fields[6].Trim() : "";
                    // When the row has fewer than eight fields, the address is built from the name
                    // and PIN, e.g. "Alavil SO" with 670008 gives "Alavil SO - 670008". An address
                    // column that is present but empty stays "".
                    string addr = fields.Length > 7 ? fields[7].Trim() : name + (string.IsNullOrEmpty(pincode) ? "" : " - " + pincode);

                    // Check if office exists already by name
                    AttachedOffice existing = Repository.DB.AttachedOffices.Find(o => o.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                    // On a name match the type is always overwritten and the office is set active
                    // again. The other fields change only when the row supplies a non-empty value,
                    // but desig and a missing-column address always have a value, so those two are
                    // always replaced.
                    if (existing != null) {
                        // Update existing
                        existing.Type = type;
                        if (!string.IsNullOrEmpty(pincode)) existing.Pincode = pincode;
                        if (!string.IsNullOrEmpty(incharge)) existing.OfficerInCharge = incharge;
                        if (!string.IsNullOrEmpty(desig)) existing.Designation = desig;
                        if (!string.IsNullOrEmpty(phone)) existing.ContactPhone = phone;
                        if (!string.IsNullOrEmpty(email)) existing.ContactEmail = email;
                        if (!string.IsNullOrEmpty(addr)) existing.Address = addr;
                        existing.Active = true;
                        updateCount++;
                    } else {
                        // Add new
                        AttachedOffice o = new AttachedOffice {
                            Name = name,
                            Type = type,
                            Pincode = pincode,
                            OfficerInCharge = incharge,
                            Designation = desig,
                            ContactPhone = phone,
                            ContactEmail = email,
                            Address = addr,
                            Active = true
                        };
                        // The new office goes straight into the list, so a later row with the same
                        // name in this import takes the update branch instead of adding a second
                        // entry.
                        Repository.DB.AttachedOffices.Add(o);
                        addCount++;
                    }
                }

                // The names are synced and the database saved once, after every row has been
                // processed, not after each row.
                Repository.SyncOfficeNamesList();
                Repository.SaveDatabase();

                // The total is the directory size after the import, which includes offices that
                // were not in the file.
                MessageBox.Show(string.Format("Bulk Import Completed!\n\n• Newly Added Offices: {0}\n• Updated Existing Offices: {1}\n• Total Attached Offices in Directory: {2}\n\nAll offices are now immediately available in the Supply Dispatch and Jurisdiction Directory.", addCount, updateCount, Repository.DB.AttachedOffices.Count), "Offices Imported Successfully", MessageBoxButtons.OK, MessageBoxIcon.Information);
                dlg.Close();
                ShowTab("offices");
            });
            btnImport.Location = new Point(20, 422);
            btnImport.Width = 280;
            btnImport.Height = 38;

            Button btnClose = CreateSecondaryButton("Close", () => dlg.Close());
            btnClose.Location = new Point(315, 422);
            btnClose.Width = 120;
            btnClose.Height = 38;

            dlg.Controls.AddRange(new Control[] { btnPickFile, btnDownload, pasteLbl, txtCsv, lblPreview, btnImport, btnClose });
            dlg.ShowDialog(this);
        }

        /// <summary>
        /// Splits one comma-separated line, honouring double quotes: commas inside quotes stay in
        /// the field, and a doubled quote inside quotes becomes one literal quote. For example, "He
        /// said ""hi""",x gives He said "hi" and x. Each field is trimmed.
        /// </summary>
        private static string[] ParseCsvLine(string line) {
            // An empty line gives zero fields. Any non-empty line gives at least one field.
            if (string.IsNullOrEmpty(line)) return new string[0];
            var result = new List<string>();
            StringBuilder sb = new StringBuilder();
            bool inQuotes = false;
            for (int i = 0; i < line.Length; i++) {
                char c = line[i];
                if (c == '"') {
                    // The doubled-quote case is checked before toggling. Skipping the second quote
                    // by moving i keeps it from closing the quoted section.
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"') { sb.Append(c); i++; }
                    else inQuotes = !inQuotes;
                } else if (c == ',' && !inQuotes) {
                    result.Add(sb.ToString().Trim());
                    sb.Clear();
                } else {
                    sb.Append(c);
                }
            }
            // The last field is always added, so a trailing comma gives an empty final field and
            // "a," gives two fields.
            result.Add(sb.ToString().Trim());
            return result.ToArray();
        }

        private void PrintOfficesDirectory() {
            // Printing stops with a notice when there is nothing to list, so no empty register is
            // previewed.
            if (Repository.DB.AttachedOffices == null || Repository.DB.AttachedOffices.Count == 0) { MessageBox.Show("No attached offices found to print.", "Notice", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            using PrintDocument pd = new PrintDocument();
            // PaperSize dimensions are in hundredths of an inch, so 827 by 1169 is roughly A4
            // (8.27 by 11.69 inches).
            pd.DefaultPageSettings.PaperSize = new PaperSize("A4", 827, 1169);
            pd.DefaultPageSettings.Margins = new Margins(40, 40, 40, 40);
            // The cursor holds the index of the next office to draw. The PrintPage handler
            // captures it and keeps it between calls for successive pages.
            int nextOffice = 0;
            // Resetting the cursor at the start of each print job lets a second run, such as
            // printing from the preview window after it has rendered, start again from the first
            // office.
            pd.BeginPrint += (s, ev) => nextOffice = 0;

            pd.PrintPage += (s, ev) => {
                Graphics g = ev.Graphics;
                int left = ev.MarginBounds.Left; int top = ev.MarginBounds.Top; int w = ev.MarginBounds.Width;
                using Font headFont = new Font("Times New Roman", 13f, FontStyle.Bold);
                using Font subFont = new Font("Times New Roman", 9.5f, FontStyle.Regular);
                using Font titleFont = new Font("Segoe UI", 11f, FontStyle.Bold);
                using Font cellFont = new Font("Segoe UI", 8.5f, FontStyle.Bold);
                using Font rowFont = new Font("Segoe UI", 8f, FontStyle.Regular);

                using StringFormat centerFormat = new StringFormat { Alignment = StringAlignment.Center };
                // The letterhead and column headings are drawn again at the top of every page
                // before any rows.
                g.DrawString("DEPARTMENT OF POSTS, INDIA", headFont, Brushes.Black, left + w / 2, top, centerFormat); top += 22;
                g.DrawString(Repository.DB.Settings.OfficeName + " • " + Repository.DB.Settings.Circle, subFont, Brushes.Black, left + w / 2, top, centerFormat); top += 20;
                g.DrawString("SUBORDINATE OFFICES REGISTER & ASSET JURISDICTION DIRECTORY", titleFont, Brushes.Black, left + w / 2, top, centerFormat); top += 24;
                g.DrawLine(Pens.Black, left, top, left + w, top); top += 10;

                int rowY = top;
                g.DrawString("Office Name", cellFont, Brushes.Black, left, rowY);
                g.DrawString("Type", cellFont, Brushes.Black, left + 240, rowY);
                g.DrawString("PIN", cellFont, Brushes.Black, left + 290, rowY);
                g.DrawString("SPM / In-Charge", cellFont, Brushes.Black, left + 350, rowY);
                g.DrawString("Mobile / Contact", cellFont, Brushes.Black, left + 500, rowY);
                g.DrawString("Assets", cellFont, Brushes.Black, left + 640, rowY);
                rowY += 20;
                g.DrawLine(Pens.Gray, left, rowY, left + w, rowY); rowY += 6;

                // Rows resume from the cursor, so page two starts at the first office that did not
                // fit on page one.
                for (int i = nextOffice; i < Repository.DB.AttachedOffices.Count; i++) {
                    AttachedOffice off = Repository.DB.AttachedOffices[i];
                    // Each row needs 20 units. When the next row would cross the bottom margin,
                    // its index is saved and another page is requested before it is drawn.
                    if (rowY + 20 > ev.MarginBounds.Bottom) { nextOffice = i; ev.HasMorePages = true; return; }
                    // The asset count is the number of history sheets whose SuppliedOffice equals
                    // this office's name, ignoring case. It is worked out again for each printed
                    // row.
                    int ownedCount = Repository.DB.HistorySheets.FindAll(h => !string.IsNullOrEmpty(h.SuppliedOffice) && h.SuppliedOffice.Equals(off.Name, StringComparison.OrdinalIgnoreCase)).Count;
                    g.DrawString(off.Name, rowFont, Brushes.Black, left, rowY);
                    g.DrawString(off.Type, rowFont, Brushes.Black, left + 240, rowY);
                    g.DrawString(off.Pincode, rowFont, Brushes.Black, left + 290, rowY);
                    g.DrawString(off.OfficerInCharge ?? "-", rowFont, Brushes.Black, left + 350, rowY);
                    g.DrawString(off.ContactPhone ?? "-", rowFont, Brushes.Black, left + 500, rowY);
                    g.DrawString(ownedCount.ToString() + " units", rowFont, Brushes.Black, left + 640, rowY);
                    rowY += 20;
                }

                // The footer needs 50 units. If there is not enough room, the cursor moves past
                // every office, so the next page prints only the headings and the footer.
                if (rowY + 50 > ev.MarginBounds.Bottom) { nextOffice = Repository.DB.AttachedOffices.Count; ev.HasMorePages = true; return; }
                rowY += 20; g.DrawLine(Pens.Black, left, rowY, left + w, rowY); rowY += 10;
                // HasMorePages keeps its default of false on this path, so the page carrying the
                // footer ends the job.
                g.DrawString("Total Subordinate Postal Units: " + Repository.DB.AttachedOffices.Count + "  •  Certified by: " + Repository.DB.Settings.UserName + " (" + Repository.DB.Settings.Designation + ")", subFont, Brushes.Black, left, rowY);
            };
            // The preview dialog drives the whole BeginPrint and PrintPage sequence to render the
            // pages.
            using (PrintPreviewDialog ppd = new PrintPreviewDialog()) { ppd.Document = pd; ppd.ShowDialog(this); }
        }
    }
}
