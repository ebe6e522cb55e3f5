/*
 * Plain data records for a postal stock inventory: office settings, licence state, categories,
 * items, GeM purchases, stock movements, dispatches, per-serial history sheets and attached
 * offices. PostalDatabase gathers them into one object whose constructor creates every list empty,
 * along with a sample-filled OfficeSettings and a fresh 48-hour trial licence. EnsureDefaults
 * refills blank settings fields. LicenseData.CanWrite decides from the licence's own timestamps
 * whether writes are allowed. ProductHistorySheet.InStock builds one serial's sheet by copying
 * fields from an ItemMaster and a PurchaseOrder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TALDARIO.PostalInventory.Native
{
    /// <summary>
    /// Office identity and signatory details; the constructor gives every property a sample value,
    /// so a new instance has no null fields.
    /// </summary>
    public class OfficeSettings
    {
        public string OfficeName { get; set; }
        public string Circle { get; set; }
        public string Pincode { get; set; }
        public string MobileNumber { get; set; }
        public string Email { get; set; }
        public bool EmailVerified { get; set; }
        public string OtpVerifiedAt { get; set; }
        public string UserName { get; set; }
        public string Designation { get; set; }
        public string DivisionName { get; set; }
        public string Address { get; set; }
        public string SignatoryName { get; set; }
        public string SignatoryDesignation { get; set; }
        public string OfficeNameHindi { get; set; }
        public string OfficeHeaderEnglish { get; set; }
        public string ServerUrl { get; set; }

        public OfficeSettings()
        {
            OfficeName = "Sampletown Head Post Office";
            Circle = "Kerala Circle";
            Pincode = "123456";
            MobileNumber = "+91 90000 00000";
            Email = "office.ho@postoffice.example";
            EmailVerified = true;
            // Round-trip "o" format in UTC, stamped at construction, so each new instance counts
            // as verified at the moment it is created.
            OtpVerifiedAt = DateTime.UtcNow.ToString("o");
            UserName = "R. K. Verma";
            Designation = "Senior Postmaster / ASPO";
            DivisionName = "Sampletown Postal Division";
            Address = "Head Post Office Complex, Sampletown, Kerala - 123456";
            SignatoryName = "R. K. Verma";
            SignatoryDesignation = "Senior Postmaster / ASPO";
            OfficeNameHindi = "कार्यालय- डाक अधीक्षक, नमूनापुर-800 000";
            OfficeHeaderEnglish = "O/o the Superintendent of Post Offices, Samplepur-800 000";
            ServerUrl = "http://localhost:5173";
        }

        /// <summary>
        /// Replaces only null, empty or whitespace fields and never touches EmailVerified or
        /// OtpVerifiedAt. UserName is filled from SignatoryName before SignatoryName is filled from
        /// UserName, so when only one of the pair is set, both end up equal; when both are blank,
        /// both get the sample name. Designation and SignatoryDesignation pair up the same way.
        /// </summary>
        public void EnsureDefaults()
        {
            if (String.IsNullOrWhiteSpace(OfficeName)) OfficeName = "Sampletown Head Post Office";
            if (String.IsNullOrWhiteSpace(Circle)) Circle = "Kerala Circle";
            if (String.IsNullOrWhiteSpace(Pincode)) Pincode = "123456";
            if (String.IsNullOrWhiteSpace(MobileNumber)) MobileNumber = "+91 90000 00000";
            if (String.IsNullOrWhiteSpace(Email)) Email = "office.ho@postoffice.example";
            if (String.IsNullOrWhiteSpace(UserName)) UserName = !String.IsNullOrWhiteSpace(SignatoryName) ? SignatoryName : "R. K. Verma";
            if (String.IsNullOrWhiteSpace(Designation)) Designation = !String.IsNullOrWhiteSpace(SignatoryDesignation) ? SignatoryDesignation : "Senior Postmaster / ASPO";
            // These run after OfficeName, Circle and Pincode are filled, so the derived text never
            // contains a blank part. For example, OfficeName "X", Circle "Y" and Pincode "123456"
            // give DivisionName "X, Y" and Address "X, Y - 123456".
            if (String.IsNullOrWhiteSpace(DivisionName)) DivisionName = OfficeName + ", " + Circle;
            if (String.IsNullOrWhiteSpace(Address)) Address = OfficeName + ", " + Circle + " - " + Pincode;
            if (String.IsNullOrWhiteSpace(SignatoryName)) SignatoryName = UserName;
            if (String.IsNullOrWhiteSpace(SignatoryDesignation)) SignatoryDesignation = Designation;
            if (String.IsNullOrWhiteSpace(OfficeNameHindi)) OfficeNameHindi = "कार्यालय- डाक अधीक्षक, नमूनापुर-800 000";
            if (String.IsNullOrWhiteSpace(OfficeHeaderEnglish)) OfficeHeaderEnglish = "O/o the Superintendent of Post Offices, Samplepur-800 000";
            if (String.IsNullOrWhiteSpace(ServerUrl)) ServerUrl = "http://localhost:5173";
        }
    }

    // Stock Movement tracking ledger
    public class StockMovement
    {
        public string Id { get; set; }
        public string Timestamp { get; set; }
        public string Type { get; set; }
        public string ItemId { get; set; }
        public string ItemName { get; set; }
        public int Change { get; set; }
        public int BalanceAfter { get; set; }
        public string RefNo { get; set; }
        public string Office { get; set; }
        public List<string> SerialNumbers { get; set; }

        public StockMovement()
        {
            // Starts empty rather than null, so callers can add serials right after construction.
            SerialNumbers = new List<string>();
        }
    }

    // Admin Supply / Dispatch Register
    public class SupplyDispatch
    {
        public string Id { get; set; }
        public string DispatchDate { get; set; }
        public string LetterNumber { get; set; }
        public string TargetOffice { get; set; }
        public string Remarks { get; set; }
        
        public string ItemId { get; set; }
        public string ItemName { get; set; }
        public int Quantity { get; set; }
        public List<string> SerialNumbers { get; set; }

        public string CreatedAt { get; set; }

        public SupplyDispatch()
        {
            // Starts empty rather than null, as in StockMovement.
            SerialNumbers = new List<string>();
        }
    }

    // Individual Product Lifecycle / History Sheet timeline element
    public class TimelineEntry
    {
        public string Date { get; set; }
        public string Event { get; set; }
    }

    public class ProductHistorySheet
    {
        public string Id { get; set; }
        public string SerialNumber { get; set; }
        public string ItemId { get; set; }
        public string ItemName { get; set; }
        public string Make { get; set; }
        public string Model { get; set; }
        public string PurchaseDate { get; set; }
        public string GemOrderNo { get; set; }
        public string SupplyDate { get; set; }
        public string SuppliedOffice { get; set; }
        public int WarrantyMonths { get; set; }
        public string Status { get; set; }
        public List<TimelineEntry> Timeline { get; set; }

        public ProductHistorySheet()
        {
            // The timeline starts empty; InStock adds the first entry.
            Timeline = new List<TimelineEntry>();
        }

        // The sheet of a serial taken on charge in the Divisional Store by a GeM purchase.
        public static ProductHistorySheet InStock(string serial, ItemMaster item, PurchaseOrder po)
        {
            // item and po are used without null checks, so a null argument throws
            // NullReferenceException. The Id joins the current UTC tick count with the serial, so
            // it differs for each tick and serial pair. SupplyDate is left null and Status is
            // IN_STOCK until later code changes it.
            var sheet = new ProductHistorySheet
            {
                Id = "hist-" + DateTime.UtcNow.Ticks + "-" + serial,
                SerialNumber = serial,
                ItemId = item.Id,
                ItemName = item.Name,
                Make = item.Make,
                Model = item.Model,
                PurchaseDate = po.PurchaseDate,
                GemOrderNo = po.GemOrderNo,
                WarrantyMonths = po.WarrantyMonths,
                Status = "IN_STOCK",
                SuppliedOffice = "Divisional Store (In Stock)"
            };
            // The first timeline entry is dated with the purchase date and names the order,
            // supplier and invoice. string.Format renders a null argument as empty text.
            sheet.Timeline.Add(new TimelineEntry { Date = po.PurchaseDate, Event = string.Format("Procured via GeM Order {0} from {1} (Inv: {2}). Taken on charge in Divisional Store.", po.GemOrderNo, po.Supplier, po.InvoiceNo) });
            return sheet;
        }
    }

    /// <summary>
    /// A new instance starts a 48-hour trial from the current UTC time.
    /// </summary>
    public class LicenseData
    {
        public string DeviceId { get; set; }
        public string TrialStartedAt { get; set; }
        public string Status { get; set; }
        public string Plan { get; set; }
        public string LicenseKey { get; set; }
        public string ActivatedAt { get; set; }
        public string ExpiresAt { get; set; }

        public LicenseData()
        {
            Status = "trial";
            Plan = "48-Hour Free Trial";
            LicenseKey = "TRIAL-ACTIVE";
            TrialStartedAt = DateTime.UtcNow.ToString("o");
            // CanWrite's trial path ignores this value and recomputes the end from TrialStartedAt,
            // so changing ExpiresAt alone does not extend a trial.
            ExpiresAt = DateTime.UtcNow.AddHours(48).ToString("o");
        }

        // Writes are allowed with an activated licence (until the ExpiresAt it carries), or within 48 hours of TrialStartedAt.
        public bool CanWrite()
        {
            // The comparison is ordinal and case-sensitive, so every status other than exactly
            // "activated", including "trial", takes the trial path. An activated licence with an
            // empty ExpiresAt never expires.
            if (Status == "activated")
                return string.IsNullOrEmpty(ExpiresAt) || ParseUtc(ExpiresAt) > DateTime.UtcNow;
            // For example, TrialStartedAt at 10:00 UTC on one day allows writes until just before
            // 10:00 UTC two days later. An unparseable timestamp becomes DateTime.MinValue, and
            // MinValue plus 48 hours is always in the past, so the result is false.
            return !string.IsNullOrEmpty(TrialStartedAt) && ParseUtc(TrialStartedAt).AddHours(48) > DateTime.UtcNow;
        }

        private static DateTime ParseUtc(string roundTrip)
        {
            DateTime value;
            // AssumeUniversal treats a string with no offset as UTC, and AdjustToUniversal
            // converts a string with an offset to UTC. Both results are therefore comparable with
            // DateTime.UtcNow; for example, 15:30+05:30 becomes 10:00 UTC. Parse failure yields
            // MinValue instead of throwing.
            return DateTime.TryParse(roundTrip, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value) ? value : DateTime.MinValue;
        }
    }

    public class Category
    {
        public string Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Active { get; set; }
    }

    public class ItemMaster
    {
        public string Id { get; set; }
        public string CategoryId { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Make { get; set; }
        public string Model { get; set; }
        public string Unit { get; set; }
        public int ReorderLevel { get; set; }
        public int Stock { get; set; }
        public string CreatedAt { get; set; }
    }

    // GeM Purchase Order / Inward Register
    public class PurchaseOrder
    {
        public string Id { get; set; }
        public string PurchaseDate { get; set; }
        public string GemOrderNo { get; set; }
        public string InvoiceNo { get; set; }
        public string Supplier { get; set; }
        public decimal InvoiceAmount { get; set; }
        public string ItemId { get; set; }
        public string ItemName { get; set; }
        public int Quantity { get; set; }
        /// <summary>
        /// InvoiceAmount, UnitCost and Quantity are stored independently; nothing here checks that
        /// they agree.
        /// </summary>
        public decimal UnitCost { get; set; }
        public int WarrantyMonths { get; set; }
        /// <summary>
        /// Starts empty rather than null, so inward serials can be added directly.
        /// </summary>
        public List<string> SerialNumbers { get; set; }

        public PurchaseOrder()
        {
            SerialNumbers = new List<string>();
        }
    }

    public class AttachedOffice
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Pincode { get; set; }
        public string OfficerInCharge { get; set; }
        public string Designation { get; set; }
        public string ContactPhone { get; set; }
        public string ContactEmail { get; set; }
        public string Address { get; set; }
        public bool Active { get; set; }
    }

    /// <summary>
    /// Root object holding all records. Settings and License start with their constructor defaults,
    /// so every new database begins with sample office details and a new trial.
    /// </summary>
    public class PostalDatabase
    {
        public OfficeSettings Settings { get; set; }
        public LicenseData License { get; set; }
        public List<Category> Categories { get; set; }
        public List<ItemMaster> Items { get; set; }
        public List<PurchaseOrder> Purchases { get; set; }
        public List<StockMovement> StockMovements { get; set; }
        public List<SupplyDispatch> Supplies { get; set; }
        public List<ProductHistorySheet> HistorySheets { get; set; }
        public List<AttachedOffice> AttachedOffices { get; set; }
        /// <summary>
        /// Plain office names held separately from AttachedOffices; nothing here keeps the two
        /// lists consistent.
        /// </summary>
        public List<string> Offices { get; set; }
        /// <summary>
        /// Being a List, it does not itself prevent duplicate keys.
        /// </summary>
        public List<string> RedeemedKeys { get; set; }

        public PostalDatabase()
        {
            Settings = new OfficeSettings();
            License = new LicenseData();
            Categories = new List<Category>();
            Items = new List<ItemMaster>();
            Purchases = new List<PurchaseOrder>();
            StockMovements = new List<StockMovement>();
            Supplies = new List<SupplyDispatch>();
            HistorySheets = new List<ProductHistorySheet>();
            AttachedOffices = new List<AttachedOffice>();
            Offices = new List<string>();
            RedeemedKeys = new List<string>();
        }
    }
}
