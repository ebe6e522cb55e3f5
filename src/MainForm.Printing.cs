/*
 * Draws three printable documents with System.Drawing.Printing and shows each one in a print
 * preview dialog: a supply covering letter for one SupplyDispatch, the history sheet of one asset,
 * and a divisional stock register that lists every item. Each print method builds a PrintDocument
 * whose PrintPage handler draws the page from the top margin and moves a running y position down
 * by fixed amounts. A counter of the next row to draw is captured by the handler, and BeginPrint
 * resets it to zero so every preview or print pass starts at the first row. When the next row
 * would cross the bottom margin, the handler saves the row index, sets HasMorePages and returns,
 * so the headings are drawn again on each continuation page. ViewSelectedAssetCard picks a history
 * sheet from the grid, and ShowAssetHistorySheet shows it in a modal form whose print button calls
 * PrintAssetHistorySheet.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Printing;
using static TALDARIO.PostalInventory.Repository;

namespace TALDARIO.PostalInventory.Native
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Lays out the supply letter for one dispatch (letterhead, addressee, reference and date,
        /// subject, message, a table of serial numbers, a footer note and the signatory block) and
        /// opens it in a print preview.
        /// </summary>
        private void PrintSupplyLetter(SupplyDispatch sup)
        {
            PrintDocument pd = new PrintDocument();
            // PaperSize is measured in hundredths of an inch, so 827 by 1169 is 8.27 by 11.69
            // inches.
            pd.DefaultPageSettings.PaperSize = new PaperSize("A4", 827, 1169); // Standard A4 size
            pd.DefaultPageSettings.Margins = new Margins(50, 50, 50, 50);
            // The PrintPage handler reads and updates this shared counter between pages to
            // remember which serial row comes first on the next page.
            int nextSerial = 0;
            // Without this reset, a second pass, such as printing from the preview after it has
            // been rendered, would start at the index the last pass stopped at.
            pd.BeginPrint += (sender, e) => nextSerial = 0;

            pd.PrintPage += (sender, e) =>
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                using Font fontHindiTitle = new Font("Nirmala UI", 14f, FontStyle.Bold);
                using Font fontEnglishTitle = new Font("Times New Roman", 16f, FontStyle.Bold);
                using Font fontHindiOffice = new Font("Nirmala UI", 13.5f, FontStyle.Bold);
                using Font fontEnglishOffice = new Font("Times New Roman", 15f, FontStyle.Bold);
                using Font fontSubject = new Font("Times New Roman", 11.5f, FontStyle.Bold);
                using Font fontBody = new Font("Times New Roman", 11f, FontStyle.Regular);
                using Font fontFooterNote = new Font("Times New Roman", 13f, FontStyle.Bold);
                using Font fontTableHeader = new Font("Times New Roman", 10.5f, FontStyle.Bold);
                using Font fontTableBody = new Font("Times New Roman", 10f, FontStyle.Regular);

                int marginLeft = e.MarginBounds.Left;
                int marginTop = e.MarginBounds.Top;
                int marginWidth = e.MarginBounds.Width;
                // GetDivisionCity, the office titles and the settings are read again for every
                // page, because the whole letterhead is redrawn each time.
                string divCity = GetDivisionCity();
                string pincode = Repository.DB.Settings.Pincode;
                // An empty or blank pincode falls back to the fixed value shown here.
                if (string.IsNullOrWhiteSpace(pincode)) pincode = "812 001";
                // A six-character pincode with no space is split after its third character, so
                // "123456" becomes "123 456". Values of any other length, or that already contain
                // a space, are used unchanged.
                if (pincode.Length == 6 && !pincode.Contains(" "))
                {
                    pincode = pincode.Substring(0, 3) + " " + pincode.Substring(3);
                }

                string titleHi = "भारतीय डाक विभाग";
                string titleEn = "Department of Posts";
                string officeHi = GetHindiOfficeTitle();
                string officeEn = GetEnglishOfficeTitle();

                // Centred strings are anchored at the horizontal middle of the margin box. The y
                // offsets that follow are fixed steps sized to each font.
                StringFormat centerFormat = new StringFormat { Alignment = StringAlignment.Center };
                g.DrawString(titleHi, fontHindiTitle, Brushes.Black, marginLeft + (marginWidth / 2), marginTop, centerFormat);
                marginTop += 24;
                g.DrawString(titleEn, fontEnglishTitle, Brushes.Black, marginLeft + (marginWidth / 2), marginTop, centerFormat);
                marginTop += 26;
                g.DrawString(officeHi, fontHindiOffice, Brushes.Black, marginLeft + (marginWidth / 2), marginTop, centerFormat);
                marginTop += 24;
                g.DrawString(officeEn, fontEnglishOffice, Brushes.Black, marginLeft + (marginWidth / 2), marginTop, centerFormat);
                marginTop += 34;

                g.DrawString("To, ….. Copy", fontBody, Brushes.Black, marginLeft, marginTop);
                marginTop += 20;
                g.DrawString("The Sub-Postmaster", fontBody, Brushes.Black, marginLeft, marginTop);
                marginTop += 20;
                // The leading spaces indent the target office under the addressee line.
                g.DrawString("         " + sup.TargetOffice, fontBody, Brushes.Black, marginLeft, marginTop);
                marginTop += 20;
                g.DrawString(".", fontBody, Brushes.Black, marginLeft, marginTop);
                marginTop += 24;

                string refNoText = "No:-" + sup.LetterNumber;
                // DispatchDate is stored as text. If it parses as a date it is shown as
                // dd.MM.yyyy; otherwise the raw text is printed unchanged.
                string dateText = DateTime.TryParse(sup.DispatchDate, out DateTime dVal) ? dVal.ToString("dd.MM.yyyy") : sup.DispatchDate;
                string datedAt = string.Format("Dated at {0} the {1}", divCity, dateText);

                g.DrawString(refNoText, fontBody, Brushes.Black, marginLeft, marginTop);
                StringFormat rightFormat = new StringFormat { Alignment = StringAlignment.Far };
                // Far alignment anchored at the right margin makes the date line end flush with
                // the right edge, on the same line as the reference number.
                g.DrawString(datedAt, fontBody, Brushes.Black, marginLeft + marginWidth, marginTop, rightFormat);
                marginTop += 28;

                // If the item name already starts with a count of one ("One ", "1 " or "01 ",
                // ignoring case), it is used as it stands. Otherwise a count is added in front: a
                // Quantity of 3 with "Printer" gives "3 Printer", and a Quantity of 1 or less
                // gives "One Printer".
                string qtyText;
                if (sup.ItemName.StartsWith("One ", StringComparison.OrdinalIgnoreCase) || sup.ItemName.StartsWith("1 ", StringComparison.OrdinalIgnoreCase) || sup.ItemName.StartsWith("01 ", StringComparison.OrdinalIgnoreCase))
                {
                    qtyText = sup.ItemName;
                }
                else
                {
                    qtyText = string.Format("{0} {1}", sup.Quantity > 1 ? sup.Quantity.ToString() : "One", sup.ItemName);
                }

                string subjectLine = string.Format("Sub: -Regarding Supply of {0} for {1}", qtyText, sup.TargetOffice);
                g.DrawString(subjectLine, fontSubject, Brushes.Black, marginLeft, marginTop);
                marginTop += 26;

                string messageText = string.Format("The following {0} are being sent herewith N/A.  Please make entry of same in Asset Register, maintain History Sheets and 3rd Copy of invoice no. mentioned above may please be returned under proper receipt. The detail is mentioned below:-", sup.ItemName);
                // The message wraps inside a box 55 high and anything past it is clipped. The y
                // position then moves 60 to leave a small gap before the table.
                RectangleF msgRect = new RectangleF(marginLeft, marginTop, marginWidth, 55);
                g.DrawString(messageText, fontBody, Brushes.Black, msgRect);
                marginTop += 60;

                // These are the widths of the first four table columns, 620 in total. The fifth
                // column, Receiving Official, takes the rest of the margin width; with the A4 size
                // and 50 margins set above, the margin box is 727 wide, which leaves 107.
                int col1 = 50, col2 = 150, col3 = 220, col4 = 200;
                int tableX = marginLeft, rowHeight = 26;

                // The header row gets a light fill, an outer border and a divider at each running
                // sum of the column widths.
                g.FillRectangle(new SolidBrush(Color.FromArgb(248, 250, 252)), tableX, marginTop, marginWidth, rowHeight);
                g.DrawRectangle(Pens.Black, tableX, marginTop, marginWidth, rowHeight);
                g.DrawLine(Pens.Black, tableX + col1, marginTop, tableX + col1, marginTop + rowHeight);
                g.DrawLine(Pens.Black, tableX + col1 + col2, marginTop, tableX + col1 + col2, marginTop + rowHeight);
                g.DrawLine(Pens.Black, tableX + col1 + col2 + col3, marginTop, tableX + col1 + col2 + col3, marginTop + rowHeight);
                g.DrawLine(Pens.Black, tableX + col1 + col2 + col3 + col4, marginTop, tableX + col1 + col2 + col3 + col4, marginTop + rowHeight);

                g.DrawString("Sl. No", fontTableHeader, Brushes.Black, tableX + 8, marginTop + 5);
                g.DrawString("Office Name", fontTableHeader, Brushes.Black, tableX + col1 + 8, marginTop + 5);
                g.DrawString("Item", fontTableHeader, Brushes.Black, tableX + col1 + col2 + 8, marginTop + 5);
                g.DrawString("Serial No", fontTableHeader, Brushes.Black, tableX + col1 + col2 + col3 + 8, marginTop + 5);
                g.DrawString("Receiving Official", fontTableHeader, Brushes.Black, tableX + col1 + col2 + col3 + col4 + 6, marginTop + 5);
                marginTop += rowHeight;

                // With serial numbers, one row is drawn per serial, starting at nextSerial so a
                // continuation page picks up where the last page stopped. Without them, the else
                // branch draws a single summary row.
                if (sup.SerialNumbers != null && sup.SerialNumbers.Count > 0)
                {
                    for (int i = nextSerial; i < sup.SerialNumbers.Count; i++)
                    {
                        int serialRowH = 28;
                        // If a 28-high row would pass the bottom margin, the current index is
                        // saved and another page is requested, and this page ends with the table
                        // unfinished.
                        if (marginTop + serialRowH > e.MarginBounds.Bottom) { nextSerial = i; e.HasMorePages = true; return; }
                        g.DrawRectangle(Pens.Black, tableX, marginTop, marginWidth, serialRowH);
                        g.DrawLine(Pens.Black, tableX + col1, marginTop, tableX + col1, marginTop + serialRowH);
                        g.DrawLine(Pens.Black, tableX + col1 + col2, marginTop, tableX + col1 + col2, marginTop + serialRowH);
                        g.DrawLine(Pens.Black, tableX + col1 + col2 + col3, marginTop, tableX + col1 + col2 + col3, marginTop + serialRowH);
                        g.DrawLine(Pens.Black, tableX + col1 + col2 + col3 + col4, marginTop, tableX + col1 + col2 + col3 + col4, marginTop + serialRowH);

                        // The serial-number cell and the office name appear only on the first
                        // serial row, so both show once across all pages.
                        if (i == 0)
                        {
                            g.DrawString("01", fontTableBody, Brushes.Black, tableX + 14, marginTop + 6);
                            g.DrawString(sup.TargetOffice, fontTableBody, Brushes.Black, new RectangleF(tableX + col1 + 8, marginTop + 6, col2 - 12, serialRowH - 8));
                        }

                        // Each serial row describes a single piece: names that already start with
                        // a count of one are kept, and the rest get the prefix "01 Pc ".
                        string itemDetailsStr;
                        if (sup.ItemName.StartsWith("01 ", StringComparison.OrdinalIgnoreCase) || sup.ItemName.StartsWith("1 ", StringComparison.OrdinalIgnoreCase) || sup.ItemName.StartsWith("One ", StringComparison.OrdinalIgnoreCase))
                        {
                            itemDetailsStr = sup.ItemName;
                        }
                        else
                        {
                            itemDetailsStr = string.Format("01 Pc {0}", sup.ItemName);
                        }
                        g.DrawString(itemDetailsStr, fontTableBody, Brushes.Black, new RectangleF(tableX + col1 + col2 + 8, marginTop + 6, col3 - 12, serialRowH - 8));
                        g.DrawString(sup.SerialNumbers[i], fontTableBody, Brushes.Black, tableX + col1 + col2 + col3 + 8, marginTop + 6);
                        marginTop += serialRowH;
                    }
                }
                else
                {
                    int singleRowH = 28;
                    g.DrawRectangle(Pens.Black, tableX, marginTop, marginWidth, singleRowH);
                    g.DrawLine(Pens.Black, tableX + col1, marginTop, tableX + col1, marginTop + singleRowH);
                    g.DrawLine(Pens.Black, tableX + col1 + col2, marginTop, tableX + col1 + col2, marginTop + singleRowH);
                    g.DrawLine(Pens.Black, tableX + col1 + col2 + col3, marginTop, tableX + col1 + col2 + col3, marginTop + singleRowH);
                    g.DrawLine(Pens.Black, tableX + col1 + col2 + col3 + col4, marginTop, tableX + col1 + col2 + col3 + col4, marginTop + singleRowH);

                    g.DrawString("01", fontTableBody, Brushes.Black, tableX + 14, marginTop + 6);
                    g.DrawString(sup.TargetOffice, fontTableBody, Brushes.Black, new RectangleF(tableX + col1 + 8, marginTop + 6, col2 - 12, singleRowH - 8));
                    
                    // D2 pads the quantity to at least two digits, so a Quantity of 5 prints as
                    // "05 Nos ...". The Serial No column holds a fixed text in this case.
                    string itemDetailText = string.Format("{0:D2} Nos {1}", sup.Quantity, sup.ItemName);
                    g.DrawString(itemDetailText, fontTableBody, Brushes.Black, new RectangleF(tableX + col1 + col2 + 8, marginTop + 6, col3 - 12, singleRowH - 8));
                    g.DrawString("Consumable / General Stock", fontTableBody, Brushes.Black, tableX + col1 + col2 + col3 + 8, marginTop + 6);
                    marginTop += singleRowH;
                }

                // The footer and signature need about 110 units below the table. If they don't
                // fit, nextSerial is set to the serial count, so on the next page the serial loop
                // draws no rows and only the repeated header and the footer are printed.
                if (marginTop + 110 > e.MarginBounds.Bottom) { nextSerial = sup.SerialNumbers.Count; e.HasMorePages = true; return; }
                marginTop += 18;
                g.DrawString("Kindly maintain history sheets and arrange to return the old.", fontFooterNote, Brushes.Black, marginLeft, marginTop);
                marginTop += 50;

                // If no signatory designation is set in the settings, a fixed designation is used
                // instead.
                string sigTitle = !string.IsNullOrWhiteSpace(Repository.DB.Settings.SignatoryDesignation) ? Repository.DB.Settings.SignatoryDesignation : "Supdt. of Post Offices";
                // The division city appears twice. For example, a city of "X" and pincode "123
                // 456" give "X Dn, X- 123 456".
                string sigLoc = string.Format("{0} Dn, {0}- {1}", divCity, pincode);

                g.DrawString(sigTitle, fontSubject, Brushes.Black, marginLeft + marginWidth, marginTop, rightFormat);
                marginTop += 20;
                g.DrawString(sigLoc, fontSubject, Brushes.Black, marginLeft + marginWidth, marginTop, rightFormat);
            };

            // The preview dialog runs the document itself when it is shown. Disposing the dialog
            // after ShowDialog returns ends the preview once the user closes it.
            using (PrintPreviewDialog ppd = new PrintPreviewDialog())
            {
                ppd.Document = pd;
                ppd.Width = 920;
                ppd.Height = 750;
                ppd.ShowDialog(this);
            }
        }

        /// <summary>
        /// Picks the history sheet to show in this order: the first selected grid row, then the
        /// current row, then the first sheet in the database. It stops with a message when no
        /// sheets exist.
        /// </summary>
        private void ViewSelectedAssetCard()
        {
            // This check comes first because the final fallback indexes DB.HistorySheets[0].
            if (DB.HistorySheets.Count == 0)
            {
                MessageBox.Show("No electronic assets tracked in the system yet.", "No Assets", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            ProductHistorySheet h = null;
            if (gridHistory != null && gridHistory.SelectedRows.Count > 0)
            {
                // Grid rows carry their ProductHistorySheet in Tag. The as cast gives null for
                // rows tagged with something else, which lets the next fallback run.
                h = gridHistory.SelectedRows[0].Tag as ProductHistorySheet;
            }
            if (h == null && gridHistory != null && gridHistory.CurrentRow != null)
            {
                h = gridHistory.CurrentRow.Tag as ProductHistorySheet;
            }
            if (h == null)
            {
                h = DB.HistorySheets[0];
            }

            ShowAssetHistorySheet(h);
        }

        /// <summary>
        /// Builds and shows a modal form with a coloured header band, an equipment details group, a
        /// list of timeline entries and buttons to print or close. A null sheet returns without
        /// showing anything.
        /// </summary>
        private void ShowAssetHistorySheet(ProductHistorySheet h)
        {
            if (h == null) return;
            using Form dlg = CreateModalForm("Electronic Asset History Sheet - " + h.SerialNumber, 640, 560);

            Panel headerBand = new Panel
            {
                Dock = DockStyle.Top,
                Height = 65,
                BackColor = Color.FromArgb(215, 25, 32),
                Padding = new Padding(20, 12, 20, 12)
            };
            // UseMnemonic is false so that an ampersand in the text is drawn as it is, not as a
            // keyboard access marker.
            Label lblHeaderTitle = new Label
            {
                Text = "DEPARTMENT OF POSTS • ELECTRONIC ASSET HISTORY SHEET",
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                ForeColor = Color.White,
                Location = new Point(20, 10),
                AutoSize = true,
                UseMnemonic = false
            };
            // The serial number is joined into the subheading as it stands.
            Label lblHeaderSub = new Label
            {
                Text = "Hardware Serial No: " + h.SerialNumber + "  •  Form MS-14 Asset Audit Record",
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(254, 226, 226),
                Location = new Point(20, 34),
                AutoSize = true,
                UseMnemonic = false
            };
            headerBand.Controls.Add(lblHeaderTitle);
            headerBand.Controls.Add(lblHeaderSub);
            dlg.Controls.Add(headerBand);

            GroupBox gbInfo = new GroupBox
            {
                Text = "Equipment Particulars & Current Custody",
                Location = new Point(20, 75),
                Size = new Size(584, 175),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };

            // The labels on the left are fixed-size boxes two lines tall, with the caption on one
            // line and the value below it. The labels on the right are single lines that size
            // themselves.
            Label lblItemName = new Label { Text = "Item Name:\n" + h.ItemName, Location = new Point(16, 24), Size = new Size(270, 36), Font = new Font("Segoe UI", 8.5f, FontStyle.Regular) };
            Label lblMake = new Label { Text = "Make / Model:\n" + h.Make + " " + h.Model, Location = new Point(16, 68), Size = new Size(270, 36), Font = new Font("Segoe UI", 8.5f, FontStyle.Regular) };
            Label lblGem = new Label { Text = "GeM Order No:\n" + h.GemOrderNo, Location = new Point(16, 112), Size = new Size(270, 36), Font = new Font("Segoe UI", 8.5f, FontStyle.Regular) };

            Label lblPurchase = new Label { Text = "Purchase Date: " + h.PurchaseDate, Location = new Point(300, 24), AutoSize = true, Font = new Font("Segoe UI", 8.5f, FontStyle.Regular) };
            // A null SupplyDate means the asset has not been supplied yet, and it is shown as
            // still in store.
            Label lblSupply = new Label { Text = "Supply Date:   " + (h.SupplyDate ?? "In Store Balance"), Location = new Point(300, 50), AutoSize = true, Font = new Font("Segoe UI", 8.5f, FontStyle.Regular) };
            Label lblOffice = new Label { Text = "Current Office: " + h.SuppliedOffice, Location = new Point(300, 76), AutoSize = true, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), ForeColor = Color.FromArgb(215, 25, 32) };
            Label lblWarranty = new Label { Text = "Warranty:      " + h.WarrantyMonths + " Months", Location = new Point(300, 102), AutoSize = true, Font = new Font("Segoe UI", 8.5f, FontStyle.Regular) };
            Label lblStatus = new Label { Text = "Status:        " + h.Status, Location = new Point(300, 128), AutoSize = true, Font = new Font("Segoe UI", 8.5f, FontStyle.Regular) };

            gbInfo.Controls.AddRange(new Control[] { lblItemName, lblMake, lblGem, lblPurchase, lblSupply, lblOffice, lblWarranty, lblStatus });
            dlg.Controls.Add(gbInfo);

            GroupBox gbTrail = new GroupBox
            {
                Text = "Lifecycle Movement & Inspection Trail",
                Location = new Point(20, 260),
                Size = new Size(584, 185),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            ListBox lstTimeline = new ListBox
            {
                Location = new Point(16, 26),
                Size = new Size(550, 145),
                Font = new Font("Consolas", 8.5f),
                IntegralHeight = false
            };
            // Each timeline entry becomes one line in the form "[date] event", in the order stored
            // on the sheet.
            foreach (TimelineEntry te in h.Timeline)
            {
                lstTimeline.Items.Add(string.Format("[{0}] {1}", te.Date, te.Event));
            }
            gbTrail.Controls.Add(lstTimeline);
            dlg.Controls.Add(gbTrail);

            // The button's action captures this same sheet, so printing from the dialog prints the
            // sheet being viewed.
            Button btnPrintMs14 = CreatePrimaryButton("🖨️ Print Form MS-14 Sheet", () => PrintAssetHistorySheet(h));
            btnPrintMs14.Location = new Point(20, 465);
            btnPrintMs14.Height = 36;
            dlg.Controls.Add(btnPrintMs14);

            Button btnCloseDlg = CreateSecondaryButton("Close", () => dlg.Close());
            btnCloseDlg.Location = new Point(500, 465);
            btnCloseDlg.Height = 36;
            dlg.Controls.Add(btnCloseDlg);

            dlg.ShowDialog(this);
        }

        /// <summary>
        /// Prints one asset's history sheet as a numbered list of particulars followed by a paged
        /// table of timeline entries, instructions and a signature block. On every page the header
        /// and particulars are redrawn from the top margin.
        /// </summary>
        private void PrintAssetHistorySheet(ProductHistorySheet h)
        {
            if (h == null) return;

            PrintDocument pd = new PrintDocument();
            pd.DefaultPageSettings.PaperSize = new PaperSize("A4", 827, 1169);
            pd.DefaultPageSettings.Margins = new Margins(50, 50, 50, 50);
            // This holds the number of timeline entries already printed on earlier pages.
            // BeginPrint resets it for each new pass.
            int nextEntry = 0;
            pd.BeginPrint += (sender, e) => nextEntry = 0;

            pd.PrintPage += (sender, e) =>
            {
                Graphics g = e.Graphics;
                using Font fontMinistry = new Font("Times New Roman", 13f, FontStyle.Bold);
                using Font fontBody = new Font("Times New Roman", 10.5f, FontStyle.Regular);
                using Font fontHeading = new Font("Times New Roman", 10.5f, FontStyle.Bold);
                using Font fontTableBody = new Font("Times New Roman", 10f, FontStyle.Regular);
                using Font fontSerialBox = new Font("Segoe UI", 9f, FontStyle.Regular);
                using Font fontSerialBoxBold = new Font("Segoe UI", 9f, FontStyle.Bold);

                int left = e.MarginBounds.Left;
                int top = e.MarginBounds.Top;
                int width = e.MarginBounds.Width;

                StringFormat center = new StringFormat { Alignment = StringAlignment.Center };
                g.DrawString("DEPARTMENT OF POSTS, INDIA", fontMinistry, Brushes.Black, left + width / 2, top, center);
                top += 24;
                g.DrawString(Repository.DB.Settings.OfficeName, fontHeading, Brushes.Black, left + width / 2, top, center);
                top += 20;
                g.DrawString(Repository.DB.Settings.DivisionName + " • " + Repository.DB.Settings.Circle, fontBody, Brushes.Black, left + width / 2, top, center);
                top += 26;
                g.DrawString("ELECTRONIC ASSET HISTORY SHEET (FORM MS-14 / IT ASSET REGISTER)", fontHeading, Brushes.Black, left + width / 2, top, center);
                top += 26;

                g.DrawLine(Pens.Black, left, top, left + width, top);
                top += 14;

                g.DrawString("1. Hardware Serial Number:", fontHeading, Brushes.Black, left, top);
                // All values are drawn at a fixed offset of 240 from the left margin, so that they
                // line up in a second column after the numbered labels.
                g.DrawString(h.SerialNumber, fontHeading, Brushes.Black, left + 240, top);
                top += 20;
                g.DrawString("2. Description of Equipment:", fontHeading, Brushes.Black, left, top);
                g.DrawString(h.ItemName, fontTableBody, Brushes.Black, left + 240, top);
                top += 20;
                g.DrawString("3. Make & Model No:", fontHeading, Brushes.Black, left, top);
                g.DrawString(h.Make + " " + h.Model, fontTableBody, Brushes.Black, left + 240, top);
                top += 20;
                g.DrawString("4. GeM Procurement Order No:", fontHeading, Brushes.Black, left, top);
                g.DrawString(h.GemOrderNo, fontTableBody, Brushes.Black, left + 240, top);
                top += 20;
                g.DrawString("5. Date of Receipt in Store:", fontHeading, Brushes.Black, left, top);
                g.DrawString(h.PurchaseDate, fontTableBody, Brushes.Black, left + 240, top);
                top += 20;
                g.DrawString("6. Date of Issue / Supply:", fontHeading, Brushes.Black, left, top);
                // A null supply date is printed as a store balance, as in the on-screen dialog.
                g.DrawString(h.SupplyDate ?? "In Divisional Store Balance", fontTableBody, Brushes.Black, left + 240, top);
                top += 20;
                g.DrawString("7. Current Office Location:", fontHeading, Brushes.Black, left, top);
                g.DrawString(h.SuppliedOffice, fontHeading, Brushes.Black, left + 240, top);
                top += 20;
                g.DrawString("8. Manufacturer Warranty:", fontHeading, Brushes.Black, left, top);
                g.DrawString(h.WarrantyMonths + " Months", fontTableBody, Brushes.Black, left + 240, top);
                top += 20;
                g.DrawString("9. Operational Working Status:", fontHeading, Brushes.Black, left, top);
                g.DrawString(h.Status, fontHeading, Brushes.Black, left + 240, top);
                top += 30;

                g.DrawString("LIFECYCLE MOVEMENT & INSPECTION AUDIT TRAIL:", fontHeading, Brushes.Black, left, top);
                top += 20;

                int tableTop = top;
                g.FillRectangle(Brushes.LightGray, left, tableTop, width, 24);
                g.DrawRectangle(Pens.Black, left, tableTop, width, 24);
                g.DrawString("Sl", fontSerialBoxBold, Brushes.Black, left + 8, tableTop + 4);
                g.DrawString("Date", fontSerialBoxBold, Brushes.Black, left + 40, tableTop + 4);
                g.DrawString("Transaction / Transfer / Audit Event", fontSerialBoxBold, Brushes.Black, left + 160, tableTop + 4);
                tableTop += 24;

                // slNo counts every entry from 1, including the ones skipped because they were
                // printed earlier, so numbering keeps going across pages.
                int slNo = 1;
                foreach (TimelineEntry te in h.Timeline)
                {
                    // Skips entries printed on earlier pages. For example, with nextEntry at 4,
                    // entries 1 to 4 are passed over and drawing resumes at 5.
                    if (slNo <= nextEntry) { slNo++; continue; }
                    // When a 24-high row would not fit, slNo - 1 is saved as the number of entries
                    // already printed, so the next page starts with this entry.
                    if (tableTop + 24 > e.MarginBounds.Bottom) { nextEntry = slNo - 1; e.HasMorePages = true; return; }
                    g.DrawRectangle(Pens.Black, left, tableTop, width, 24);
                    g.DrawString(slNo.ToString(), fontSerialBox, Brushes.Black, left + 8, tableTop + 4);
                    g.DrawString(te.Date, fontSerialBox, Brushes.Black, left + 40, tableTop + 4);
                    g.DrawString(te.Event, fontSerialBox, Brushes.Black, left + 160, tableTop + 4);
                    tableTop += 24;
                    slNo++;
                }

                // The instructions and signature need about 160 units. If they don't fit,
                // nextEntry is set to the entry count, so every row is skipped on the next page
                // and only the header, particulars and footer are drawn there.
                if (tableTop + 160 > e.MarginBounds.Bottom) { nextEntry = h.Timeline.Count; e.HasMorePages = true; return; }
                tableTop += 30;
                g.DrawString("Departmental Instructions:", fontHeading, Brushes.Black, left, tableTop);
                tableTop += 18;
                g.DrawString("1. This Electronic Asset Sheet must be preserved permanently in the Store MS-14 records.", fontTableBody, Brushes.Black, left + 10, tableTop);
                tableTop += 16;
                g.DrawString("2. Any transfer between Head Post Office and Sub Post Offices must be endorsed on this card.", fontTableBody, Brushes.Black, left + 10, tableTop);
                tableTop += 40;

                g.DrawString("Inspected & Verified By", fontHeading, Brushes.Black, left, tableTop);
                // The signatory lines are placed 240 in from the right margin so they form a
                // right-hand block opposite the verifier labels.
                g.DrawString(Repository.DB.Settings.SignatoryName, fontHeading, Brushes.Black, left + width - 240, tableTop);
                tableTop += 18;
                g.DrawString("Sub Postmaster / Store In-Charge", fontTableBody, Brushes.Black, left, tableTop);
                g.DrawString(Repository.DB.Settings.SignatoryDesignation, fontTableBody, Brushes.Black, left + width - 240, tableTop);
                tableTop += 16;
                g.DrawString(Repository.DB.Settings.OfficeName, fontTableBody, Brushes.Black, left + width - 240, tableTop);
            };

            using (PrintPreviewDialog ppd = new PrintPreviewDialog())
            {
                ppd.Document = pd;
                ppd.Width = 900;
                ppd.Height = 700;
                ppd.ShowDialog(this);
            }
        }

        /// <summary>
        /// Prints every item in DB.Items as a line with its name, category, stock with unit, and
        /// reorder level, continuing over as many pages as needed. No paper size or margins are
        /// set, so the printer's default page settings apply.
        /// </summary>
        private void PrintStockRegister()
        {
            PrintDocument pd = new PrintDocument();
            // This is the index of the first item to draw on the current page. BeginPrint resets
            // it so each pass starts from the first item.
            int nextItem = 0;
            pd.BeginPrint += (sender, e) => nextItem = 0;
            pd.PrintPage += (sender, e) =>
            {
                Graphics g = e.Graphics;
                int left = e.MarginBounds.Left;
                int top = e.MarginBounds.Top;
                int width = e.MarginBounds.Width;

                g.DrawString("DEPARTMENT OF POSTS - DIVISIONAL STOCK REGISTER", new Font("Segoe UI", 12f, FontStyle.Bold), Brushes.Black, left, top);
                top += 24;
                // The date is the current date at print time in the short format of the current
                // culture, not a stored value.
                g.DrawString(Repository.DB.Settings.DivisionName + " • " + DateTime.Now.ToShortDateString(), new Font("Segoe UI", 9f), Brushes.Gray, left, top);
                top += 26;

                g.DrawLine(Pens.Black, left, top, left + width, top);
                top += 10;

                int rowTop = top;
                g.DrawString("Item Name", new Font("Segoe UI", 9f, FontStyle.Bold), Brushes.Black, left, rowTop);
                g.DrawString("Category", new Font("Segoe UI", 9f, FontStyle.Bold), Brushes.Black, left + 320, rowTop);
                g.DrawString("Stock", new Font("Segoe UI", 9f, FontStyle.Bold), Brushes.Black, left + 460, rowTop);
                g.DrawString("Reorder", new Font("Segoe UI", 9f, FontStyle.Bold), Brushes.Black, left + 530, rowTop);
                rowTop += 20;

                using Font rowFont = new Font("Segoe UI", 8.5f), rowBoldFont = new Font("Segoe UI", 8.5f, FontStyle.Bold);
                // Each page starts its loop at nextItem. When an 18-high row would pass the bottom
                // margin, the index is saved and another page is requested.
                for (int i = nextItem; i < DB.Items.Count; i++)
                {
                    ItemMaster itm = DB.Items[i];
                    if (rowTop + 18 > e.MarginBounds.Bottom) { nextItem = i; e.HasMorePages = true; return; }
                    // The category is found by matching CategoryId. Items whose id matches no
                    // category are printed as "General".
                    Category cat = DB.Categories.Find(c => c.Id == itm.CategoryId);
                    string catName = cat != null ? cat.Name : "General";

                    g.DrawString(itm.Name, rowFont, Brushes.Black, left, rowTop);
                    g.DrawString(catName, rowFont, Brushes.Black, left + 320, rowTop);
                    g.DrawString(itm.Stock + " " + itm.Unit, rowBoldFont, Brushes.Black, left + 460, rowTop);
                    g.DrawString(itm.ReorderLevel.ToString(), rowFont, Brushes.Black, left + 530, rowTop);
                    rowTop += 18;
                }
            };

            using (PrintPreviewDialog ppd = new PrintPreviewDialog())
            {
                ppd.Document = pd;
                ppd.ShowDialog(this);
            }
        }
    }
}
