/*
 * Builds the modal dialogs that add, edit and delete catalog categories and items, and that record
 * a purchase as inward stock, all working on the shared Repository.DB collections. Each write path
 * first asks Repository.IsWriteAllowed and stops with PromptLicenseExpired when it is false. Input
 * is checked inside the save callback. Then the in-memory lists are changed,
 * Repository.SaveDatabase is called, the dialog closes and ShowTab switches to the matching tab.
 * The item dialogs map combo positions straight to list positions, so each combo is filled in the
 * same order as its underlying list. A purchase changes four collections at once and undoes those
 * changes if saving throws.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;

namespace TALDARIO.PostalInventory.Native
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Places a bold caption at (x, y) and a text box 20 pixels below it on the given panel,
        /// then returns the box so the caller can read its text later. UseMnemonic is off, so an
        /// ampersand in the caption shows literally instead of marking an access key.
        /// </summary>
        private TextBox AddProfileInput(Panel pnl, string labelText, string val, int x, int y, int width)
        {
            Label lbl = new Label { Text = labelText, Location = new Point(x, y), AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = Color.FromArgb(30, 41, 59), UseMnemonic = false };
            TextBox txt = new TextBox { Text = val, Location = new Point(x, y + 20), Size = new Size(width, 26), Font = new Font("Segoe UI", 9.5F) };
            pnl.Controls.Add(lbl);
            pnl.Controls.Add(txt);
            return txt;
        }

        /// <summary>
        /// Passing null puts OpenCategoryDialog into add mode.
        /// </summary>
        private void OpenAddCategoryDialog() { OpenCategoryDialog(null); }

        /// <summary>
        /// Serves both add and edit. A non-null category is edited in place, so its fields change
        /// only when Save is pressed and validation passes; null creates a new one. Null string
        /// fields show as empty text, and a new category starts Active.
        /// </summary>
        private void OpenCategoryDialog(Category existing)
        {
            if (!Repository.IsWriteAllowed()) { PromptLicenseExpired(); return; }
            bool isEdit = (existing != null);

            using Form dlg = CreateModalForm(isEdit ? "Edit Category: " + existing.Name : "Add Category", 450, 310);

            TextBox txtCode = new TextBox { Location = new Point(140, 24), Size = new Size(260, 24), Text = isEdit ? (existing.Code ?? "") : "" };
            TextBox txtName = new TextBox { Location = new Point(140, 60), Size = new Size(260, 24), Text = isEdit ? (existing.Name ?? "") : "" };
            TextBox txtDesc = new TextBox { Location = new Point(140, 96), Size = new Size(260, 56), Multiline = true, Text = isEdit ? (existing.Description ?? "") : "" };
            CheckBox chkActive = new CheckBox
            {
                Text = "Active Category (Available for item assignment)",
                Location = new Point(140, 162),
                AutoSize = true,
                Checked = isEdit ? existing.Active : true,
                Font = new Font("Segoe UI", 9F)
            };

            dlg.Controls.Add(new Label { Text = "Category Code:", Location = new Point(20, 26), AutoSize = true });
            dlg.Controls.Add(txtCode);
            dlg.Controls.Add(new Label { Text = "Category Name:", Location = new Point(20, 62), AutoSize = true });
            dlg.Controls.Add(txtName);
            dlg.Controls.Add(new Label { Text = "Description:", Location = new Point(20, 98), AutoSize = true });
            dlg.Controls.Add(txtDesc);
            dlg.Controls.Add(new Label { Text = "Status:", Location = new Point(20, 164), AutoSize = true });
            dlg.Controls.Add(chkActive);

            // Runs when Save is pressed. Only the name is required, and the code may be blank. The
            // code is trimmed and upper-cased, so ' pst ' is stored as 'PST'.
            Button btnSave = CreatePrimaryButton(isEdit ? "Save Changes" : "Save Category", () =>
            {
                if (string.IsNullOrWhiteSpace(txtName.Text)) { MessageBox.Show("Please enter category name.", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                if (isEdit)
                {
                    existing.Code = txtCode.Text.Trim().ToUpper();
                    existing.Name = txtName.Text.Trim();
                    existing.Description = txtDesc.Text.Trim();
                    existing.Active = chkActive.Checked;
                }
                else
                {
                    // The id is 'cat-' plus the current UTC tick count, so ids from separate saves
                    // differ as long as the clock has moved on.
                    Repository.DB.Categories.Add(new Category
                    {
                        Id = "cat-" + DateTime.UtcNow.Ticks.ToString(),
                        Code = txtCode.Text.Trim().ToUpper(),
                        Name = txtName.Text.Trim(),
                        Description = txtDesc.Text.Trim(),
                        Active = chkActive.Checked
                    });
                }
                // The save sits after both branches, so it writes the edit and the add alike, and
                // it runs before Close.
                Repository.SaveDatabase();
                dlg.Close();
                ShowTab("categories");
            });
            btnSave.Location = new Point(140, 208);

            Button btnCancel = CreateSecondaryButton("Cancel", () => dlg.Close());
            btnCancel.Location = new Point(275, 208);

            dlg.Controls.Add(btnSave);
            dlg.Controls.Add(btnCancel);
            dlg.ShowDialog(this);
        }

        /// <summary>
        /// Refuses to delete a category while any item still points to it by CategoryId and reports
        /// how many do; otherwise it asks for confirmation and removes it. A null argument does
        /// nothing.
        /// </summary>
        private void DeleteCategory(Category cat)
        {
            if (cat == null) return;
            if (!Repository.IsWriteAllowed()) { PromptLicenseExpired(); return; }
            int assignedCount = 0;
            // Counts every item rather than stopping at the first match, so the message can give
            // the exact number; e.g. three items with this CategoryId give 'assigned to 3
            // item(s)'.
            foreach (ItemMaster itm in Repository.DB.Items) { if (itm.CategoryId == cat.Id) assignedCount++; }

            if (assignedCount > 0)
            {
                MessageBox.Show("Cannot delete category '" + cat.Name + "' because it is currently assigned to " + assignedCount + " item(s).\n\nPlease reassign or delete those items first, or edit the category and uncheck Active.", "Category In Use", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            DialogResult res = MessageBox.Show("Are you sure you want to delete category '" + cat.Name + "' (" + cat.Code + ")?", "Confirm Delete Category", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (res == DialogResult.Yes)
            {
                // Removal is by reference. The count above was zero, so no item is left pointing
                // to this category.
                Repository.DB.Categories.Remove(cat);
                Repository.SaveDatabase();
                ShowTab("categories");
            }
        }

        private void OpenAddItemDialog() { OpenItemDialog(null); }

        /// <summary>
        /// Follows the same add/edit split as the category dialog. In edit mode the form is 40
        /// pixels taller to fit the stock line.
        /// </summary>
        private void OpenItemDialog(ItemMaster existing)
        {
            if (!Repository.IsWriteAllowed()) { PromptLicenseExpired(); return; }
            bool isEdit = (existing != null);

            using Form dlg = CreateModalForm(isEdit ? "Edit Item: " + existing.Name : "Add New Item", 490, isEdit ? 380 : 340);

            ComboBox cmbCat = new ComboBox { Location = new Point(160, 20), Size = new Size(280, 24), DropDownStyle = ComboBoxStyle.DropDownList };
            int selectedCatIndex = 0;
            // Categories are added in list order, so combo index i is Categories[i], and the save
            // callback relies on this. In edit mode the matching index is remembered. If no
            // category matches the item's CategoryId, the first entry is used.
            for (int i = 0; i < Repository.DB.Categories.Count; i++)
            {
                Category c = Repository.DB.Categories[i];
                cmbCat.Items.Add(c.Name + " (" + c.Code + ")");
                if (isEdit && c.Id == existing.CategoryId) selectedCatIndex = i;
            }
            // With no categories the combo stays unselected, and Save then refuses with 'Please
            // select a category'.
            if (cmbCat.Items.Count > 0) cmbCat.SelectedIndex = selectedCatIndex;

            TextBox txtName = new TextBox { Location = new Point(160, 56), Size = new Size(280, 24), Text = isEdit ? (existing.Name ?? "") : "" };
            TextBox txtMake = new TextBox { Location = new Point(160, 92), Size = new Size(280, 24), Text = isEdit ? (existing.Make ?? "") : "" };
            TextBox txtModel = new TextBox { Location = new Point(160, 128), Size = new Size(280, 24), Text = isEdit ? (existing.Model ?? "") : "" };

            ComboBox cmbUnit = new ComboBox { Location = new Point(160, 164), Size = new Size(130, 24), DropDownStyle = ComboBoxStyle.DropDownList };
            cmbUnit.Items.AddRange(new object[] { "Nos", "Sets", "Rolls", "Packets", "Boxes" });
            // A stored unit that is not in the fixed list is appended and selected, so editing an
            // item keeps its unit; e.g. 'Reams' becomes a sixth choice.
            if (isEdit && !string.IsNullOrEmpty(existing.Unit))
            {
                int uIdx = cmbUnit.Items.IndexOf(existing.Unit);
                if (uIdx >= 0) cmbUnit.SelectedIndex = uIdx;
                else { cmbUnit.Items.Add(existing.Unit); cmbUnit.SelectedItem = existing.Unit; }
            }
            else cmbUnit.SelectedIndex = 0;

            // Negative stored levels are raised to 0 because assigning a Value below Minimum makes
            // NumericUpDown throw. New items start at 3.
            NumericUpDown numReorder = new NumericUpDown { Location = new Point(160, 200), Size = new Size(90, 24), Minimum = 0, Maximum = 99999, Value = isEdit ? Math.Max(0, existing.ReorderLevel) : 3 };

            dlg.Controls.Add(new Label { Text = "Category:", Location = new Point(20, 22), AutoSize = true });
            dlg.Controls.Add(cmbCat);
            dlg.Controls.Add(new Label { Text = "Item Name:", Location = new Point(20, 58), AutoSize = true });
            dlg.Controls.Add(txtName);
            dlg.Controls.Add(new Label { Text = "Make / Brand:", Location = new Point(20, 94), AutoSize = true });
            dlg.Controls.Add(txtMake);
            dlg.Controls.Add(new Label { Text = "Model No:", Location = new Point(20, 130), AutoSize = true });
            dlg.Controls.Add(txtModel);
            dlg.Controls.Add(new Label { Text = "Unit of Measure:", Location = new Point(20, 166), AutoSize = true });
            dlg.Controls.Add(cmbUnit);
            dlg.Controls.Add(new Label { Text = "Reorder Level:", Location = new Point(20, 202), AutoSize = true });
            dlg.Controls.Add(numReorder);

            // Buttons sit at 246 normally and move down to 276 when the read-only stock and
            // creation-date line is shown at 238.
            int footerY = 246;
            if (isEdit)
            {
                Label lblMeta = new Label
                {
                    Text = "Current In-Store Stock: " + existing.Stock + " " + existing.Unit + "  •  Created: " + (existing.CreatedAt ?? "N/A"),
                    Location = new Point(20, 238),
                    AutoSize = true,
                    ForeColor = Color.FromArgb(100, 116, 139),
                    Font = new Font("Segoe UI", 8.5F, FontStyle.Italic)
                };
                dlg.Controls.Add(lblMeta);
                footerY = 276;
            }

            // Checks the name and category, then either updates the item or appends a new one with
            // zero stock, type 'Standard' and today's UTC date as yyyy-MM-dd.
            Button btnSave = CreatePrimaryButton(isEdit ? "Save Changes" : "Save Item", () =>
            {
                if (string.IsNullOrWhiteSpace(txtName.Text)) { MessageBox.Show("Please enter an item name.", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                if (cmbCat.SelectedIndex < 0 || cmbCat.SelectedIndex >= Repository.DB.Categories.Count) { MessageBox.Show("Please select a category.", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

                // The check above keeps SelectedIndex within the category count, so this lookup
                // returns the category shown in the combo.
                Category selCat = Repository.DB.Categories[cmbCat.SelectedIndex];
                if (isEdit)
                {
                    // The old name is kept so a rename can still be detected after the fields are
                    // overwritten.
                    string oldName = existing.Name;
                    existing.CategoryId = selCat.Id;
                    existing.Name = txtName.Text.Trim();
                    existing.Make = txtMake.Text.Trim();
                    existing.Model = txtModel.Text.Trim();
                    // cmbUnit.Text is the selected entry's text, including a non-standard unit
                    // that was appended.
                    existing.Unit = cmbUnit.Text;
                    existing.ReorderLevel = (int)numReorder.Value;
                    // Purchases, supply dispatches and history sheets each store their own copy of
                    // the item name. A rename is written into every such record with this item's
                    // Id. The compare is case-sensitive, so changing 'pen' to 'Pen' counts.
                    if (!string.Equals(oldName, existing.Name, StringComparison.Ordinal))
                    {
                        foreach (PurchaseOrder p in Repository.DB.Purchases) { if (p.ItemId == existing.Id) p.ItemName = existing.Name; }
                        foreach (SupplyDispatch s in Repository.DB.Supplies) { if (s.ItemId == existing.Id) s.ItemName = existing.Name; }
                        foreach (ProductHistorySheet h in Repository.DB.HistorySheets) { if (h.ItemId == existing.Id) h.ItemName = existing.Name; }
                    }
                }
                else
                {
                    Repository.DB.Items.Add(new ItemMaster
                    {
                        Id = "itm-" + DateTime.UtcNow.Ticks.ToString(),
                        CategoryId = selCat.Id,
                        Name = txtName.Text.Trim(),
                        Type = "Standard",
                        Make = txtMake.Text.Trim(),
                        Model = txtModel.Text.Trim(),
                        Unit = cmbUnit.Text,
                        ReorderLevel = (int)numReorder.Value,
                        Stock = 0,
                        CreatedAt = DateTime.UtcNow.ToString("yyyy-MM-dd")
                    });
                }
                Repository.SaveDatabase();
                dlg.Close();
                ShowTab("items");
            });
            btnSave.Location = new Point(160, footerY);

            Button btnCancel = CreateSecondaryButton("Cancel", () => dlg.Close());
            btnCancel.Location = new Point(290, footerY);

            dlg.Controls.Add(btnSave);
            dlg.Controls.Add(btnCancel);
            dlg.ShowDialog(this);
        }

        /// <summary>
        /// Asks for confirmation before removing the item from the catalog, with a stronger warning
        /// when stock is above zero. Answering No to either prompt leaves everything unchanged.
        /// </summary>
        private void DeleteItem(ItemMaster itm)
        {
            if (itm == null) return;
            if (!Repository.IsWriteAllowed()) { PromptLicenseExpired(); return; }
            if (itm.Stock > 0)
            {
                DialogResult warn = MessageBox.Show(
                    "Item '" + itm.Name + "' has an active stock balance of " + itm.Stock + " " + itm.Unit + ".\n\n" +
                    "Deleting this item will remove it from the master catalog. Are you sure you wish to proceed?",
                    "Item Has Active Stock", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (warn != DialogResult.Yes) return;
            }
            else
            {
                DialogResult res = MessageBox.Show("Are you sure you want to delete item '" + itm.Name + "'?", "Confirm Delete Item", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (res != DialogResult.Yes) return;
            }

            Repository.DB.Items.Remove(itm);
            Repository.SaveDatabase();
            ShowTab("items");
        }

        /// <summary>
        /// Records a purchase. It checks the form, raises the chosen item's stock, and adds a
        /// purchase order, an Inward stock movement and one history sheet per serial, then saves.
        /// </summary>
        private void OpenAddPurchaseDialog()
        {
            if (!Repository.IsWriteAllowed()) { PromptLicenseExpired(); return; }
            using Form dlg = CreateModalForm("GeM Purchase & Inward Stock Entry", 560, 550);

            DateTimePicker dtp = new DateTimePicker { Location = new Point(160, 20), Size = new Size(160, 24), Format = DateTimePickerFormat.Short };
            // Suggests an order number from the UTC tick count with its first six digits dropped,
            // leaving the faster-changing tail. The user may overwrite it.
            TextBox txtGem = new TextBox { Location = new Point(160, 54), Size = new Size(260, 24), Text = "GEMC-" + DateTime.UtcNow.Ticks.ToString().Substring(6) };
            TextBox txtInv = new TextBox { Location = new Point(160, 88), Size = new Size(260, 24) };
            TextBox txtSupp = new TextBox { Location = new Point(160, 122), Size = new Size(340, 24) };

            ComboBox cmbItem = new ComboBox { Location = new Point(160, 156), Size = new Size(340, 24), DropDownStyle = ComboBoxStyle.DropDownList };
            // Items are listed in Repository.DB.Items order, so the selected index maps back to
            // the item.
            foreach (ItemMaster i in Repository.DB.Items) { cmbItem.Items.Add(i.Name); }
            if (cmbItem.Items.Count > 0) cmbItem.SelectedIndex = 0;

            // Minimum 1 means a commit always adds at least one unit.
            NumericUpDown numQty = new NumericUpDown { Location = new Point(160, 190), Size = new Size(90, 24), Value = 1, Minimum = 1 };
            TextBox txtCost = new TextBox { Location = new Point(160, 224), Size = new Size(140, 24), Text = "0" };
            NumericUpDown numWarranty = new NumericUpDown { Location = new Point(160, 258), Size = new Size(90, 24), Value = 36 };

            TextBox txtSerials = new TextBox { Location = new Point(160, 292), Size = new Size(340, 110), Multiline = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 9F) };
            Label lblSerials = new Label { Text = "Serial Numbers:\n(1 per line):", Location = new Point(20, 294), AutoSize = true, Font = new Font("Segoe UI", 9F) };
            Label lblSerialHint = new Label { Text = "💡 Optional: 1 serial per line (count must match quantity for hardware).", Location = new Point(160, 408), AutoSize = true, Font = new Font("Segoe UI", 8F, FontStyle.Italic), ForeColor = Color.FromArgb(100, 116, 139) };

            dlg.Controls.Add(new Label { Text = "Date of Purchase:", Location = new Point(20, 22), AutoSize = true });
            dlg.Controls.Add(dtp);
            dlg.Controls.Add(new Label { Text = "GeM Order No:", Location = new Point(20, 56), AutoSize = true });
            dlg.Controls.Add(txtGem);
            dlg.Controls.Add(new Label { Text = "Invoice / Ref No:", Location = new Point(20, 90), AutoSize = true });
            dlg.Controls.Add(txtInv);
            dlg.Controls.Add(new Label { Text = "Supplier / Vendor:", Location = new Point(20, 124), AutoSize = true });
            dlg.Controls.Add(txtSupp);
            dlg.Controls.Add(new Label { Text = "Select Item:", Location = new Point(20, 158), AutoSize = true });
            dlg.Controls.Add(cmbItem);
            dlg.Controls.Add(new Label { Text = "Quantity:", Location = new Point(20, 192), AutoSize = true });
            dlg.Controls.Add(numQty);
            dlg.Controls.Add(new Label { Text = "Unit Cost (₹):", Location = new Point(20, 226), AutoSize = true });
            dlg.Controls.Add(txtCost);
            dlg.Controls.Add(new Label { Text = "Warranty (Months):", Location = new Point(20, 260), AutoSize = true });
            dlg.Controls.Add(numWarranty);
            dlg.Controls.Add(lblSerials);
            dlg.Controls.Add(txtSerials);
            dlg.Controls.Add(lblSerialHint);

            Button btnCommit = CreatePrimaryButton("Commit Stock Inward", () =>
            {
                // SelectedItem is the display string added above, or null when nothing is
                // selected, which the next line rejects.
                string itmName = (string)cmbItem.SelectedItem;
                if (string.IsNullOrEmpty(itmName)) { MessageBox.Show("Please select an item."); return; }
                // An entry with this text, in any case, closes this dialog and opens the add-item
                // dialog instead of recording a purchase.
                if (itmName.Equals("Add New Item...", StringComparison.OrdinalIgnoreCase)) { dlg.Close(); OpenAddItemDialog(); return; }

                // The list holds every item in order, so the selected index names the item even where two share a name
                ItemMaster matched = cmbItem.SelectedIndex < Repository.DB.Items.Count ? Repository.DB.Items[cmbItem.SelectedIndex] : null;
                if (matched == null) { MessageBox.Show("Selected item not found."); return; }

                int qty = (int)numQty.Value;
                // Splitting on both CR and LF with empty entries removed means Windows line breaks
                // and blank lines yield no entries; e.g. 'A\r\nB\r\n\r\nC' gives three serials. A
                // line of only spaces survives the split and trims to empty. It still counts
                // toward the total, and the loops below skip it.
                string[] serials = txtSerials.Text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                for (int s = 0; s < serials.Length; s++) serials[s] = serials[s].Trim();

                // Serials are optional. When any are given, their count must equal the quantity,
                // so quantity 3 with two lines is rejected.
                if (serials.Length > 0 && serials.Length != qty)
                {
                    MessageBox.Show("You have entered " + serials.Length + " serial numbers, but quantity is " + qty + ".\nTalley hardware entries require exact serial number tracking.", "Serial Count Mismatch", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                foreach (string sn in serials)
                {
                    if (string.IsNullOrEmpty(sn)) continue;
                    // Counts case-insensitive matches within this entry, so 'ab12' and 'AB12'
                    // together are rejected.
                    if (Array.FindAll(serials, x => string.Equals(x, sn, StringComparison.OrdinalIgnoreCase)).Length > 1)
                    {
                        MessageBox.Show("Duplicate serial number detected: '" + sn + "'.\nThis serial number is entered more than once.", "Duplicate Serial", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    // Then checks the serial against every recorded history sheet, again ignoring
                    // case, and selects the serial box for correction on a match.
                    foreach (ProductHistorySheet sheet in Repository.DB.HistorySheets)
                    {
                        if (string.Equals(sheet.SerialNumber, sn, StringComparison.OrdinalIgnoreCase))
                        {
                            MessageBox.Show("Duplicate serial number detected: '" + sn + "'.\nThis serial number is already registered in the stocked inventory.", "Duplicate Serial", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            txtSerials.Focus();
                            txtSerials.SelectAll();
                            return;
                        }
                    }
                }

                decimal unitCost;
                // A blank cost is read as 0. Parsing uses the current culture's number format.
                if (!decimal.TryParse(string.IsNullOrWhiteSpace(txtCost.Text) ? "0" : txtCost.Text, out unitCost))
                {
                    MessageBox.Show("Please enter a valid unit cost.", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Stock is raised before the records are built so that BalanceAfter holds the new
                // balance; e.g. stock 4 plus quantity 3 gives 7.
                matched.Stock += qty;

                // Blank order, invoice and supplier fields fall back to fixed placeholder texts.
                PurchaseOrder po = new PurchaseOrder
                {
                    Id = "pur-" + DateTime.UtcNow.Ticks.ToString(),
                    PurchaseDate = dtp.Value.ToString("yyyy-MM-dd"),
                    GemOrderNo = string.IsNullOrWhiteSpace(txtGem.Text) ? "GEMC-TEMP" : txtGem.Text.Trim(),
                    InvoiceNo = string.IsNullOrWhiteSpace(txtInv.Text) ? "S/C" : txtInv.Text.Trim(),
                    Supplier = string.IsNullOrWhiteSpace(txtSupp.Text) ? "Standard Supplier" : txtSupp.Text.Trim(),
                    ItemName = matched.Name,
                    UnitCost = unitCost,
                    ItemId = matched.Id,
                    Quantity = qty,
                    WarrantyMonths = (int)numWarranty.Value,
                    SerialNumbers = new List<string>(serials)
                };
                // The invoice amount is unit cost times quantity; e.g. 250.50 × 4 = 1002.00.
                po.InvoiceAmount = po.UnitCost * qty;
                Repository.DB.Purchases.Add(po);

                // The movement is given the purchase's serial list instance itself rather than a
                // copy. Its reference number is the order number, and its office field holds the
                // supplier.
                StockMovement movement = new StockMovement
                {
                    Id = "led-" + DateTime.UtcNow.Ticks.ToString(),
                    Timestamp = po.PurchaseDate,
                    ItemId = matched.Id,
                    ItemName = matched.Name,
                    Type = "Inward",
                    Change = qty,
                    BalanceAfter = matched.Stock,
                    RefNo = po.GemOrderNo,
                    Office = po.Supplier,
                    SerialNumbers = po.SerialNumbers
                };
                Repository.DB.StockMovements.Add(movement);

                // Adds one in-stock history sheet per non-empty serial, built from the item and
                // the order by ProductHistorySheet.InStock.
                foreach (string sn in serials)
                {
                    if (string.IsNullOrEmpty(sn)) continue;
                    Repository.DB.HistorySheets.Add(ProductHistorySheet.InStock(sn, matched, po));
                }

                // If saving throws, every in-memory change from this commit is undone: stock is
                // lowered, and the order, the movement and the new sheets are removed. The
                // exception is then rethrown with the dialog still open. The duplicate checks
                // above mean any sheet carrying one of these serials was added here.
                try { Repository.SaveDatabase(); }
                catch { matched.Stock -= qty; Repository.DB.Purchases.Remove(po); Repository.DB.StockMovements.Remove(movement); Repository.DB.HistorySheets.RemoveAll(h => Array.IndexOf(serials, h.SerialNumber) >= 0); throw; }
                // Close and the tab switch run only after a successful save.
                dlg.Close();
                ShowTab("purchases");
            });
            btnCommit.Location = new Point(160, 442);
            dlg.Controls.Add(btnCommit);
            dlg.ShowDialog(this);
        }
    }
}
