/*
 * Builds the main window: a header, a sidebar of tab buttons, a swappable content panel and a
 * status strip, with helpers that the views use to assemble headers, KPI cards and bordered grid
 * cards. A sidebar click calls ShowTab, which highlights the button, disposes the old view's
 * controls and renders the chosen one into pnlContent. Repository data events rebuild the
 * remembered tab on the UI thread, and sync events recolor the status label. A one-second timer
 * keeps the licence or trial countdown current. The header text is built from the office settings.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace TALDARIO.PostalInventory.Native
{
    public partial class MainForm : Form
    {
        private Panel pnlHeader;
        private Label lblHeaderBrand;
        private Label lblHeaderSub;
        private Panel pnlSidebar;
        private Panel pnlContent;
        private StatusStrip statusStrip;
        private ToolStripStatusLabel lblSyncStatus;
        private ToolStripStatusLabel lblTrialStatus;
        private ToolStripStatusLabel lblBuildInfo;

        /// <summary>
        /// ShowTab walks this list to highlight the button whose Tag matches the chosen key, so
        /// every sidebar button must be added through AddNavButton.
        /// </summary>
        private System.Collections.Generic.List<Button> navButtons = new System.Collections.Generic.List<Button>();
        /// <summary>
        /// ShowTab records this key so RefreshActiveView can rebuild the same view after a data
        /// change.
        /// </summary>
        private string activeTab = "dashboard";

        private DataGridView gridItems;
        private DataGridView gridPurchases;
        private DataGridView gridStock;
        private DataGridView gridSupplies;
        private DataGridView gridLetters;
        private DataGridView gridHistory;
        /// <summary>
        /// GetSelectedCategory reads this field and returns null while it is still unassigned.
        /// </summary>
        private DataGridView gridCategories;
        private DataGridView gridReports;
        private DataGridView gridOffices;

        /// <summary>
        /// The Repository events are subscribed before the first ShowTab call, so a change that
        /// arrives after this point still rebuilds whatever tab is showing.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            UpdateHeaderTitle();
            
            // Subscriptions
            Repository.OnDataChanged += () => {
                if (!this.IsDisposed && this.IsHandleCreated)
                {
                    try
                    {
                        // BeginInvoke runs the rebuild on the UI thread whichever thread raises
                        // the event. The handle can be destroyed between the check and the call,
                        // and any exception from that is dropped.
                        this.BeginInvoke(new MethodInvoker(delegate { RefreshActiveView(); }));
                    }
                    catch
                    {
                    }
                }
            };
            Repository.OnSyncStatusChanged += (online, text) => {
                if (!this.IsDisposed && this.IsHandleCreated)
                {
                    try
                    {
                        this.BeginInvoke(new MethodInvoker(delegate {
                            lblSyncStatus.Text = text;
                            // Online and offline sync states get different colors. The online
                            // color matches the one used for an activated licence.
                            lblSyncStatus.ForeColor = online ? Color.FromArgb(16, 185, 129) : Color.FromArgb(245, 158, 11);
                        }));
                    }
                    catch
                    {
                    }
                }
            };

            // The timer ticks once a second, so the countdown updates every second and an
            // activation shows up on the next tick.
            Timer t = new Timer();
            t.Interval = 1000;
            t.Tick += (s, e) => UpdateTrialLabel();
            t.Start();

            ShowTab("dashboard");
        }

        private void UpdateHeaderTitle()
        {
            var s = Repository.DB.Settings;
            if (lblHeaderBrand != null)
            {
                // A blank office name falls back to the department name. Any other name is
                // upper-cased after the fixed brand prefix.
                lblHeaderBrand.Text = "TALDARIO POSTAL INVENTORY • " + (string.IsNullOrWhiteSpace(s.OfficeName) ? "DEPARTMENT OF POSTS" : s.OfficeName.ToUpper());
            }
            if (lblHeaderSub != null)
            {
                string circle = string.IsNullOrWhiteSpace(s.Circle) ? "Postal Division" : s.Circle;
                // The PIN and in-charge parts are left out entirely when blank. For example, a
                // blank circle, PIN 110001 and no user gives "Postal Division (PIN: 110001) •
                // Store Inventory & Serialized Asset Management".
                string pin = string.IsNullOrWhiteSpace(s.Pincode) ? "" : " (PIN: " + s.Pincode + ")";
                string user = string.IsNullOrWhiteSpace(s.UserName) ? "" : " • In-Charge: " + s.UserName;
                lblHeaderSub.Text = circle + pin + user + " • Store Inventory & Serialized Asset Management";
            }
        }

        /// <summary>
        /// Docked controls are laid out from the back of the z-order forward. Sending the header
        /// and then the status strip to the back makes them claim the top and bottom edges first,
        /// and bringing mainLayout to the front lets its Fill take only the space that is left.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "TALDARIO Postal Inventory & Asset Management System";
            this.Size = new Size(1280, 800);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MinimumSize = new Size(1024, 680);
            this.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
            this.BackColor = Color.FromArgb(248, 250, 252);

            string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "app.ico");
            if (File.Exists(iconPath)) this.Icon = new Icon(iconPath);

            // Header Panel
            pnlHeader = new Panel();
            pnlHeader.Dock = DockStyle.Top;
            pnlHeader.Height = 64;
            pnlHeader.BackColor = Color.FromArgb(215, 25, 32);
            pnlHeader.Padding = new Padding(18, 10, 18, 10);

            lblHeaderBrand = new Label();
            lblHeaderBrand.Text = "TALDARIO POSTAL INVENTORY";
            lblHeaderBrand.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            lblHeaderBrand.ForeColor = Color.White;
            lblHeaderBrand.AutoSize = true;
            lblHeaderBrand.Location = new Point(16, 10);
            lblHeaderBrand.UseMnemonic = false;

            lblHeaderSub = new Label();
            lblHeaderSub.Text = "Department of Posts, India • Store Inventory & Serialized Asset Management";
            lblHeaderSub.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);
            lblHeaderSub.ForeColor = Color.FromArgb(254, 208, 0);
            lblHeaderSub.AutoSize = true;
            lblHeaderSub.Location = new Point(18, 36);
            lblHeaderSub.UseMnemonic = false;

            pnlHeader.Controls.Add(lblHeaderBrand);
            pnlHeader.Controls.Add(lblHeaderSub);

            // StatusStrip
            statusStrip = new StatusStrip();
            statusStrip.BackColor = Color.FromArgb(15, 23, 42);
            statusStrip.Font = new Font("Segoe UI", 9f);

            lblSyncStatus = new ToolStripStatusLabel("🟢 Sync: Connecting to Admin Panel...");
            lblSyncStatus.ForeColor = Color.FromArgb(16, 185, 129);
            lblSyncStatus.Spring = true;
            lblSyncStatus.TextAlign = ContentAlignment.MiddleLeft;
            lblSyncStatus.IsLink = true;
            lblSyncStatus.LinkBehavior = LinkBehavior.HoverUnderline;
            lblSyncStatus.ToolTipText = "Click to trigger immediate sync with Web Admin Panel";
            lblSyncStatus.Click += (s2, e2) => {
                lblSyncStatus.Text = "🔄 Syncing with Admin Portal...";
                Repository.TriggerManualSync();
            };

            lblTrialStatus = new ToolStripStatusLabel("🛡️ 48h Free Trial Active");
            lblTrialStatus.ForeColor = Color.FromArgb(254, 208, 0);
            lblTrialStatus.Margin = new Padding(10, 0, 10, 0);

            lblBuildInfo = new ToolStripStatusLabel("Native Windows Desktop v1.0 (.NET)");
            lblBuildInfo.ForeColor = Color.FromArgb(148, 163, 184);

            statusStrip.Items.AddRange(new ToolStripItem[] { lblSyncStatus, lblTrialStatus, lblBuildInfo });

            TableLayoutPanel mainLayout = new TableLayoutPanel();
            mainLayout.Dock = DockStyle.Fill;
            mainLayout.BackColor = Color.FromArgb(248, 250, 252);
            mainLayout.ColumnCount = 2;
            mainLayout.RowCount = 1;
            mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230f));
            mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            mainLayout.Margin = new Padding(0);
            mainLayout.Padding = new Padding(0);

            // Sidebar
            pnlSidebar = new Panel();
            pnlSidebar.Dock = DockStyle.Fill;
            pnlSidebar.Margin = new Padding(0);
            pnlSidebar.BackColor = Color.FromArgb(15, 23, 42);
            pnlSidebar.Padding = new Padding(8, 12, 8, 12);
            pnlSidebar.AutoScroll = true;

            AddNavSectionTitle("INVENTORY & DISPATCH");
            AddNavButton("📊 Dashboard", "dashboard");
            AddNavButton("📁 Categories", "categories");
            AddNavButton("📦 Item Master", "items");
            AddNavButton("🛒 GeM Purchase Entry", "purchases");
            AddNavButton("📑 Stock Ledger", "stock");
            AddNavButton("🚚 Supply to Office", "supply");

            AddNavSectionTitle("DOCUMENTS & TRACKING");
            AddNavButton("🏛️ Sub-Offices Master", "offices");
            AddNavButton("✉️ Supply Letters", "letters");
            AddNavButton("💻 Asset History Sheets", "history");
            AddNavButton("🔍 Serial / Invoice Lookup", "lookup");
            AddNavButton("📈 Reports & Registers", "reports");

            AddNavSectionTitle("SETTINGS");
            AddNavButton("🔐 License & Activation", "licensing");
            AddNavButton("⚙️ Office Profile", "settings");

            // Content Area
            pnlContent = new Panel();
            pnlContent.Dock = DockStyle.Fill;
            pnlContent.Margin = new Padding(0);
            pnlContent.BackColor = Color.FromArgb(248, 250, 252);
            pnlContent.Padding = new Padding(20);
            pnlContent.AutoScroll = true;

            mainLayout.Controls.Add(pnlSidebar, 0, 0);
            mainLayout.Controls.Add(pnlContent, 1, 0);

            this.Controls.Add(mainLayout);
            this.Controls.Add(statusStrip);
            this.Controls.Add(pnlHeader);

            pnlHeader.SendToBack();
            statusStrip.SendToBack();
            mainLayout.BringToFront();
        }

        /// <summary>
        /// Each Top-docked title is brought to the front so it docks after, and therefore below,
        /// everything added before it. Titles and buttons then stack in the order they are added.
        /// </summary>
        private void AddNavSectionTitle(string title)
        {
            Label lbl = new Label();
            lbl.Text = title;
            lbl.ForeColor = Color.FromArgb(100, 116, 139);
            lbl.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
            lbl.Dock = DockStyle.Top;
            lbl.Height = 24;
            lbl.TextAlign = ContentAlignment.BottomLeft;
            lbl.Padding = new Padding(6, 0, 0, 4);
            lbl.UseMnemonic = false;

            pnlSidebar.Controls.Add(lbl);
            lbl.BringToFront();
        }

        /// <summary>
        /// The tab key goes into Tag for ShowTab's highlight check and is also captured by the
        /// click handler. BringToFront keeps the buttons in insertion order from top to bottom, as
        /// in AddNavSectionTitle.
        /// </summary>
        private void AddNavButton(string text, string tabKey)
        {
            Button btn = new Button();
            btn.Text = text;
            btn.Tag = tabKey;
            btn.Dock = DockStyle.Top;
            btn.Height = 38;
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 0;
            btn.ForeColor = Color.FromArgb(203, 213, 225);
            btn.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            btn.TextAlign = ContentAlignment.MiddleLeft;
            btn.Padding = new Padding(10, 0, 0, 0);
            btn.Cursor = Cursors.Hand;
            btn.UseMnemonic = false;

            btn.Click += (s, e) => ShowTab(tabKey);

            navButtons.Add(btn);
            pnlSidebar.Controls.Add(btn);
            btn.BringToFront();
        }

        private void UpdateTrialLabel()
        {
            var lic = Repository.DB.License;
            // An activated licence overrides the trial countdown and shows its plan name.
            if (lic.Status == "activated")
            {
                lblTrialStatus.Text = "🔒 " + lic.Plan + " Active";
                lblTrialStatus.ForeColor = Color.FromArgb(16, 185, 129);
                return;
            }

            DateTime started;
            // The trial ends 48 hours after TrialStartedAt. If that text does not parse, the label
            // keeps its previous text. A parsed value that carries an offset is adjusted to UTC
            // before being compared with UtcNow.
            if (DateTime.TryParse(lic.TrialStartedAt, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out started))
            {
                TimeSpan remaining = started.AddHours(48) - DateTime.UtcNow;
                if (remaining.TotalSeconds > 0)
                {
                    // Hours come from TotalHours, so they can go above 24. For example, 22.5 hours
                    // left shows as "22h 30m 00s".
                    lblTrialStatus.Text = string.Format("🛡️ 48h Trial: {0:D2}h {1:D2}m {2:D2}s", (int)remaining.TotalHours, remaining.Minutes, remaining.Seconds);
                    lblTrialStatus.ForeColor = Color.FromArgb(254, 208, 0);
                }
                else
                {
                    lblTrialStatus.Text = "⚠️ 48h Trial Expired (Activation Required)";
                    lblTrialStatus.ForeColor = Color.FromArgb(239, 68, 68);
                }
            }
        }

        /// <summary>
        /// The activeTab field is set before rendering, so a refresh triggered during a render
        /// targets the new tab.
        /// </summary>
        private void ShowTab(string tabKey)
        {
            activeTab = tabKey;
            foreach (var btn in navButtons)
            {
                bool isActive = (string)btn.Tag == tabKey;
                btn.BackColor = isActive ? Color.FromArgb(215, 25, 32) : Color.Transparent;
                btn.ForeColor = isActive ? Color.White : Color.FromArgb(203, 213, 225);
            }

            // The previous view must be gone before rendering, because the Render methods add
            // their panels straight into pnlContent.
            ClearAndDispose(pnlContent);

            // A key with no matching case leaves the content panel empty, although the key is
            // still stored and highlighted.
            switch (tabKey)
            {
                case "dashboard": RenderDashboardView(); break;
                case "categories": RenderCategoriesView(); break;
                case "items": RenderItemsView(); break;
                case "purchases": RenderPurchasesView(); break;
                case "stock": RenderStockLedgerView(); break;
                case "supply": RenderSupplyView(); break;
                case "offices": RenderAttachedOfficesView(); break;
                case "letters": RenderLettersView(); break;
                case "history": RenderHistorySheetsView(); break;
                case "lookup": RenderLookupView(); break;
                case "reports": RenderReportsView(); break;
                case "licensing": RenderLicensingView(); break;
                case "settings": RenderSettingsView(); break;
            }
        }

        private void RefreshActiveView()
        {
            ShowTab(activeTab);
        }

        // Removes a view's controls and disposes them once the event under way (perhaps one of their own clicks) has returned.
        private void ClearAndDispose(Control parent)
        {
            // The controls are copied out first because Clear empties the collection that the
            // deferred disposal needs to walk.
            var old = new Control[parent.Controls.Count];
            parent.Controls.CopyTo(old, 0);
            parent.Controls.Clear();
            if (old.Length == 0) return;
            // Without a window handle there is no message loop to defer to, so the controls are
            // disposed at once.
            if (IsHandleCreated) BeginInvoke(new MethodInvoker(() => { foreach (var c in old) c.Dispose(); }));
            else foreach (var c in old) c.Dispose();
        }

        private void RenderDashboardView()
        {
            var db = Repository.DB;
            int totalItems = db.Items.Count;
            
            decimal totalGem = 0;
            foreach (var p in db.Purchases) totalGem += p.InvoiceAmount;

            int totalIssued = db.Supplies.Count;
            int totalSheets = db.HistorySheets.Count;
            // Counts AttachedOffices when that list exists, falls back to Offices, and shows 0
            // when both are null.
            int totalAttachedOffices = (db.AttachedOffices != null) ? db.AttachedOffices.Count : ((db.Offices != null) ? db.Offices.Count : 0);

            Panel pnlDashboard = new Panel() { Dock = DockStyle.Top, Height = 175, BackColor = Color.Transparent };
            
            TableLayoutPanel statsGrid = new TableLayoutPanel();
            statsGrid.Dock = DockStyle.Top;
            statsGrid.Height = 110;
            statsGrid.ColumnCount = 5;
            statsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));
            statsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));
            statsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));
            statsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));
            statsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));

            statsGrid.Controls.Add(CreateKpiCard("TOTAL ITEMS", totalItems.ToString(), db.Categories.Count + " Categories", Color.FromArgb(59, 130, 246)), 0, 0);
            // The total is formatted with N0, which rounds to whole rupees and groups digits
            // according to the current culture.
            statsGrid.Controls.Add(CreateKpiCard("GeM PROCUREMENT", "₹" + totalGem.ToString("N0"), db.Purchases.Count + " GeM Orders", Color.FromArgb(16, 185, 129)), 1, 0);
            // The subtitle reuses the supply count and treats each supply record as one issued
            // letter.
            statsGrid.Controls.Add(CreateKpiCard("SUPPLIES ISSUED", totalIssued.ToString(), totalIssued + " Letters Issued", Color.FromArgb(139, 92, 246)), 2, 0);
            statsGrid.Controls.Add(CreateKpiCard("TRACKED ASSETS", totalSheets.ToString(), "Electronic Products", Color.FromArgb(245, 158, 11)), 3, 0);
            statsGrid.Controls.Add(CreateKpiCard("SUB-OFFICES", totalAttachedOffices.ToString(), "Attached Postal Units", Color.FromArgb(215, 25, 32)), 4, 0);

            // Buttons row
            FlowLayoutPanel actionRow = new FlowLayoutPanel();
            actionRow.Dock = DockStyle.Top;
            actionRow.Height = 50;
            actionRow.Padding = new Padding(0, 10, 0, 0);

            Button btnAddGem = CreatePrimaryButton("➕ Record GeM Purchase", () => OpenAddPurchaseDialog());
            Button btnIssueSupply = CreatePrimaryButton("🚚 Issue Supply to Office", () => OpenIssueSupplyDialog());
            Button btnAddOffice = CreateSecondaryButton("🏛️ Add Sub-Office", () => OpenOfficeDialog(null));

            actionRow.Controls.Add(btnAddGem);
            actionRow.Controls.Add(btnIssueSupply);
            actionRow.Controls.Add(btnAddOffice);

            pnlDashboard.Controls.Add(actionRow);
            pnlDashboard.Controls.Add(statsGrid);
            // The stats grid sits at the back so it docks at the top first. The action row docks
            // beneath it.
            statsGrid.SendToBack();
            actionRow.BringToFront();

            // Recent Dispatches
            DataGridView gridRecent = CreateStyledGrid();
            gridRecent.Columns.Add("Date", "Date");
            gridRecent.Columns.Add("LetterNo", "Dispatch Letter No");
            gridRecent.Columns.Add("Office", "Receiving Post Office");
            gridRecent.Columns.Add("Item", "Item Supplied");
            gridRecent.Columns.Add("Qty", "Qty");

            gridRecent.Columns["Date"].FillWeight = 14;
            gridRecent.Columns["LetterNo"].FillWeight = 22;
            gridRecent.Columns["Office"].FillWeight = 32;
            gridRecent.Columns["Item"].FillWeight = 24;
            gridRecent.Columns["Qty"].FillWeight = 8;

            // Supplies are listed in their stored order with no sorting or limit, even though the
            // grid is presented as recent dispatches.
            foreach (var sup in db.Supplies)
            {
                gridRecent.Rows.Add(sup.DispatchDate, sup.LetterNumber, sup.TargetOffice, sup.ItemName, sup.Quantity);
            }

            Panel listCard = CreateGridCard(gridRecent);
            pnlContent.Controls.Add(listCard);
            // The dashboard panel is sent to the back so it docks at the top first, and the grid
            // card fills the remaining height below it.
            pnlContent.Controls.Add(pnlDashboard);
            pnlDashboard.SendToBack();
            listCard.BringToFront();
        }

        /// <summary>
        /// The labels are added in reverse (sub, value, label) because later additions dock first.
        /// The result reads label, value, sub from top to bottom.
        /// </summary>
        private Panel CreateKpiCard(string label, string value, string sub, Color accent)
        {
            Panel p = new Panel();
            p.Dock = DockStyle.Fill;
            p.BackColor = Color.White;
            p.Padding = new Padding(14);
            p.Margin = new Padding(6);

            Label lb = new Label { Text = label, ForeColor = Color.FromArgb(100, 116, 139), Font = new Font("Segoe UI", 7.5f, FontStyle.Bold), Dock = DockStyle.Top, Height = 18 };
            Label lv = new Label { Text = value, ForeColor = Color.FromArgb(15, 23, 42), Font = new Font("Segoe UI", 16f, FontStyle.Bold), Dock = DockStyle.Top, Height = 34 };
            Label ls = new Label { Text = sub, ForeColor = Color.FromArgb(148, 163, 184), Font = new Font("Segoe UI", 8f), Dock = DockStyle.Top, Height = 18 };

            p.Controls.Add(ls);
            p.Controls.Add(lv);
            p.Controls.Add(lb);

            // The Paint handler draws a 4-pixel accent stripe along the card's left edge on every
            // repaint, using the accent color captured from the caller.
            p.Paint += delegate(object sender, PaintEventArgs pe) {
                using (Pen pen = new Pen(accent, 4))
                    pe.Graphics.DrawLine(pen, 0, 0, 0, p.Height);
            };

            return p;
        }

        /// <summary>
        /// With RightToLeft flow, the first action passed ends up rightmost. The title and subtitle
        /// are placed at fixed positions rather than docked.
        /// </summary>
        private Panel CreateViewHeader(string title, string subtitle, params Control[] actions)
        {
            Panel h = new Panel();
            h.Dock = DockStyle.Top;
            h.Height = 52;
            h.BackColor = Color.Transparent;
            h.Padding = new Padding(0, 0, 0, 10);

            Label lt = new Label { Text = title, Font = new Font("Segoe UI", 13f, FontStyle.Bold), ForeColor = Color.FromArgb(15, 23, 42), AutoSize = true, Location = new Point(0, 0), UseMnemonic = false };
            Label ls = new Label { Text = subtitle, Font = new Font("Segoe UI", 8.5f, FontStyle.Regular), ForeColor = Color.FromArgb(100, 116, 139), AutoSize = true, Location = new Point(0, 26), UseMnemonic = false };

            h.Controls.Add(lt);
            h.Controls.Add(ls);

            // The action row is added only when actions are passed, so views without buttons get a
            // header holding just the two labels.
            if (actions != null && actions.Length > 0)
            {
                FlowLayoutPanel actionRow = new FlowLayoutPanel();
                actionRow.Dock = DockStyle.Right;
                actionRow.AutoSize = true;
                actionRow.FlowDirection = FlowDirection.RightToLeft;
                actionRow.WrapContents = false;

                foreach (Control c in actions)
                    actionRow.Controls.Add(c);

                h.Controls.Add(actionRow);
            }

            return h;
        }

        private Panel CreateGridCard(DataGridView grid)
        {
            Panel card = new Panel();
            card.Dock = DockStyle.Fill;
            card.BackColor = Color.White;
            // The one-pixel padding keeps the child grid off the border drawn in Paint. That
            // rectangle stops at Width-1 and Height-1 so its right and bottom lines stay inside
            // the panel.
            card.Padding = new Padding(1);
            card.Paint += delegate(object s, PaintEventArgs e) {
                using (Pen p = new Pen(Color.FromArgb(226, 232, 240), 1))
                    e.Graphics.DrawRectangle(p, 0, 0, card.Width - 1, card.Height - 1);
            };
            card.Controls.Add(grid);
            return card;
        }

        /// <summary>
        /// Expects the card to be Fill-docked, as CreateGridCard makes it. The header is pushed to
        /// the back so it docks at the top first, and the card takes the rest.
        /// </summary>
        private void SetupView(Panel header, Panel card)
        {
            pnlContent.Controls.Add(card);
            pnlContent.Controls.Add(header);
            header.SendToBack();
            card.BringToFront();
        }

        /// <summary>
        /// Prefers the first fully selected row and falls back to the current cell's row. The row's
        /// Tag must hold a Category; any other Tag, or no grid, gives null.
        /// </summary>
        private Category GetSelectedCategory()
        {
            if (gridCategories != null && gridCategories.SelectedRows.Count > 0) return gridCategories.SelectedRows[0].Tag as Category;
            if (gridCategories != null && gridCategories.CurrentRow != null) return gridCategories.CurrentRow.Tag as Category;
            return null;
        }

        /// <summary>
        /// Uses the same selection fallback as GetSelectedCategory, applied to the item grid and
        /// ItemMaster tags.
        /// </summary>
        private ItemMaster GetSelectedItem()
        {
            if (gridItems != null && gridItems.SelectedRows.Count > 0) return gridItems.SelectedRows[0].Tag as ItemMaster;
            if (gridItems != null && gridItems.CurrentRow != null) return gridItems.CurrentRow.Tag as ItemMaster;
            return null;
        }
    }
}
