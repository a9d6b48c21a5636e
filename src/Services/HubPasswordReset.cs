using System.Text;
using BackupManager.Core.Abstractions;
using BackupManager.Hub.Configuration;
using BackupManager.Hub.Data;

namespace BackupManager.Hub.Services;

/// <summary>
/// <c>--reset-password</c>: a new administrator password typed on the console. The console process
/// does not touch hub.json, which the running service owns: it leaves the new hash in
/// <c>config/password-reset.txt</c>, and the next start applies it with a new recovery code.
/// </summary>
public static class HubPasswordReset
{
    private const string HandoverFileName = "password-reset.txt";
    private const int MinimumLength = 8;

    /// <summary>Asks twice; returns the process exit code (0 when the handover is written).</summary>
    public static int RunConsole(HubPaths paths)
    {
        Console.WriteLine("Сброс пароля администратора центра отчётов.");
        var password = Ask("Новый пароль: ");
        if (password is null || password.Trim().Length < MinimumLength)
        {
            Console.Error.WriteLine($"Пароль не сменён: он должен быть не короче {MinimumLength} знаков.");
            return 1;
        }

        if (!string.Equals(password, Ask("Повторите пароль: "), StringComparison.Ordinal))
        {
            Console.Error.WriteLine("Пароль не сменён: пароль и повтор не совпадают.");
            return 1;
        }

        var path = Path.Combine(paths.ConfigDirectory, HandoverFileName);
        File.WriteAllText(path + ".tmp", AdminPassword.Hash(password));
        File.Move(path + ".tmp", path, overwrite: true);
        Console.WriteLine("Новый пароль принят. Он вступит в силу при следующем запуске центра: перезапустите службу «MibeTro». " +
                          "После входа центр покажет новый код восстановления.");
        return 0;
    }

    /// <summary>
    /// Applies a console reset left by <see cref="RunConsole"/> and deletes its file. A reset, or a
    /// Hub that has no recovery code yet, gets a new code, which the next login shows once.
    /// </summary>
    public static async Task ApplyHandoverAsync(HubPaths paths, HubSettingsRepository repository, ISecretStore secrets, Serilog.ILogger logger)
    {
        var path = Path.Combine(paths.ConfigDirectory, HandoverFileName);
        var settings = await repository.GetAsync();
        var administration = settings.Administration;
        var hash = File.Exists(path) ? (await File.ReadAllTextAsync(path)).Trim() : null;
        var reset = !string.IsNullOrEmpty(hash);
        if (reset)
        {
            administration = administration with { PasswordHash = hash };
        }

        if (reset || string.IsNullOrEmpty(administration.RecoveryCodeHash))
        {
            // The code is stored for the login page before the settings, so a saved hash never lacks its code.
            var code = AdminRecovery.NewCode();
            await secrets.SetAsync(AdminRecovery.PendingSecretId, code, CancellationToken.None);
            await repository.SaveAsync(settings with { Administration = AdminRecovery.WithRecoveryCode(administration, code) });
        }

        if (hash is null)
        {
            return;
        }

        File.Delete(path);
        if (reset)
        {
            logger.Warning("Пароль администратора сменён сбросом с консоли, код восстановления заменён");
        }
    }

    /// <summary>Reads a line without echo where the console allows it; redirected input is read as it is.</summary>
    private static string? Ask(string prompt)
    {
        Console.Write(prompt);
        if (Console.IsInputRedirected)
        {
            return Console.ReadLine();
        }

        var typed = new StringBuilder();
        while (true)
        {
            var key = Console.ReadKey(intercept: true);
            if (key.Key == ConsoleKey.Enter)
            {
                break;
            }
            if (key.Key == ConsoleKey.Backspace)
            {
                if (typed.Length > 0)
                {
                    typed.Length--;
                }
            }
            else if (!char.IsControl(key.KeyChar))
            {
                typed.Append(key.KeyChar);
            }
        }

        Console.WriteLine();
        return typed.ToString();
    }
}
