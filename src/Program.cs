/*
 * Stops at once unless activation succeeds, then builds a dark main window with one help button,
 * hands both to DesktopUpdates and runs the message loop.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    internal static void Main()
    {
        if (!Activation.EnsureActivated()) return;
        Form window = new Form
        {
            Text = "TakeSynch",
            ClientSize = new Size(500, 200),
            StartPosition = FormStartPosition.CenterScreen,
            BackColor = Color.FromArgb(12, 17, 34),
            ForeColor = Color.FromArgb(239, 243, 255),
            Font = new Font("Segoe UI", 10)
        };
        Button help = new Button { Location = new Point(19, 16), Width = 200, Height = 30, FlatStyle = FlatStyle.Flat };
        window.Controls.Add(help);
        // The busy callback always returns false, so an install is never held back as busy here.
        new DesktopUpdates(window, help, "takesynch", () => false, Activation.IsActive);
        Application.Run(window);
    }
}
