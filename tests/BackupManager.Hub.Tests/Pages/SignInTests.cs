/*
 * Each test starts its own HubApp because both change sign-in state: one trips the login throttle,
 * and the other resets the password from the console and then with the recovery code. Responses
 * are read as HTML-decoded text so that the Cyrillic messages compare plainly.
 */
using System.Net;
using BackupManager.Hub.Data;
using BackupManager.Hub.Services;

namespace BackupManager.Hub.Tests;

/// <summary>The Login page's throttle and the recovery code, each on a fresh Hub (both change its state).</summary>
[Collection("Program")]
public sealed class SignInTests
{
    private static async Task<string> TextAsync(HttpResponseMessage response)
        => WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync());

    [Fact]
    public async Task ThirdWrongPasswordPausesEvenTheRightOne()
    {
        await using var hub = new HubApp();
        var client = hub.Browser();
        // Three wrong passwords in a row, each answered with the same message.
        for (var i = 0; i < 3; i++)
        {
            Assert.Contains("Имя или пароль не подходят",
                await TextAsync(await HubApp.PostAsync(client, "/Login", null, ("Login", "admin"), ("Password", "wrong"))));
        }

        // The right password now also gets a 200 page with the throttle message instead of a
        // sign-in redirect.
        var right = await HubApp.PostAsync(client, "/Login", null, ("Login", "admin"), ("Password", HubApp.Password));

        Assert.Equal(HttpStatusCode.OK, right.StatusCode);
        Assert.Contains("Слишком много попыток. Подождите", await TextAsync(right));
    }

    [Fact]
    public async Task ConsoleResetShowsTheRecoveryCodeOnceAndTheCodeResetsAForgottenPassword()
    {
        // A console reset (--reset-password) left for the next start wins over MIBETRO_PASSWORD.
        var paths = new HubPaths(Directory.CreateTempSubdirectory("hub-app-").FullName).EnsureCreated();
        // Console input is replaced by the password and its repeat, then restored; RunConsole must
        // return exit code 0.
        var input = Console.In;
        Console.SetIn(new StringReader("console-password-1\nconsole-password-1\n"));
        Assert.Equal(0, HubPasswordReset.RunConsole(paths));
        Console.SetIn(input);
        // The Hub opens on the same data directory so that it picks up the pending reset.
        await using var hub = new HubApp(paths.DataDirectory);

        var (client, location) = await hub.SignedInAsync("console-password-1");
        // The first sign-in after the console reset lands on the recovery-code page.
        Assert.StartsWith("/settings/recovery-code", location);
        var page = await TextAsync(await client.GetAsync(location));
        var code = System.Text.RegularExpressions.Regex.Match(page, "data-copy=\"([A-Z0-9-]+)\"").Groups[1].Value;
        Assert.NotEmpty(code);
        // A second visit redirects away, so the code is shown only once.
        Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync(location)).StatusCode);

        var stranger = hub.Browser();
        (string, string)[] fields = [("Login", "admin"), ("Password", "forgotten-new-1"), ("Repeat", "forgotten-new-1")];
        // A code in the dotted "RP1." form is handled as a reset key and rejected with a message
        // naming the key it claims to be signed with.
        var key = await HubApp.PostAsync(stranger, "/PasswordReset", null, [.. fields, ("Code", "RP1.aaaa.bbbb.cccc")]);
        Assert.Contains("Ключ сброса не принят: ключ подписан ключом «aaaa»", await TextAsync(key));
        var empty = await HubApp.PostAsync(stranger, "/PasswordReset", null, [.. fields, ("Code", "")]);
        Assert.Contains("Код восстановления не подходит", await TextAsync(empty));

        // The lowercased code is accepted, so case is ignored; using the same code again fails, so
        // it works only once.
        var reset = await HubApp.PostAsync(stranger, "/PasswordReset", null, [.. fields, ("Code", code.ToLowerInvariant())]);
        Assert.Contains("Пароль администратора сменён", await TextAsync(reset));
        var again = await HubApp.PostAsync(stranger, "/PasswordReset", null, [.. fields, ("Code", code)]);
        Assert.Contains("Код восстановления не подходит", await TextAsync(again));
        Assert.DoesNotContain("Login", (await hub.SignedInAsync("forgotten-new-1")).Location);
    }
}
