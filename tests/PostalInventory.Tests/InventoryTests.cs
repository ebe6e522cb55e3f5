/*
 * Drives MainForm through its tabs, buttons and dialogs, then reads the resulting state back from
 * Repository.DB. Each test starts from Ui.Fresh, seeds the database directly, and lists the modal
 * forms it expects in the order they open. Dialog fields are found by their Y position, so the
 * numbers passed to Ui.At are layout rows. The lookup, letter, ledger and report tests load the
 * demo data and check counts derived from it.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TALDARIO.PostalInventory;
using TALDARIO.PostalInventory.Native;
using Xunit;

public class InventoryTests
{
    /// <summary>
    /// DataGridView has no public way to raise a cell click, so the protected handler is invoked by
    /// reflection with the given column and row.
    /// </summary>
    private static void Raise(DataGridView grid, string handler, int column, int row)
    {
        typeof(DataGridView).GetMethod(handler, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .Invoke(grid, new object[] { new DataGridViewCellEventArgs(column, row) });
    }

    /// <summary>
    /// Row 60 holds the category name in the edit dialog.
    /// </summary>
    private static Action<Form> EditCategoryName(string name)
    {
        return f => { Ui.At<TextBox>(f, 60).Text = name; Ui.Click(f, "Save Changes"); };
    }

    [Fact]
    public void CategoriesAddEditFromEveryEntryAndDeleteOnlyWhenUnused()
    {
        var db = Ui.Fresh();
        Ui.Run(form =>
        {
            Ui.Call(form, "ShowTab", "categories");
            // One add, then three edits reached three different ways: the Action column, a
            // double-click and the first context-menu entry. Each edit consumes one
            // EditCategoryName step.
            Ui.Click(form, "Add Category");
            var grid = Ui.Grid(form, "gridCategories");
            Raise(grid, "OnCellClick", grid.Columns["Action"].Index, 0);
            Raise(Ui.Grid(form, "gridCategories"), "OnCellDoubleClick", 0, 0);
            Ui.Grid(form, "gridCategories").ContextMenuStrip.Items[0].PerformClick();
            // An item that references the category makes the first delete refuse with Category In
            // Use; once it is cleared, the second delete asks for confirmation.
            db.Items.Add(new ItemMaster { Id = "itm-1", CategoryId = db.Categories[0].Id, Name = "Scanner" });
            Ui.Click(form, "Delete Selected");
            db.Items.Clear();
            Ui.Click(form, "Delete Selected");
        },
        f => { Ui.At<TextBox>(f, 24).Text = "ith"; Ui.At<TextBox>(f, 60).Text = "IT Hardware"; Ui.Click(f, "Save Category"); },
        EditCategoryName("IT Hardware 2"), EditCategoryName("IT Hardware 3"), EditCategoryName("IT Peripherals"),
        Ui.Answer("Category In Use"), Ui.Answer("Confirm Delete Category", "Yes"));
        Assert.Empty(db.Categories);
    }

    [Fact]
    public void CategoryEditsAreSavedWithCodeUppercased()
    {
        var db = Ui.Fresh();
        db.Categories.Add(new Category { Id = "cat-1", Code = "PRN", Name = "Printers", Active = true });
        Ui.Run(form =>
        {
            Ui.Call(form, "ShowTab", "categories");
            Ui.Click(form, "Edit Selected");
        }, f => { Ui.At<TextBox>(f, 24).Text = "prt"; Ui.All<CheckBox>(f).Single().Checked = false; Ui.Click(f, "Save Changes"); });
        Assert.Equal(("PRT", false), (db.Categories[0].Code, db.Categories[0].Active));
    }

    [Fact]
    public void ItemsAddRenameEverywhereAndWarnBeforeDeletingStock()
    {
        var db = Ui.Fresh();
        db.Categories.Add(new Category { Id = "cat-1", Code = "ITH", Name = "IT Hardware", Active = true });
        Ui.Run(form =>
        {
            Ui.Call(form, "ShowTab", "items");
            Ui.Click(form, "Add New Item");
            // Single asserts that the add dialog created exactly one item.
            var item = db.Items.Single();
            // Stock of 2 makes the delete warn. The linked purchase, supply and history records
            // receive the rename.
            item.Stock = 2;
            db.Purchases.Add(new PurchaseOrder { ItemId = item.Id, ItemName = item.Name });
            db.Supplies.Add(new SupplyDispatch { ItemId = item.Id, ItemName = item.Name });
            db.HistorySheets.Add(new ProductHistorySheet { ItemId = item.Id, ItemName = item.Name });
            Ui.Call(form, "ShowTab", "items");
            Ui.Click(form, "Edit Selected");
            // The first warning is answered No, which leaves the item in place; the next delete is
            // answered Yes.
            Ui.Click(form, "Delete Selected");
            Assert.Single(db.Items);
            Ui.Click(form, "Delete Selected");
        },
        f => { Ui.At<TextBox>(f, 56).Text = "Barcode Scanner"; Ui.At<TextBox>(f, 92).Text = "Honeywell"; Ui.Click(f, "Save Item"); },
        f => { Ui.At<TextBox>(f, 56).Text = "Barcode Reader"; Ui.Click(f, "Save Changes"); },
        Ui.Answer("active stock balance of 2", "No"), Ui.Answer("Item Has Active Stock", "Yes"));
        Assert.Empty(db.Items);
        // The rename must reach the copied ItemName in purchases, supplies and history sheets.
        Assert.Equal(new[] { "Barcode Reader", "Barcode Reader", "Barcode Reader" }, new[] { db.Purchases[0].ItemName, db.Supplies[0].ItemName, db.HistorySheets[0].ItemName });
    }

    /// <summary>
    /// Rows 88, 190, 224 and 292 are the invoice, quantity, unit cost and serials fields; serials
    /// go one per line.
    /// </summary>
    private static Action<Form> Purchase(int qty, string serials, string cost = "1500")
    {
        return f =>
        {
            Ui.At<TextBox>(f, 88).Text = "INV-T-1";
            Ui.At<NumericUpDown>(f, 190).Value = qty;
            Ui.At<TextBox>(f, 224).Text = cost;
            Ui.At<TextBox>(f, 292).Text = serials;
            Ui.Click(f, "Commit Stock Inward");
        };
    }

    [Fact]
    public void GemPurchaseStocksUpRegistersSerialsAndRefusesBadSerials()
    {
        var db = Ui.Fresh();
        db.Categories.Add(new Category { Id = "cat-1", Code = "ITH", Name = "IT Hardware", Active = true });
        db.Items.Add(new ItemMaster { Id = "itm-1", CategoryId = "cat-1", Name = "Thermal Printer", Make = "TVS", Model = "RP3160", Unit = "Nos" });
        db.Items.Add(new ItemMaster { Id = "itm-2", CategoryId = "cat-1", Name = "Thermal Printer", Make = "Epson", Unit = "Nos" });
        Form open = null;
        Ui.Run(form =>
        {
            Ui.Click(form, "Record GeM Purchase");
            Ui.Call(form, "ShowTab", "purchases");
            // The first purchase is 2 × 1500 = 3000, shown in the Amount column with the rupee
            // sign and no decimals.
            Assert.Equal("₹" + 3000m.ToString("N0"), Ui.Column(Ui.Grid(form, "gridPurchases"), "Amount").Single());
            // Each of the next three dialogs fails validation: quantity 2 with one serial, serial
            // a1 clashing with the existing A1, and cost abc. The purchase dialog stays open
            // behind the message box, so each step closes it explicitly.
            Ui.Click(form, "Record GeM Purchase");
            Ui.Click(form, "Record GeM Purchase");
            Ui.Click(form, "Record GeM Purchase");
            // The last dialog picks the second item at row 156 and commits one unit with no
            // serials.
            Ui.Click(form, "Record GeM Purchase");
        },
        Purchase(2, "A1\nA2"),
        f => { open = f; Purchase(2, "B1")(f); }, f => { Ui.Answer("Serial Count Mismatch")(f); open.Close(); },
        f => { open = f; Purchase(1, "a1")(f); }, f => { Ui.Answer("Duplicate Serial")(f); open.Close(); },
        f => { open = f; Purchase(1, "C1", "abc")(f); }, f => { Ui.Answer("valid unit cost")(f); open.Close(); },
        f => { Ui.At<ComboBox>(f, 156).SelectedIndex = 1; Purchase(1, "")(f); });

        // The second item is stocked even though no serials were given.
        Assert.Equal(1, db.Items[1].Stock);
        // Removing the second item's records lets Single pick out the first purchase and its
        // movement.
        db.Purchases.RemoveAll(p => p.ItemId == "itm-2");
        db.StockMovements.RemoveAll(m => m.ItemId == "itm-2");
        var po = db.Purchases.Single();
        // Warranty is never typed, so 36 is the dialog's default.
        Assert.Equal((3000m, 1500m, 36, 2), (po.InvoiceAmount, po.UnitCost, po.WarrantyMonths, db.Items[0].Stock));
        // Only the first purchase created history sheets; the serial-less one added none.
        Assert.Equal(new[] { "A1", "A2" }, db.HistorySheets.Select(h => h.SerialNumber));
        Assert.All(db.HistorySheets, h => Assert.Equal(("IN_STOCK", "TVS", po.GemOrderNo, 1), (h.Status, h.Make, h.GemOrderNo, h.Timeline.Count)));
        Assert.Equal((2, 2, "Inward"), (db.StockMovements.Single().Change, db.StockMovements.Single().BalanceAfter, db.StockMovements.Single().Type));
    }

    [Fact]
    public void IssueSupplyMovesChosenSerialsToTheOfficeAndPreviewsTheLetter()
    {
        var db = Ui.Fresh();
        // Two in-stock serials, plus one active and one inactive office.
        db.Items.Add(new ItemMaster { Id = "itm-1", Name = "Thermal Printer", Unit = "Nos", Stock = 2 });
        foreach (var sn in new[] { "A1", "A2" }) db.HistorySheets.Add(new ProductHistorySheet { SerialNumber = sn, ItemId = "itm-1", Status = "IN_STOCK" });
        db.AttachedOffices.Add(new AttachedOffice { Name = "Chovva SO", Type = "SO", Active = true });
        db.AttachedOffices.Add(new AttachedOffice { Name = "Closed SO", Type = "SO", Active = false });
        Ui.Run(form =>
        {
            Ui.Click(form, "Issue Supply to Office");
            Ui.Call(form, "ShowTab", "offices");
            // The offices grid lists both offices, but only the active one received an asset.
            Assert.Equal(new[] { "1 items", "0 items" }, Ui.Column(Ui.Grid(form, "gridOffices"), "Assets"));
        },
        f =>
        {
            var offices = Ui.At<ComboBox>(f, 54);
            // Only the active office is offered as a target.
            Assert.Equal(new object[] { "Chovva SO" }, offices.Items.Cast<object>());
            var serials = Ui.All<CheckedListBox>(f).Single();
            Assert.Equal(new object[] { "A1", "A2" }, serials.Items.Cast<object>());
            // Dispatching with nothing checked must be refused before A1 is checked and
            // dispatched.
            Ui.Click(f, "Dispatch Stock");
            serials.SetItemChecked(0, true);
            Ui.Click(f, "Dispatch Stock");
        },
        Ui.Answer("checked 0 serial numbers"), Ui.Answer("Stock dispatched successfully"), Ui.Preview);

        var a1 = db.HistorySheets[0];
        Assert.Equal(("ACTIVE_AT_OFFICE", "Chovva SO", 1), (a1.Status, a1.SuppliedOffice, a1.Timeline.Count));
        Assert.Equal("IN_STOCK", db.HistorySheets[1].Status);
        // Stock falls from 2 to 1 for the single dispatched serial.
        Assert.Equal(1, db.Items[0].Stock);
        Assert.Equal(("Chovva SO", 1, "A1"), (db.Supplies[0].TargetOffice, db.Supplies[0].Quantity, db.Supplies[0].SerialNumbers.Single()));
    }

    [Fact]
    public void StockLedgerShowsHealthAndExportsCsv()
    {
        Ui.Fresh();
        Repository.LoadRealisticSampleData();
        string csv = Path.Combine(Ui.Root, "ledger.csv");
        Ui.Run(form =>
        {
            Ui.Call(form, "ShowTab", "stock");
            Ui.Click(form, "Export CSV");
        }, Ui.FileName(csv), Ui.Answer("exported successfully"));
        var lines = File.ReadAllLines(csv);
        // A header plus the five demo items. The desktop row has stock 2 after 3 bought and 1
        // supplied, and reorder level 1, so it is Healthy; the scanner is at 1 and shows Low
        // Stock.
        Assert.Equal(6, lines.Length);
        Assert.Contains("\"HP ProDesk POS Desktop\",\"IT Hardware & Peripherals\",\"Nos\",\"2\",\"1\",\"Healthy\"", lines);
        Assert.Contains(lines, l => l.StartsWith("\"Barcode Scanner\"") && l.EndsWith("Low Stock\""));
    }

    [Fact]
    public void SupplyLettersPreviewAndExportToWord()
    {
        Ui.Fresh();
        Repository.LoadRealisticSampleData();
        // The division name supplies the place named in the letter's dated line.
        Repository.DB.Settings.DivisionName = "O/o the Superintendent of Post Offices, Kannur Division";
        // Supplies[0] is the newest demo supply, the single-serial UPS letter. Adding 40 serials
        // pushes its preview to two pages.
        Repository.DB.Supplies[0].SerialNumbers.AddRange(Enumerable.Range(2, 40).Select(n => "SN-APC-2026-1" + n.ToString("D2")));
        string doc = Path.Combine(Ui.Root, "letter.doc");
        Ui.Run(form =>
        {
            Ui.Call(form, "ShowTab", "letters");
            // Four rows, one per demo supply.
            Assert.Equal(4, Ui.Grid(form, "gridLetters").Rows.Count);
            Ui.Click(form, "Print Selected Letter");
            Ui.Click(form, "Export Word");
        }, Ui.PreviewPages(2), Ui.FileName(doc), Ui.Answer("Letter Exported", "No"));
        string html = File.ReadAllText(doc);
        Assert.Contains("Dated at Kannur the", html);
        Assert.Contains("INV/SUPPLY/2026/04", html);
        Assert.Contains("SN-APC-2026-001", html);
        Assert.Contains("Alavil SO", html);
    }

    [Fact]
    public void AssetHistorySheetsShowTheCardPrintMs14AndExportCsv()
    {
        Ui.Fresh();
        Repository.LoadRealisticSampleData();
        string csv = Path.Combine(Ui.Root, "history.csv");
        Ui.Run(form =>
        {
            Ui.Call(form, "ShowTab", "history");
            Ui.Click(form, "View & Print History Card");
            Ui.Click(form, "Export CSV");
        },
        f => { Assert.Contains("Procured via GeM Order", string.Join("|", Ui.All<ListBox>(f).Single().Items.Cast<object>())); Ui.Click(f, "Print Form MS-14"); f.Close(); },
        Ui.Preview, Ui.FileName(csv), Ui.Answer("exported successfully"));
        // A header plus 15 history sheets, from 5 purchases × 3 serials.
        Assert.Equal(16, File.ReadAllLines(csv).Length);
    }

    [Fact]
    public void LookupFindsBySerialInvoiceOfficeAndShowsNoMatchOrAll()
    {
        Ui.Fresh();
        Repository.LoadRealisticSampleData();
        Ui.Run(form =>
        {
            Ui.Call(form, "ShowTab", "lookup");
            Func<string, string> search = q => { Ui.All<TextBox>(form).Single().Text = q; Ui.Click(form, "Check / Verify"); return Ui.Text(form); };
            // The serial matches its own sheet, the purchase bill that lists it and the supply
            // letter that sent it.
            Assert.Contains("Found 1 Serialized Asset(s), 1 Purchase Bill(s), and 1 Supply Letter(s)", search("SN-HP-2026-001"));
            string invoice = search("INV-2026-8812");
            // An invoice number matches only its bill, whose serial list includes the third unit.
            Assert.Contains("Found 0 Serialized Asset(s), 1 Purchase Bill(s)", invoice);
            Assert.Contains("SN-HP-2026-003", invoice);
            // Two demo supplies went to the office named Alavil.
            Assert.Contains("2 Supply Letter(s)", search("Alavil"));
            Assert.Contains("No Record Found", search("ZZ-NOTHING"));
            // An empty query lists all 15 assets.
            Assert.Contains("(15 Total)", search(""));
            // The invoice link buttons in the results run a new search for that invoice.
            Ui.All<Button>(form).First(b => b.Text.StartsWith("INV: ")).PerformClick();
            Assert.Contains("1 Purchase Bill(s)", Ui.Text(form));
        });
    }

    [Fact]
    public void ReportsListTheRegisterPrintAndExport()
    {
        Ui.Fresh();
        Repository.LoadRealisticSampleData();
        string csv = Path.Combine(Ui.Root, "register.csv");
        Ui.Run(form =>
        {
            Ui.Call(form, "ShowTab", "reports");
            // Only the scanner, with stock 1 at reorder level 1, shows Reorder; the rest hold 2 or
            // 3.
            Assert.Equal(new[] { "Adequate", "Reorder", "Adequate", "Adequate", "Adequate" }, Ui.Column(Ui.Grid(form, "gridReports"), "Status"));
            Ui.Click(form, "Print Stock Register");
            Ui.Click(form, "Export CSV");
            // Sixty more rows push the printed register from one page to two.
            for (int n = 0; n < 60; n++) Repository.DB.Items.Add(new ItemMaster { Id = "itm-x" + n, Name = "Spare Toner " + n, Unit = "Nos" });
            Ui.Click(form, "Print Stock Register");
        }, Ui.PreviewPages(1), Ui.FileName(csv), Ui.Answer("exported successfully"), Ui.PreviewPages(2));
        // The export ran before the extra items were added, so it holds a header plus the five
        // demo items.
        Assert.Equal(6, File.ReadAllLines(csv).Length);
    }
}
