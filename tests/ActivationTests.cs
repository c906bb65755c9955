/*
 * Checks that a code of the expected shape but with a wrong signature is refused everywhere: in
 * the dialog, by IsValid, by Install and when found on disk. Nothing is left installed afterwards.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class ActivationTests
{
    /// <summary>
    /// Reading Ui.DataHome runs Ui's static constructor, which points XDG_DATA_HOME at a fresh temp
    /// folder before any test here calls Activation.
    /// </summary>
    private static readonly string LicensePath = Path.Combine(Ui.DataHome, "TakeSynch", "activation.txt");
    private static readonly string WellFormed = "TS1." + new string('a', 32) + "." + new string('A', 342);

    [Fact]
    public void StartAsksForActivationRefusesAnInvalidCodeAndCancelEndsTheProgram()
    {
        string dialogText = null;
        bool mainWindow = false;
        Ui.Drive(() => Program.Main(), async () =>
        {
            Form dialog = await Ui.Dialog();
            dialog.Controls.OfType<TextBox>().Single().Text = WellFormed;
            await Ui.Click(dialog, "Activate");
            dialogText = Ui.Text(dialog);
            await Ui.Click(dialog, "Cancel");
            mainWindow = Application.OpenForms.Cast<Form>().Any(form => form.Text == "TakeSynch");
        });
        Assert.StartsWith("Activate TakeSynch", dialogText);
        Assert.Contains("This activation code is invalid.", dialogText);
        Assert.False(mainWindow);
        Assert.False(File.Exists(LicensePath));
    }

    [Fact]
    public void IsValidRefusesMalformedCodesAndAWrongSignature()
    {
        Assert.False(Activation.IsValid(null));
        // Swaps only the three-character prefix and keeps the rest of the code unchanged.
        Assert.False(Activation.IsValid("TS2" + WellFormed.Substring(3)));
        Assert.False(Activation.IsValid(WellFormed + "A"));
        Assert.False(Activation.IsValid(" " + WellFormed + "\n"));
    }

    [Fact]
    public void InvalidCodesAreNeitherInstalledNorActive()
    {
        Assert.False(Activation.IsActive());
        Assert.False(Activation.Install(WellFormed));
        Assert.False(Directory.Exists(Path.GetDirectoryName(LicensePath)));
        // Writing the code straight to disk shows that IsActive checks the stored code, not just
        // that the file exists; the finally block removes the folder so later tests start
        // unlicensed.
        Directory.CreateDirectory(Path.GetDirectoryName(LicensePath));
        File.WriteAllText(LicensePath, WellFormed);
        try { Assert.False(Activation.IsActive()); }
        finally { Directory.Delete(Path.GetDirectoryName(LicensePath), true); }
    }
}
