/*
 * Stand-in for the game client (not the real game): a Main.exe that only opens a window titled
 * "Main" showing the folder it started in, so the launcher's Play has something to start.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal static class MainStandIn
{
    [STAThread]
    private static void Main()
    {
        var form = new Form { Text = "Main", ClientSize = new Size(480, 120) };
        form.Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Text = "Pasta: " + Environment.CurrentDirectory });
        Application.Run(form);
    }
}
