/*
 * Shows a folder picker and writes the chosen path to standard output for a calling process;
 * cancelling writes nothing, and the exit code is 0 either way.
 */
using System;
using System.Text;
using System.Windows.Forms;

internal static class PickFolder
{
    [STAThread]
    private static int Main(string[] args)
    {
        // UTF-8 without a byte-order mark keeps non-ASCII paths readable; failures are ignored.
        try { Console.OutputEncoding = new UTF8Encoding(false); } catch {}

        string desc = "选择逍遥自动保存稿件的文件夹";
        if (args.Length > 0 && !string.IsNullOrWhiteSpace(args[0])) desc = args[0];

        // A minimized topmost owner keeps the dialog above other windows.
        Form owner = new Form();
        owner.TopMost = true;
        owner.ShowInTaskbar = false;
        owner.WindowState = FormWindowState.Minimized;
        owner.Show();
        try
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = desc;
                dialog.ShowNewFolderButton = true;
                if (dialog.ShowDialog(owner) == DialogResult.OK)
                {
                    Console.Out.Write(dialog.SelectedPath);
                }
            }
        }
        finally
        {
            owner.Close();
        }
        return 0;
    }
}
