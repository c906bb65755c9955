/*
 * Checks for and records a signed activation code, and shows a modal prompt when none is present.
 * EnsureActivated first calls IsActive, which reads the saved file and passes its text to IsValid.
 * If that fails, it shows a dialog whose Activate button calls Install. Install runs IsValid again
 * and only writes the code to the per-user file after it passes, so a saved file holds only a code
 * that verified when it was installed.
 */
using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal static class Activation
{
    /// <summary>
    /// Per-user location under LocalApplicationData. IsActive reads it and Install writes it.
    /// </summary>
    private static readonly string LicensePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TakeSynch", "activation.txt");

    public static bool IsActive()
    {
        try
        {
            FileInfo info = new FileInfo(LicensePath);
            // The 512-byte cap matches the text box's MaxLength and keeps large files from being
            // read. A valid code is 379 characters: 4 for "TS1.", 32 hex, 1 dot and 342 signature
            // characters.
            return info.Exists && info.Length <= 512 && IsValid(File.ReadAllText(LicensePath));
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    public static bool IsValid(string code)
    {
        string normalized = (code ?? "").Trim();
        // The anchored pattern fixes every length and character set. This keeps the Split and
        // Base64 decoding below from failing on malformed input.
        if (!Regex.IsMatch(normalized, @"\ATS1\.[0-9a-f]{32}\.[A-Za-z0-9_-]{342}\z")) return false;
        string[] parts = normalized.Split('.');
        // Converts the base64url segment to standard Base64. The 342 characters need "==" padding
        // and decode to 256 bytes.
        byte[] signature = Convert.FromBase64String(parts[2].Replace('-', '+').Replace('_', '/') + "==");
        // Only the hex segment, with this prefix, is covered by the signature. The "TS1" tag is
        // checked only by the regex.
        byte[] message = Encoding.UTF8.GetBytes("TakeSynch/v1/" + parts[1]);
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
        using (Stream keyStream = typeof(Activation).Assembly.GetManifestResourceStream("TakeSynchPublicKey.xml"))
        using (StreamReader key = new StreamReader(keyStream))
        {
            // Keeps the imported public key out of the machine's key container.
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(key.ReadToEnd());
            return rsa.VerifyData(message, "SHA256", signature);
        }
    }

    public static bool Install(string code)
    {
        if (!IsValid(code)) return false;
        Directory.CreateDirectory(Path.GetDirectoryName(LicensePath));
        // A unique temporary name means a failed write never leaves a partial activation file in
        // place.
        string temporaryPath = LicensePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporaryPath, code.Trim(), Encoding.ASCII);
            // File.Replace needs an existing target, and File.Move needs a missing one. That is
            // why the two branches exist.
            if (File.Exists(LicensePath)) File.Replace(temporaryPath, LicensePath, null);
            else File.Move(temporaryPath, LicensePath);
        }
        finally
        {
            // The temporary file is still present only if replacing or moving it failed.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
        return true;
    }

    public static bool EnsureActivated()
    {
        // The dialog appears only when no valid code is on disk.
        if (IsActive()) return true;
        using (Form dialog = new Form
        {
            Text = "Activate TakeSynch",
            ClientSize = new Size(500, 200),
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            BackColor = Color.FromArgb(12, 17, 34),
            ForeColor = Color.FromArgb(239, 243, 255),
            MaximizeBox = false,
            MinimizeBox = false,
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath),
            Font = new Font("Segoe UI", 10)
        })
        {
            Label title = new Label
            {
                Text = "Activate TakeSynch",
                AutoSize = true,
                Location = new Point(19, 16),
                Font = new Font(dialog.Font.FontFamily, 17, FontStyle.Bold)
            };
            Label instructions = new Label { Text = "Paste your activation code.", AutoSize = true, Location = new Point(21, 57) };
            TextBox code = new TextBox
            {
                AccessibleName = "Activation code",
                MaxLength = 512,
                Location = new Point(22, 83),
                Width = 456,
                BackColor = Color.FromArgb(25, 34, 59),
                ForeColor = dialog.ForeColor
            };
            Label feedback = new Label { AutoSize = true, Location = new Point(21, 116), ForeColor = Color.FromArgb(193, 135, 248) };
            Button activate = new Button
            {
                Text = "Activate",
                Location = new Point(369, 152),
                Width = 109,
                Height = 30,
                BackColor = Color.FromArgb(85, 221, 249),
                ForeColor = dialog.BackColor,
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false
            };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(251, 152), Width = 109, Height = 30, FlatStyle = FlatStyle.Flat };
            // OK is set only after a successful install, so the dialog stays open on invalid input
            // and shows feedback instead. Other exceptions from Install are not caught here.
            activate.Click += delegate
            {
                try
                {
                    if (Install(code.Text)) dialog.DialogResult = DialogResult.OK;
                    else feedback.Text = "This activation code is invalid.";
                }
                catch (IOException) { feedback.Text = "Could not save activation on this computer."; }
                catch (UnauthorizedAccessException) { feedback.Text = "Could not save activation on this computer."; }
            };
            dialog.Controls.AddRange(new Control[] { title, instructions, code, feedback, activate, cancel });
            // Enter triggers Activate, and Escape or the Cancel button closes the dialog with
            // Cancel.
            dialog.AcceptButton = activate;
            dialog.CancelButton = cancel;
            dialog.ActiveControl = code;
            // Closing the dialog any way other than a successful activation returns false.
            return dialog.ShowDialog() == DialogResult.OK;
        }
    }
}
