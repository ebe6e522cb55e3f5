/*
 * Builds the store screens of the main form: category and item masters, the purchase register, the
 * stock ledger, the supply dispatch log and the attached offices directory. Each Render method
 * follows the same path: create the action buttons, pass them to CreateViewHeader, build a grid
 * with CreateStyledGrid and store it in a form field, fill its rows from the Repository.DB lists,
 * wire its events, then hand header and grid card to SetupView. The offices view is the exception
 * and assembles its own panel into pnlContent. In the category, item and office grids, each row's
 * Tag holds its domain object, so the click handlers open dialogs for the exact record without
 * searching for it again.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TALDARIO.PostalInventory.Native
{
    public partial class MainForm : Form
    {
        // ==========================================
        // MASTER DATA: Categories
        // ==========================================
        private void RenderCategoriesView()
        {
            // Add passes null instead of an existing category, while Edit and Delete first ask
            // GetSelectedCategory and show a notice when it returns nothing.
            var btnAdd = CreatePrimaryButton("➕ Add Category", () => OpenCategoryDialog(null));
            var btnEdit = CreateSecondaryButton("✏️ Edit Selected", () => {
                var cat = GetSelectedCategory();
                if (cat != null) OpenCategoryDialog(cat);
                else MessageBox.Show("Please select a category from the table to edit.", "Select Category", MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
            var btnDelete = CreateSecondaryButton("🗑️ Delete Selected", () => {
                var cat = GetSelectedCategory();
                if (cat != null) DeleteCategory(cat);
                else MessageBox.Show("Please select a category from the table to delete.", "Select Category", MessageBoxButtons.OK, MessageBoxIcon.Information);
            });

            var header = CreateViewHeader("📁 Category Master", "Manage inventory classifications for hardware, consumables, and counter equipment.", btnAdd, btnEdit, btnDelete);

            // The grid is stored in the gridCategories field, not a local, so members outside this
            // method can reach the grid built by the latest render. Columns are added with names
            // so that Columns["Action"] and the FillWeight lines below can look them up.
            gridCategories = CreateStyledGrid();
            gridCategories.Columns.Add("Code", "Category Code");
            gridCategories.Columns.Add("Name", "Category Name");
            gridCategories.Columns.Add("Desc", "Description");
            gridCategories.Columns.Add("Status", "Status");

            // UseColumnTextForButtonValue makes every row show the same "✏️ Edit" caption. That is
            // why the rows added below supply only four values and leave the button cell empty.
            var btnCol = new DataGridViewButtonColumn();
            btnCol.Name = "Action";
            btnCol.HeaderText = "Action";
            btnCol.Text = "✏️ Edit";
            btnCol.UseColumnTextForButtonValue = true;
            btnCol.FlatStyle = FlatStyle.Flat;
            btnCol.DefaultCellStyle.ForeColor = Color.FromArgb(215, 25, 32);
            btnCol.DefaultCellStyle.SelectionForeColor = Color.FromArgb(215, 25, 32);
            btnCol.DefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            gridCategories.Columns.Add(btnCol);

            // FillWeight values are relative, not percentages. Here they add up to 100
            // (16+28+36+10+10), so Desc gets 36 of every 100 units of width.
            gridCategories.Columns["Code"].FillWeight = 16f;
            gridCategories.Columns["Name"].FillWeight = 28f;
            gridCategories.Columns["Desc"].FillWeight = 36f;
            gridCategories.Columns["Status"].FillWeight = 10f;
            gridCategories.Columns["Action"].FillWeight = 10f;

            foreach (var cat in Repository.DB.Categories)
            {
                // Rows.Add returns the new row's index. That index is used to attach the Category
                // object to the row, and the handlers below read it back with an "as Category"
                // cast.
                int idx = gridCategories.Rows.Add(cat.Code, cat.Name, cat.Description, cat.Active ? "Active" : "Inactive");
                gridCategories.Rows[idx].Tag = cat;
            }

            gridCategories.CellClick += (s, e) => {
                // RowIndex is -1 for a click on the column header, so the first test keeps header
                // clicks out. The column test means only clicks on the Edit button open the
                // dialog; clicks in other cells just select the row.
                if (e.RowIndex >= 0 && e.ColumnIndex == gridCategories.Columns["Action"].Index)
                {
                    var cat = gridCategories.Rows[e.RowIndex].Tag as Category;
                    if (cat != null) OpenCategoryDialog(cat);
                }
            };

            gridCategories.CellDoubleClick += (s, e) => {
                // A double-click on any data cell opens the editor, whichever column it lands in.
                if (e.RowIndex >= 0)
                {
                    var cat = gridCategories.Rows[e.RowIndex].Tag as Category;
                    if (cat != null) OpenCategoryDialog(cat);
                }
            };

            // Context Menu for Categories
            var ctxMenu = new ContextMenuStrip();
            // The context menu works on whatever GetSelectedCategory returns. When that is null it
            // does nothing, with no notice like the one the header buttons show.
            ctxMenu.Items.Add("✏️ Edit Category", null, (s, e) => {
                var cat = GetSelectedCategory();
                if (cat != null) OpenCategoryDialog(cat);
            });
            ctxMenu.Items.Add("🗑️ Delete Category", null, (s, e) => {
                var cat = GetSelectedCategory();
                if (cat != null) DeleteCategory(cat);
            });
            gridCategories.ContextMenuStrip = ctxMenu;

            // The grid is wrapped in a card, and SetupView receives the header and the card as the
            // complete view.
            var card = CreateGridCard(gridCategories);
            SetupView(header, card);
        }

        // ==========================================
        // MASTER DATA: Item Stock Master
        // ==========================================
        private void RenderItemsView()
        {
            // Mirrors the category view: null starts a new item, and Edit and Delete need a
            // selected row or show a notice.
            var btnAdd = CreatePrimaryButton("➕ Add New Item", () => OpenItemDialog(null));
            var btnEdit = CreateSecondaryButton("✏️ Edit Selected", () => {
                var item = GetSelectedItem();
                if (item != null) OpenItemDialog(item);
                else MessageBox.Show("Please select an item from the table to edit.", "Select Item", MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
            var btnDelete = CreateSecondaryButton("🗑️ Delete Selected", () => {
                var item = GetSelectedItem();
                if (item != null) DeleteItem(item);
                else MessageBox.Show("Please select an item from the table to delete.", "Select Item", MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
            var header = CreateViewHeader("📦 Store Item Master", "All registered postal articles, hardware devices, and reorder threshold levels.", btnAdd, btnEdit, btnDelete);

            gridItems = CreateStyledGrid();
            gridItems.Columns.Add("Name", "Item Name");
            gridItems.Columns.Add("Category", "Category");
            gridItems.Columns.Add("MakeModel", "Make / Model");
            gridItems.Columns.Add("Unit", "Unit");
            gridItems.Columns.Add("Stock", "In-Store Stock");
            gridItems.Columns.Add("Reorder", "Reorder Level");

            var btnCol = new DataGridViewButtonColumn();
            btnCol.Name = "Action";
            btnCol.HeaderText = "Action";
            btnCol.Text = "✏️ Edit";
            btnCol.UseColumnTextForButtonValue = true;
            btnCol.FlatStyle = FlatStyle.Flat;
            btnCol.DefaultCellStyle.ForeColor = Color.FromArgb(215, 25, 32);
            btnCol.DefaultCellStyle.SelectionForeColor = Color.FromArgb(215, 25, 32);
            btnCol.DefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            gridItems.Columns.Add(btnCol);

            // These weights add up to 110, not 100, so each column's share is its weight over 110;
            // Name, for example, gets 28/110, about 25 percent.
            gridItems.Columns["Name"].FillWeight = 28f;
            gridItems.Columns["Category"].FillWeight = 20f;
            gridItems.Columns["MakeModel"].FillWeight = 22f;
            gridItems.Columns["Unit"].FillWeight = 8f;
            gridItems.Columns["Stock"].FillWeight = 11f;
            gridItems.Columns["Reorder"].FillWeight = 11f;
            gridItems.Columns["Action"].FillWeight = 10f;

            foreach (var item in Repository.DB.Items)
            {
                // The category is found with a linear Find for every item. An item whose
                // CategoryId matches no category shows "Uncategorized".
                var cat = Repository.DB.Categories.Find(c => c.Id == item.CategoryId);
                string catName = cat != null ? cat.Name : "Uncategorized";
                // Make and Model are joined with a single space, so Make "M" and Model "100" give
                // "M 100". Stock and ReorderLevel go into the grid as their raw values.
                int idx = gridItems.Rows.Add(item.Name, catName, item.Make + " " + item.Model, item.Unit, item.Stock, item.ReorderLevel);
                gridItems.Rows[idx].Tag = item;
            }

            // Same rules as the category grid: header clicks (RowIndex -1) are skipped, and only
            // the Action column opens the item dialog through the ItemMaster stored in Tag.
            gridItems.CellClick += (s, e) => {
                if (e.RowIndex >= 0 && e.ColumnIndex == gridItems.Columns["Action"].Index)
                {
                    var item = gridItems.Rows[e.RowIndex].Tag as ItemMaster;
                    if (item != null) OpenItemDialog(item);
                }
            };

            // A double-click on any data cell opens the item editor.
            gridItems.CellDoubleClick += (s, e) => {
                if (e.RowIndex >= 0)
                {
                    var item = gridItems.Rows[e.RowIndex].Tag as ItemMaster;
                    if (item != null) OpenItemDialog(item);
                }
            };

            // Context Menu for Items
            var ctxMenu = new ContextMenuStrip();
            // Like the category menu, these entries do nothing when GetSelectedItem returns null.
            ctxMenu.Items.Add("✏️ Edit Item", null, (s, e) => {
                var item = GetSelectedItem();
                if (item != null) OpenItemDialog(item);
            });
            ctxMenu.Items.Add("🗑️ Delete Item", null, (s, e) => {
                var item = GetSelectedItem();
                if (item != null) DeleteItem(item);
            });
            gridItems.ContextMenuStrip = ctxMenu;

            var card = CreateGridCard(gridItems);
            SetupView(header, card);
        }

        // ==========================================
        // STORE INWARDS: GeM Purchase Register
        // ==========================================
        private void RenderPurchasesView()
        {
            // The purchase register can only add records. Its rows carry no Tag and it has no
            // click handlers, so existing purchases cannot be edited from here.
            var btnAdd = CreatePrimaryButton("🛒 Record GeM Purchase", () => OpenAddPurchaseDialog());
            var header = CreateViewHeader("🛒 GeM Procurement Register", "Government e-Marketplace purchase inward records and serial number allocations.", btnAdd);

            gridPurchases = CreateStyledGrid();
            gridPurchases.Columns.Add("Date", "Purchase Date");
            gridPurchases.Columns.Add("GemOrder", "GeM Order Number");
            gridPurchases.Columns.Add("Supplier", "Supplier / Vendor");
            gridPurchases.Columns.Add("Invoice", "Invoice No");
            gridPurchases.Columns.Add("Item", "Item Procured");
            gridPurchases.Columns.Add("Qty", "Qty");
            gridPurchases.Columns.Add("Amount", "Total Amount (₹)");

            // Weights add up to 105. Qty, at 7, gets about 7 percent of the width.
            gridPurchases.Columns["Date"].FillWeight = 12f;
            gridPurchases.Columns["GemOrder"].FillWeight = 18f;
            gridPurchases.Columns["Supplier"].FillWeight = 22f;
            gridPurchases.Columns["Invoice"].FillWeight = 14f;
            gridPurchases.Columns["Item"].FillWeight = 20f;
            gridPurchases.Columns["Qty"].FillWeight = 7f;
            gridPurchases.Columns["Amount"].FillWeight = 12f;

            foreach (var p in Repository.DB.Purchases)
            {
                // The amount is formatted "N0": group separators, no decimals, rounded. 12345.6
                // becomes "₹12,346" under a culture that groups with commas. The result is stored
                // as text, so the column holds strings, not numbers.
                gridPurchases.Rows.Add(p.PurchaseDate, p.GemOrderNo, p.Supplier, p.InvoiceNo, p.ItemName, p.Quantity, "₹" + p.InvoiceAmount.ToString("N0"));
            }

            var card = CreateGridCard(gridPurchases);
            SetupView(header, card);
        }

        // ==========================================
        // STOCK LEDGER: In-Store Balances
        // ==========================================
        private void RenderStockLedgerView()
        {
            // The lambda reads the gridStock field when the button is clicked, not when it is
            // created. The export therefore uses the grid assigned a few lines below, even though
            // that grid does not exist yet at this point.
            var btnExport = CreateSecondaryButton("📥 Export CSV", () => ExportGridToCSV(gridStock, "Postal_Stock_Ledger.csv"));
            var header = CreateViewHeader("📑 Stock Movement Ledger", "Current in-store balance and statutory inventory health for all postal articles.", btnExport);

            gridStock = CreateStyledGrid();
            gridStock.Columns.Add("Name", "Item Description");
            gridStock.Columns.Add("Category", "Category");
            gridStock.Columns.Add("Unit", "Unit");
            gridStock.Columns.Add("Balance", "Current Stock Balance");
            gridStock.Columns.Add("Reorder", "Reorder Level");
            gridStock.Columns.Add("Status", "Inventory Health");

            gridStock.Columns["Name"].FillWeight = 32f;
            gridStock.Columns["Category"].FillWeight = 18f;
            gridStock.Columns["Unit"].FillWeight = 10f;
            gridStock.Columns["Balance"].FillWeight = 14f;
            gridStock.Columns["Reorder"].FillWeight = 12f;
            gridStock.Columns["Status"].FillWeight = 14f;

            foreach (var i in Repository.DB.Items)
            {
                var cat = Repository.DB.Categories.Find(c => c.Id == i.CategoryId);
                // An item with no matching category shows "General" here, where the item master
                // shows "Uncategorized".
                string catName = cat != null ? cat.Name : "General";
                // An item is "Healthy" only when Stock is strictly above ReorderLevel. With Stock
                // 5 and Reorder 5 it is "⚠️ Low Stock"; with Stock 0, or any value at or below 0,
                // it is "❌ Out of Stock", even when ReorderLevel is also 0.
                string healthStatus = i.Stock > i.ReorderLevel ? "Healthy" : (i.Stock > 0 ? "⚠️ Low Stock" : "❌ Out of Stock");
                gridStock.Rows.Add(i.Name, catName, i.Unit, i.Stock, i.ReorderLevel, healthStatus);
            }

            var card = CreateGridCard(gridStock);
            SetupView(header, card);
        }

        // ==========================================
        // SUPPLIES DISPATCHED: Outward to Offices
        // ==========================================
        private void RenderSupplyView()
        {
            // Like purchases, this view can only add. Rows carry no Tag and no edit handlers are
            // attached.
            var btnAdd = CreatePrimaryButton("🚚 Issue Supply to Office", () => OpenIssueSupplyDialog());
            var header = CreateViewHeader("🚚 Office Supplies & Dispatches", "Record and sanction store equipment dispatched to Head and Sub Post Offices.", btnAdd);

            gridSupplies = CreateStyledGrid();
            gridSupplies.Columns.Add("Date", "Date of Supply");
            gridSupplies.Columns.Add("LetterNo", "Letter / Sanction Ref");
            gridSupplies.Columns.Add("Office", "Receiving Post Office");
            gridSupplies.Columns.Add("Item", "Item Supplied");
            gridSupplies.Columns.Add("Qty", "Qty");
            gridSupplies.Columns.Add("Serials", "Serial Numbers Allotted");

            gridSupplies.Columns["Date"].FillWeight = 12f;
            gridSupplies.Columns["LetterNo"].FillWeight = 18f;
            gridSupplies.Columns["Office"].FillWeight = 26f;
            gridSupplies.Columns["Item"].FillWeight = 24f;
            gridSupplies.Columns["Qty"].FillWeight = 8f;
            gridSupplies.Columns["Serials"].FillWeight = 20f;

            foreach (var sp in Repository.DB.Supplies)
            {
                // The serial numbers are joined into a single cell: ["A1", "A2"] shows as "A1,
                // A2", and an empty list leaves the cell blank.
                gridSupplies.Rows.Add(sp.DispatchDate, sp.LetterNumber, sp.TargetOffice, sp.ItemName, sp.Quantity, string.Join(", ", sp.SerialNumbers.ToArray()));
            }

            var card = CreateGridCard(gridSupplies);
            SetupView(header, card);
        }

        // ==========================================
        // ATTACHED OFFICES / SUB-OFFICES MASTER
        // ==========================================
        private void RenderAttachedOfficesView()
        {
            var btnAdd = CreatePrimaryButton("➕ Add Sub-Office", () => OpenOfficeDialog(null));
            var btnUpload = CreateSecondaryButton("📤 Upload Offices CSV", () => OpenUploadOfficesDialog());
            var btnPrint = CreateSecondaryButton("🖨️ Print Offices Directory", () => PrintOfficesDirectory());
            // As with the stock export, the lambda reads gridOffices when clicked, so it exports
            // the grid created further down, with whatever filter the search box has applied.
            var btnExport = CreateSecondaryButton("📥 Export CSV", () => ExportGridToCSV(gridOffices, "Attached_Post_Offices.csv"));
            var header = CreateViewHeader("🏛️ Sub-Offices / Attached Offices Directory", "Maintain and track all Sub Post Offices (SO), Branch Post Offices (BO), and Town Sub Offices under this office jurisdiction.", btnAdd, btnUpload, btnPrint, btnExport);

            // Stats Row
            var statsPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 85,
                BackColor = Color.White,
                Padding = new Padding(12),
                Margin = new Padding(0, 0, 0, 12)
            };

            // The counts are computed once, when the view renders. Searching or deleting through
            // the footer refills only the grid, so the KPI cards keep these numbers until the view
            // is rendered again. Type is compared case-sensitively with "SO" and "BO"; offices of
            // any other type count only in the total.
            int totalOffices = Repository.DB.AttachedOffices.Count;
            int soCount = Repository.DB.AttachedOffices.FindAll(o => o.Type == "SO").Count;
            int boCount = Repository.DB.AttachedOffices.FindAll(o => o.Type == "BO").Count;
            int activeCount = Repository.DB.AttachedOffices.FindAll(o => o.Active).Count;

            // Four equal 25 percent columns hold one KPI card each, placed at columns 0 to 3 of
            // row 0.
            var statsLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4 };
            statsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            statsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            statsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            statsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));

            // The subtitle of the first card names the office from
            // Repository.DB.Settings.OfficeName.
            statsLayout.Controls.Add(CreateKpiCard("TOTAL ATTACHED OFFICES", totalOffices.ToString(), "Under " + Repository.DB.Settings.OfficeName, Color.FromArgb(215, 25, 32)), 0, 0);
            statsLayout.Controls.Add(CreateKpiCard("SUB POST OFFICES (SO)", soCount.ToString(), "Operational Counter / Delivery", Color.FromArgb(59, 130, 246)), 1, 0);
            statsLayout.Controls.Add(CreateKpiCard("BRANCH POST OFFICES (BO)", boCount.ToString(), "Rural / Gram Dak Sevak Units", Color.FromArgb(16, 185, 129)), 2, 0);
            statsLayout.Controls.Add(CreateKpiCard("ACTIVE UNITS", activeCount.ToString(), "In Active Postal Service", Color.FromArgb(139, 92, 246)), 3, 0);
            statsPanel.Controls.Add(statsLayout);

            // Search box panel
            var searchPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 44,
                BackColor = Color.White,
                Padding = new Padding(14, 8, 14, 8),
                Margin = new Padding(0, 0, 0, 10)
            };

            var lblSearch = new Label { Text = "🔍 Search Sub-Offices / PIN / In-Charge:", Location = new Point(14, 12), AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            // The text box is placed by fixed pixel positions: it starts at x 275 so that it sits
            // to the right of the bold label, which starts at x 14.
            var txtSearch = new TextBox { Location = new Point(275, 10), Size = new Size(340, 24), Font = new Font("Segoe UI", 9f) };
            searchPanel.Controls.AddRange(new Control[] { lblSearch, txtSearch });

            gridOffices = CreateStyledGrid();
            gridOffices.Columns.Add("Name", "Post Office Name");
            gridOffices.Columns.Add("Type", "Category");
            gridOffices.Columns.Add("Pincode", "PIN Code");
            gridOffices.Columns.Add("InCharge", "SPM / In-Charge Officer");
            gridOffices.Columns.Add("Mobile", "Mobile Number");
            gridOffices.Columns.Add("Email", "Official Email");
            gridOffices.Columns.Add("Assets", "Allotted Assets");
            gridOffices.Columns.Add("Status", "Status");

            // Weights add up to 116, so Name's 26 comes to about 22 percent of the width.
            gridOffices.Columns["Name"].FillWeight = 26f;
            gridOffices.Columns["Type"].FillWeight = 8f;
            gridOffices.Columns["Pincode"].FillWeight = 10f;
            gridOffices.Columns["InCharge"].FillWeight = 18f;
            gridOffices.Columns["Mobile"].FillWeight = 14f;
            gridOffices.Columns["Email"].FillWeight = 18f;
            gridOffices.Columns["Assets"].FillWeight = 12f;
            gridOffices.Columns["Status"].FillWeight = 10f;

            // Each call clears the grid and rebuilds it from the full office list. It is used for
            // the first fill, for every search keystroke and after a delete.
            Action<string> populate = (q) => {
                gridOffices.Rows.Clear();
                // The query is made safe before use: null becomes "", then it is trimmed and
                // lowercased. An input of " So " becomes "so". An empty result skips the filter
                // below and lists every office.
                q = (q ?? "").Trim().ToLower();
                foreach (var off in Repository.DB.AttachedOffices)
                {
                    if (!string.IsNullOrEmpty(q))
                    {
                        // An office stays when any of four fields contains the query. Name,
                        // OfficerInCharge and Type are lowercased to match the lowercased query;
                        // Pincode is compared as stored. Null fields are skipped, not matched. For
                        // example, "so" keeps every office of Type "SO" plus any whose name
                        // contains "so".
                        if (!((off.Name != null && off.Name.ToLower().Contains(q)) ||
                              (off.Pincode != null && off.Pincode.Contains(q)) ||
                              (off.OfficerInCharge != null && off.OfficerInCharge.ToLower().Contains(q)) ||
                              (off.Type != null && off.Type.ToLower().Contains(q))))
                            continue;
                    }

                    // Allotted assets are history sheets whose SuppliedOffice equals this office's
                    // name, ignoring case. The link is by name text, not by id: sheets naming
                    // "North SO" and "north so" both count toward office "North SO", giving "2
                    // items". The full HistorySheets list is scanned once for each listed office.
                    int allottedCount = Repository.DB.HistorySheets.FindAll(h => !string.IsNullOrEmpty(h.SuppliedOffice)
                        && h.SuppliedOffice.Equals(off.Name, StringComparison.OrdinalIgnoreCase)).Count;

                    // Designation is added in parentheses only when it is non-empty: officer "A"
                    // with designation "SPM" shows "A (SPM)". Inactive offices show "Closed", not
                    // "Inactive" as in the category grid.
                    int rowIdx = gridOffices.Rows.Add(
                        off.Name,
                        off.Type,
                        off.Pincode,
                        off.OfficerInCharge + (string.IsNullOrEmpty(off.Designation) ? "" : " (" + off.Designation + ")"),
                        off.ContactPhone,
                        off.ContactEmail,
                        allottedCount.ToString() + " items",
                        off.Active ? "Active" : "Closed"
                    );
                    // The Tag lets the double-click handler and the footer buttons get the
                    // AttachedOffice back from CurrentRow.
                    gridOffices.Rows[rowIdx].Tag = off;
                }
            };

            // The grid is fully refiltered on every change to the text, including each keystroke.
            txtSearch.TextChanged += (s, e) => populate(txtSearch.Text);
            // The initial fill uses an empty query, so every office is listed on first render.
            populate("");

            // This handles the grid control's DoubleClick, not CellDoubleClick, and uses
            // CurrentRow. So a double-click anywhere on the grid opens whichever row is current,
            // if one exists.
            gridOffices.DoubleClick += (s, e) => {
                if (gridOffices.CurrentRow != null && gridOffices.CurrentRow.Tag is AttachedOffice off)
                {
                    OpenOfficeDialog(off);
                }
            };

            // Bottom action buttons
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 44, BackColor = Color.White, Padding = new Padding(14, 6, 14, 6) };
            // CurrentRow is null when the grid is empty, for example when a search matches
            // nothing. The pattern match then fails and the notice is shown.
            var btnEdit = CreatePrimaryButton("✏️ Edit Selected Office", () => {
                if (gridOffices.CurrentRow != null && gridOffices.CurrentRow.Tag is AttachedOffice off)
                {
                    OpenOfficeDialog(off);
                }
                else
                {
                    MessageBox.Show("Please select an office row first.", "Notice", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            });
            // 32 is the footer's height of 44 minus its 6-pixel top and bottom padding, so the
            // button fits the footer exactly.
            btnEdit.Height = 32;

            var btnDelete = CreateSecondaryButton("🗑️ Delete Office", () => {
                // With no current row, Delete does nothing and shows no notice, unlike Edit.
                if (gridOffices.CurrentRow != null && gridOffices.CurrentRow.Tag is AttachedOffice off)
                {
                    if (MessageBox.Show("Are you sure you want to delete subordinate office '" + off.Name + "'?", "Confirm Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        // The office is removed first, so the name sync and the save that follow
                        // work from the list without it. populate then runs with the current
                        // search text, so the active filter stays in place after the delete.
                        Repository.DB.AttachedOffices.Remove(off);
                        Repository.SyncOfficeNamesList();
                        Repository.SaveDatabase();
                        populate(txtSearch.Text);
                    }
                }
            });
            btnDelete.Height = 32;

            footer.Controls.AddRange(new Control[] { btnEdit, btnDelete });
            // Both buttons are added first, then Delete is moved 12 pixels to the right of Edit's
            // right edge so they do not overlap.
            btnDelete.Left = btnEdit.Right + 12;

            var card = CreateGridCard(gridOffices);
            // The footer is added inside the card, not to the outer panel, so it stays beneath the
            // grid within the card.
            card.Controls.Add(footer);

            // WinForms lays out docking from the last-added control back to the first. Adding the
            // card first and the header last makes the top-docked panels stack in order, with the
            // stats panel above the search panel, and leaves the card to be laid out last into the
            // remaining space.
            var content = new Panel { Dock = DockStyle.Fill };
            content.Controls.Add(card);
            content.Controls.Add(searchPanel);
            content.Controls.Add(statsPanel);
            content.Controls.Add(header);

            // Unlike the other views, this one does not call SetupView and adds its assembled
            // panel directly to pnlContent.
            pnlContent.Controls.Add(content);
        }
    }
}
