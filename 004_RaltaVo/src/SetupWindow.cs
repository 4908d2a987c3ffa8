/*
 * Shows a fixed dialog where the player picks the install folder and starts Program.Install. While
 * an install runs, the busy flag and the disabled controls block a second start and closing the
 * window. A failure's message is shown in the status label, and the controls are enabled again so
 * the player can retry.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RaltaVo;

internal sealed class SetupWindow : Form
{
    /// <summary>
    /// The starting path is a previous install location or the default folder, read once when the
    /// window is built.
    /// </summary>
    private readonly TextBox path = new() { Text = Program.DefaultLocation() };
    private readonly Button choose = new() { Text = "Обзор…" };
    private readonly Button install = new() { Text = "Установить" };
    private readonly Label status = new() { AutoSize = false };
    private bool busy;

    internal SetupWindow()
    {
        Text = "Установка Dalnolia Online";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)!;
        ClientSize = new Size(520, 188);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;

        var title = new Label { Text = "Выберите папку установки" };
        title.SetBounds(18, 18, 475, 24);
        path.SetBounds(18, 52, 382, 28);
        choose.SetBounds(410, 50, 92, 28);
        status.SetBounds(18, 88, 484, 50);
        install.SetBounds(382, 143, 120, 30);
        Controls.AddRange([title, path, choose, status, install]);
        AcceptButton = install;

        choose.Click += (_, _) =>
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "Папка Dalnolia Online",
                UseDescriptionForTitle = true,
                SelectedPath = path.Text
            };
            if (dialog.ShowDialog(this) == DialogResult.OK) path.Text = dialog.SelectedPath;
        };
        // InstallSelected catches every exception, so nothing escapes this async event handler.
        install.Click += async (_, _) => await InstallSelected();
        // Closing is refused while busy, so the window cannot go away during a running install.
        FormClosing += (_, args) => args.Cancel = busy;
    }

    private async Task InstallSelected()
    {
        busy = true;
        path.Enabled = choose.Enabled = install.Enabled = false;
        status.Text = "Устанавливаем игру…";
        try
        {
            // Surrounding whitespace is trimmed before the path goes through Install's checks.
            await Program.Install(path.Text.Trim());
            // busy must be cleared before Close, or the FormClosing handler would cancel the
            // close.
            busy = false;
            MessageBox.Show(this, "Установка завершена. Игру можно открыть через ярлык Dalnolia Online.", Text);
            Close();
        }
        catch (Exception exception)
        {
            status.Text = exception.Message;
            busy = false;
            path.Enabled = choose.Enabled = install.Enabled = true;
        }
    }
}
