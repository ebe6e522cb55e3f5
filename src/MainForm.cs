/*
 * Partial MainForm members for grid CSV export, for building consistently styled buttons, grids
 * and dialogs, and for the stock inward dialog. That dialog validates input, raises the item's
 * stock, records a purchase order and one history sheet per serial in Repository.DB, saves, and
 * undoes those in-memory changes if the save fails. Main installs exception logging, calls
 * Repository.Initialize, runs the form, and stops LocalWebServer in its finally block.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

namespace TALDARIO.PostalInventory.Native
{
    public partial class MainForm : Form
    {
        // Exports a grid to a CSV file chosen in a Save dialog
        private void ExportGridToCSV(DataGridView grid, string filename)
        {
            // A null grid or a grid with no rows shows a message and no dialog.
            if (grid == null || grid.Rows.Count == 0)
            {
                MessageBox.Show("No data to export.");
                return;
            }

            using var sfd = new SaveFileDialog();
            sfd.Filter = "CSV Spreadsheet (*.csv)|*.csv";
            // Only the suggested file name; the user may change it.
            sfd.FileName = filename;

            if (sfd.ShowDialog() == DialogResult.OK)
            {
                var lines = new List<string>();
                var headers = new List<string>();
                foreach (DataGridViewColumn col in grid.Columns)
                    headers.Add("\"" + col.HeaderText + "\"");
                lines.Add(string.Join(",", headers.ToArray()));

                foreach (DataGridViewRow row in grid.Rows)
                {
                    // Skips the placeholder row for new entries.
                    if (row.IsNewRow) continue;
                    var cells = new List<string>();
                    // Every cell of the row is exported, hidden columns included, in the same
                    // index order as the headers. Embedded quotes are doubled and null becomes
                    // empty, e.g. 5" pipe is written as "5"" pipe".
                    foreach (DataGridViewCell cell in row.Cells)
                    {
                        cells.Add("\"" + (cell.Value ?? "").ToString().Replace("\"", "\"\"") + "\"");
                    }
                    lines.Add(string.Join(",", cells.ToArray()));
                }

                // Overwrites any existing file, using UTF-8 without a BOM; I/O errors propagate to
                // the caller.
                System.IO.File.WriteAllLines(sfd.FileName, lines.ToArray());
                MessageBox.Show("CSV file exported successfully to:\n" + sfd.FileName, "Export Successful", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        // Subscription Trial Check Helper
        private void PromptLicenseExpired()
        {
            // ShowTab runs after the user dismisses the message, switching to the licensing tab.
            MessageBox.Show("Evaluation Period Expired!\n\nYour 48-Hour Free Trial has concluded. Write operations (Add Stock, Issue Supply, Add Items) are locked.\n\nPlease navigate to 'License & Activation' to enter your commercial license key.", "License Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            ShowTab("licensing");
        }

        // Styled button constructors
        private Button CreatePrimaryButton(string text, Action onClick)
        {
            // onClick may be null because it is invoked with ?.; AutoSize together with the
            // padding lets the text set the width.
            var btn = new Button();
            btn.Text = text;
            btn.AutoSize = true;
            btn.Height = 34;
            btn.BackColor = Color.FromArgb(215, 25, 32); // TALDARIO Red
            btn.ForeColor = Color.White;
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 0;
            btn.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            btn.Cursor = Cursors.Hand;
            btn.Padding = new Padding(12, 0, 12, 0);
            btn.UseMnemonic = false; // Prevents '&' characters from acting as mnemonics
            btn.Click += (s, e) => onClick?.Invoke();
            return btn;
        }

        private Button CreateSecondaryButton(string text, Action onClick)
        {
            var btn = new Button();
            btn.Text = text;
            btn.AutoSize = true;
            btn.Height = 34;
            btn.BackColor = Color.White;
            btn.ForeColor = Color.FromArgb(15, 23, 42); // Slate 900
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225); // Slate 300
            btn.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            btn.Cursor = Cursors.Hand;
            btn.Padding = new Padding(12, 0, 12, 0);
            btn.UseMnemonic = false;
            // Unlike the primary button, this invokes onClick without a null check, so callers
            // must pass a handler.
            btn.Click += (s, e) => onClick();
            return btn;
        }

        // Styled DataGridView
        private DataGridView CreateStyledGrid()
        {
            // Read-only grid with no user add or delete, whole-row selection and columns filling
            // the width; the rows are 34 pixels high, like the buttons.
            return new DataGridView
            {
                Dock = DockStyle.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                GridColor = Color.FromArgb(241, 245, 249),
                RowHeadersVisible = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowTemplate = { Height = 34 },
                EnableHeadersVisualStyles = false,
                ColumnHeadersDefaultCellStyle = {
                    BackColor = Color.FromArgb(241, 245, 249),
                    ForeColor = Color.FromArgb(71, 85, 105),
                    Font = new Font("Segoe UI", 9.0f, FontStyle.Bold)
                },
                ColumnHeadersHeight = 36,
                DefaultCellStyle = {
                    SelectionBackColor = Color.FromArgb(254, 226, 226), // Red-50
                    SelectionForeColor = Color.FromArgb(153, 27, 27)  // Red-800
                }
            };
        }

        // Standard Modal Form Styling
        private Form CreateModalForm(string title, int width, int height)
        {
            // CenterParent takes effect when ShowDialog is given an owner, as the inward dialog
            // does.
            return new Form
            {
                Text = title,
                Size = new Size(width, height),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                BackColor = Color.FromArgb(248, 250, 252),
                Font = new Font("Segoe UI", 9.5f)
            };
        }

        // ADD STOCK INWARD MODAL
        private void ShowStockInwardModal()
        {
            // When the license allows no writes, the user is sent to the licensing tab instead of
            // the dialog.
            if (!Repository.DB.License.CanWrite())
            {
                PromptLicenseExpired();
                return;
            }

            // The using declaration disposes the dialog and its controls when the method returns
            // after ShowDialog.
            using var dlg = CreateModalForm("GeM Procurement - Stock Inward", 550, 400);
            var layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.Padding = new Padding(20);
            // Nine rows by two columns: labels in a fixed 140-pixel column and inputs in the
            // remaining width.
            layout.RowCount = 9;
            layout.ColumnCount = 2;
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // Purchase Date Picker
            layout.Controls.Add(new Label() { Text = "Purchase Date:", AutoSize = true, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            var dtp = new DateTimePicker() { Format = DateTimePickerFormat.Short, Width = 160, Value = DateTime.Now };
            layout.Controls.Add(dtp, 1, 0);

            // GeM Order No
            layout.Controls.Add(new Label() { Text = "GeM Order No:", AutoSize = true, TextAlign = ContentAlignment.MiddleLeft }, 0, 1);
            var gemPanel = new Panel();
            gemPanel.Height = 32;
            gemPanel.Dock = DockStyle.Top;
            var txtGem = new TextBox() { Width = 230, Left = 0, Top = 6 };
            gemPanel.Controls.Add(txtGem);
            layout.Controls.Add(gemPanel, 1, 1);

            // Invoice
            layout.Controls.Add(new Label() { Text = "Invoice No:", AutoSize = true, TextAlign = ContentAlignment.MiddleLeft }, 0, 2);
            var txtInv = new TextBox() { Width = 220 };
            layout.Controls.Add(txtInv, 1, 2);

            // Supplier
            layout.Controls.Add(new Label() { Text = "Supplier / Vendor:", AutoSize = true, TextAlign = ContentAlignment.MiddleLeft }, 0, 3);
            var supplPanel = new Panel();
            supplPanel.Height = 32;
            supplPanel.Dock = DockStyle.Top;
            var txtSupp = new TextBox() { Width = 230, Left = 0, Top = 6 };
            supplPanel.Controls.Add(txtSupp);
            layout.Controls.Add(supplPanel, 1, 3);

            // Item
            layout.Controls.Add(new Label() { Text = "Item Category:", AutoSize = true, TextAlign = ContentAlignment.MiddleLeft }, 0, 4);
            var cmbItem = new ComboBox() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
            // Items are added in Repository.DB.Items order, so SelectedIndex maps back to the same
            // list index in the submit handler.
            foreach (var it in Repository.DB.Items) cmbItem.Items.Add(it);
            cmbItem.DisplayMember = "Name";
            cmbItem.ValueMember = "Id";
            layout.Controls.Add(cmbItem, 1, 4);

            // Qty & Unit Cost
            layout.Controls.Add(new Label() { Text = "Quantity & Cost:", AutoSize = true, TextAlign = ContentAlignment.MiddleLeft }, 0, 5);
            var qtyPanel = new Panel();
            qtyPanel.Height = 32;
            qtyPanel.Dock = DockStyle.Top;
            // Quantity ranges from 1 to 1000 and starts at 10.
            var numQty = new NumericUpDown() { Minimum = 1, Maximum = 1000, Value = 10, Width = 80 };
            var lblCostPrefix = new Label() { Text = "@ ₹", AutoSize = true, Left = 85, Top = 6 };
            var txtCost = new TextBox() { Width = 80, Left = 105, Top = 4 };
            qtyPanel.Controls.Add(numQty);
            qtyPanel.Controls.Add(lblCostPrefix);
            qtyPanel.Controls.Add(txtCost);
            layout.Controls.Add(qtyPanel, 1, 5);

            // Warranty Months
            layout.Controls.Add(new Label() { Text = "Warranty (Months):", AutoSize = true, TextAlign = ContentAlignment.MiddleLeft }, 0, 6);
            // Warranty ranges from 0 to 120 months.
            var numWarranty = new NumericUpDown() { Minimum = 0, Maximum = 120, Value = 12, Width = 80 };
            layout.Controls.Add(numWarranty, 1, 6);

            // Serial Numbers
            layout.Controls.Add(new Label() { Text = "Serial No(s) (Comma separated):", AutoSize = true, TextAlign = ContentAlignment.MiddleLeft }, 0, 7);
            var txtSerials = new TextBox() { Width = 280, Height = 60, Multiline = true, Text = "" };
            layout.Controls.Add(txtSerials, 1, 7);

            // Save button
            var buttonRow = new FlowLayoutPanel() { AutoSize = true, Anchor = AnchorStyles.Right | AnchorStyles.Bottom, Padding = new Padding(0, 10, 0, 0) };
            var btnSubmit = CreatePrimaryButton("Submit GeM Inward", () => {
                // With no item selected, the click does nothing and shows no message.
                if (cmbItem.SelectedIndex < 0) return;
                var item = Repository.DB.Items[cmbItem.SelectedIndex];
                int qty = (int)numQty.Value;
                decimal cost;
                // Parsed with the current culture's number format; a failure keeps the dialog
                // open.
                if (!decimal.TryParse(txtCost.Text, out cost)) { MessageBox.Show("Please enter a valid unit cost.", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

                var serials = new List<string>();
                // Splits on CR, LF and commas, then trims and drops empty entries. Example: "A1,
                // A2\r\nA3" yields A1, A2 and A3.
                var rawSerials = txtSerials.Text.Split(new[] { '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var s in rawSerials)
                {
                    var trimmed = s.Trim();
                    if (!string.IsNullOrEmpty(trimmed)) serials.Add(trimmed);
                }

                // Serials are optional, but if any are given their count must equal the quantity:
                // 3 with 2 serials is rejected, and 3 with none is accepted.
                if (serials.Count > 0 && serials.Count != qty)
                {
                    MessageBox.Show(string.Format("Serial Count Mismatch: You specified quantity {0}, but entered {1} serial numbers. Please enter either exactly {0} serial numbers or leave empty.", qty, serials.Count), "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Increment catalog item stock
                item.Stock += qty;

                // Add PurchaseOrder
                var po = new PurchaseOrder
                {
                    Id = "pur-" + DateTime.UtcNow.Ticks,
                    PurchaseDate = dtp.Value.ToString("yyyy-MM-dd"),
                    GemOrderNo = txtGem.Text.Trim(),
                    InvoiceNo = txtInv.Text.Trim(),
                    Supplier = txtSupp.Text.Trim(),
                    InvoiceAmount = cost * qty,
                    ItemId = item.Id,
                    ItemName = item.Name,
                    Quantity = qty,
                    UnitCost = cost,
                    WarrantyMonths = (int)numWarranty.Value,
                    SerialNumbers = serials
                };
                // Inserted at index 0 so the list stays newest first. The Id uses UTC ticks, and
                // InvoiceAmount is cost times quantity, e.g. 3 at 250.50 gives 751.50.
                Repository.DB.Purchases.Insert(0, po);

                // Add serialized history sheets per serial
                if (serials.Count > 0)
                {
                    foreach (var sn in serials)
                    {
                        // Each sheet also goes in at index 0, so the new sheets occupy indices 0
                        // to serials.Count - 1, which the rollback below relies on.
                        Repository.DB.HistorySheets.Insert(0, ProductHistorySheet.InStock(sn, item, po));
                    }
                }

                // If the save fails, the in-memory changes are undone: stock, the purchase order
                // and the first serials.Count history sheets. The exception is then rethrown and
                // the dialog stays open.
                try { Repository.SaveDatabase(); }
                catch { item.Stock -= qty; Repository.DB.Purchases.Remove(po); Repository.DB.HistorySheets.RemoveRange(0, serials.Count); throw; }
                // Reports the stock value after the increment, then closes the dialog.
                MessageBox.Show(string.Format("Stock inward completed successfully!\nAdded {0} {1} to \"{2}\". Current Stock: {3}", qty, item.Unit, item.Name, item.Stock), "Stock Inward Recorded", MessageBoxButtons.OK, MessageBoxIcon.Information);
                dlg.Close();
            });
            buttonRow.Controls.Add(btnSubmit);
            layout.Controls.Add(buttonRow, 1, 8);

            dlg.Controls.Add(layout);
            // Making MainForm the owner centers the dialog over it; the call blocks until the
            // dialog closes.
            dlg.ShowDialog(this);
        }

        /// <summary>
        /// WinForms and its common dialogs need an STA thread. Order: exception handlers, visual
        /// styles, Repository.Initialize, then the message loop. The finally block stops the web
        /// server whether startup succeeded or failed.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            try
            {
                // Routes UI-thread exceptions to Application.ThreadException instead of ending the
                // process; this must be called before any window is created.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                // Exceptions on non-UI threads are only appended to startup_error.log; a failure
                // to write the log is ignored.
                AppDomain.CurrentDomain.UnhandledException += (s, e) => {
                    try { System.IO.File.AppendAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "startup_error.log"), DateTime.Now.ToString() + " Unhandled: " + (e.ExceptionObject != null ? e.ExceptionObject.ToString() : "null") + "\r\n"); } catch { }
                };
                // UI-thread exceptions, such as the rethrown save failure, are logged and shown,
                // and the application keeps running.
                Application.ThreadException += (s, e) => {
                    try { System.IO.File.AppendAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "startup_error.log"), DateTime.Now.ToString() + " ThreadException: " + (e.Exception != null ? e.Exception.ToString() : "null") + "\r\n"); } catch { }
                    MessageBox.Show("The action could not be completed:\n" + (e.Exception != null ? e.Exception.Message : "Unknown error") + "\n\nDetails were written to startup_error.log.", "TALDARIO Postal Inventory Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                };

                Application.EnableVisualStyles();
                // Must be called before the first window is created.
                Application.SetCompatibleTextRenderingDefault(false);

                // Initialize database and load configuration
                Repository.Initialize();

                // Launch the main dashboard window
                Application.Run(new MainForm());
            }
            catch (Exception ex)
            {
                // Exceptions from Initialize, or any that escape Run, are logged with a "Startup:"
                // prefix and then shown along with their stack trace.
                try
                {
                    string logPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "startup_error.log");
                    System.IO.File.AppendAllText(logPath, DateTime.Now.ToString() + " Startup: " + ex.ToString() + "\r\n");
                }
                catch { }
                MessageBox.Show("Startup Error:\n" + ex.Message + "\n\n" + ex.StackTrace, "TALDARIO Postal Inventory Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Stop swallows its own errors, so this is harmless when the server was never
                // started.
                LocalWebServer.Stop();
            }
        }
    }
}
