/*
 * Drives the main form through the sub-office screens and checks the results in the database, on
 * disk and in the windows that open. Each test starts from `Ui.Fresh()`. `Ui.Run` then takes one
 * action on the main form, followed by one handler for each window that action opens, listed in
 * the order they appear. Offices are kept in two places: `db.AttachedOffices` holds the full
 * records and `db.Offices` holds the names. The tests check that both stay in step through add,
 * edit, close, upload, update and delete, and that office settings and the email OTP check
 * persist.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TALDARIO.PostalInventory;
using TALDARIO.PostalInventory.Native;
using Xunit;

public class OfficeTests
{
    [Fact]
    public void SubOfficesAddEditCloseSearchPrintExportAndDelete()
    {
        var db = Ui.Fresh();
        string csv = Path.Combine(Ui.Root, "offices.csv");
        Ui.Run(form =>
        {
            Ui.Click(form, "Add Sub-Office");
            // Registering an active office also adds its name to the plain `Offices` name list.
            Assert.Equal(new[] { "Payyanur HO" }, db.Offices);
            Ui.Call(form, "ShowTab", "offices");
            Assert.Contains("BRANCH POST OFFICES (BO)", Ui.Text(form));
            // The edit dialog's handler unticks its only checkbox, which closes the office and
            // removes its name from `Offices`, though the grid still lists it.
            Ui.Click(form, "Edit Selected Office");
            Assert.Empty(db.Offices);
            var search = Ui.All<TextBox>(form).Single();
            // A search with no match must empty the grid; searching by pincode must bring back the
            // one office, now shown as Closed.
            search.Text = "nothing-like-this";
            Assert.Empty(Ui.Grid(form, "gridOffices").Rows.Cast<DataGridViewRow>());
            search.Text = "670307";
            Assert.Equal(new[] { "Closed" }, Ui.Column(Ui.Grid(form, "gridOffices"), "Status"));
            // With one office the directory preview must fit on one page, answered by
            // `PreviewPages(1)` below.
            Ui.Click(form, "Print Offices Directory");
            Ui.Click(form, "Export CSV");
            Ui.Click(form, "Delete Office");
            // Sixty extra offices push the same preview onto a second page. They are cleared
            // afterwards so the final emptiness checks test only the delete above.
            for (int n = 0; n < 60; n++) db.AttachedOffices.Add(new AttachedOffice { Name = "Branch " + n + " BO", Type = "BO", Active = true });
            Ui.Click(form, "Print Offices Directory");
            db.AttachedOffices.Clear();
        },
        f =>
        {
            Ui.At<TextBox>(f, 20).Text = "Payyanur HO";
            Ui.At<ComboBox>(f, 56).SelectedIndex = 3;
            Ui.At<TextBox>(f, 92).Text = "670307";
            Ui.Click(f, "Register Sub-Office");
        },
        f => { Ui.All<CheckBox>(f).Single().Checked = false; Ui.Click(f, "Save Changes"); },
        Ui.PreviewPages(1), Ui.FileName(csv), Ui.Answer("exported successfully"), Ui.Answer("Payyanur HO", "Yes"), Ui.PreviewPages(2));
        // The export must quote every field, so names with spaces or commas survive as one CSV
        // column.
        Assert.Contains("\"Payyanur HO\",\"HO\",\"670307\"", File.ReadAllText(csv));
        Assert.Empty(db.AttachedOffices);
        Assert.Empty(Repository.DB.Offices);
    }

    [Fact]
    public void UploadOfficesFromAFileThenUpdateFromPastedText()
    {
        var db = Ui.Fresh();
        string file = Path.Combine(Ui.Root, "upload.csv");
        string template = Path.Combine(Ui.Root, "template.csv");
        Directory.CreateDirectory(Ui.Root);
        // The upload holds a quoted address containing a comma, a type written out as "Branch
        // Office", and a short row with only four columns.
        File.WriteAllText(file, "Office Name,Type,Pincode,Officer In-Charge,Designation,Phone,Email,Address\n\"Alavil SO\",SO,670008,S. T. Kumar,,9000000001,alavil@example.in,\"Main Road, Alavil\"\nKalliasseri BO,Branch Office,670562,L. G. Das\n");
        Form upload = null;
        Ui.Run(form =>
        {
            Ui.Call(form, "ShowTab", "offices");
            // The button is clicked twice. The first dialog imports the file and the second pastes
            // a tab-separated update.
            Ui.Click(form, "Upload Offices CSV");
            Ui.Click(form, "Upload Offices CSV");
        },
        f => { upload = f; Ui.Click(f, "Select CSV File to Upload"); Ui.Click(f, "Process & Import Offices"); },
        Ui.FileName(file), Ui.Answer("Newly Added Offices: 2"),
        f => { Ui.Click(f, "Download Sample CSV Template"); Ui.All<TextBox>(f).Single().Text = "Alavil SO\tSO\t670009\tP. Menon"; Ui.Click(f, "Process & Import Offices"); },
        Ui.FileName(template), Ui.Answer("Template Saved"), Ui.Answer("Updated Existing Offices: 1"));

        var alavil = db.AttachedOffices.Single(o => o.Name == "Alavil SO");
        // The pasted row carries no address, so the update rebuilds it as name and pincode. The
        // empty designation is filled from the type, SO giving Sub Postmaster.
        Assert.Equal(("670009", "P. Menon", "Sub Postmaster (SPM)", "Alavil SO - 670009"), (alavil.Pincode, alavil.OfficerInCharge, alavil.Designation, alavil.Address));
        // The email is absent from the pasted row, so the value from the first upload must stay.
        Assert.Equal("alavil@example.in", alavil.ContactEmail);
        var bo = db.AttachedOffices.Single(o => o.Name == "Kalliasseri BO");
        // "Branch Office" is stored as BO, and a missing designation and address get the BO
        // defaults.
        Assert.Equal(("BO", "Branch Postmaster (BPM)", "Kalliasseri BO - 670562"), (bo.Type, bo.Designation, bo.Address));
        Assert.Equal(new[] { "Alavil SO", "Kalliasseri BO" }, db.Offices);
        Assert.StartsWith("Office Name,Type,Pincode", File.ReadAllText(template));
    }

    [Fact]
    public void OfficeProfileSavesAndTheHeaderFollows()
    {
        var db = Ui.Fresh();
        Ui.Run(form =>
        {
            Ui.Call(form, "ShowTab", "settings");
            Ui.All<TextBox>(form).First(t => t.Text == db.Settings.OfficeName).Text = "Kannur Head Post Office";
            Ui.Click(form, "Save & Update Office Details");
            // The header label shows the office name in capitals as soon as it is saved.
            Assert.Contains("KANNUR HEAD POST OFFICE", Ui.Field<Label>(form, "lblHeaderBrand").Text);
        }, Ui.Answer("Office Details Saved Successfully!"));
        // Reloading from disk proves the new name was written, not just kept in memory.
        Repository.Initialize();
        Assert.Equal("Kannur Head Post Office", Repository.DB.Settings.OfficeName);
    }

    [Fact]
    public void EmailOtpArrivesAsMailAndOnlyItsCodeVerifies()
    {
        var db = Ui.Fresh();
        db.Settings.EmailVerified = false;
        string mail = Path.Combine(Ui.WebRoot, "mail");
        // Earlier runs may have left mail behind, so the folder is cleared to make "exactly one
        // .eml" mean this run's message.
        if (Directory.Exists(mail)) Directory.Delete(mail, true);
        string code = null;
        Ui.Run(form =>
        {
            Ui.Call(form, "ShowTab", "settings");
            Ui.Click(form, "Verify Email OTP");
        },
        f =>
        {
            Ui.WaitFor(() => Directory.Exists(mail) && Directory.GetFiles(mail, "*.eml").Length == 1);
            string eml = File.ReadAllText(Directory.GetFiles(mail, "*.eml")[0]);
            Assert.Contains("To: " + db.Settings.Email, eml);
            code = System.Text.RegularExpressions.Regex.Match(eml, @"is: (\d{6})").Groups[1].Value;
            var box = Ui.All<TextBox>(f).Single();
            // The wrong code is picked so it can never equal the real six-digit code.
            box.Text = code == "123456" ? "654321" : "123456";
            Ui.Click(f, "Verify OTP");
            box.Text = code;
            Ui.Click(f, "Verify OTP");
        }, Ui.Answer("Invalid OTP Code!"), Ui.Answer("verified successfully"));
        Assert.True(Repository.DB.Settings.EmailVerified);

        Repository.DB.Settings.EmailVerified = false;
        // With the server address pointed where the send fails, the app must report that the code
        // could not be sent.
        Repository.DB.Settings.ServerUrl = "http://localhost:1";
        Form otp = null;
        bool told = false;
        // The OTP window and the failure message may open in either order, so one handler serves
        // both. It closes the OTP window once both have been seen.
        Action<Form> unsent = f =>
        {
            if (f.Text.StartsWith("Security Verification")) otp = f;
            else { Ui.Answer("could not be sent")(f); told = true; }
            if (otp != null && told) otp.Close();
        };
        Ui.Run(form =>
        {
            Ui.Call(form, "ShowTab", "settings");
            Ui.Click(form, "Verify Email OTP");
        }, unsent, unsent);
    }
}
