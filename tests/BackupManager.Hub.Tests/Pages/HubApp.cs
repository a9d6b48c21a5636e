using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Testing;

namespace BackupManager.Hub.Tests;

/// <summary>
/// The real Program over a temporary data folder (MIBETRO_DATA) with MIBETRO_PASSWORD set. The
/// variables are process-wide, so every test that starts the Hub sits in the "Program" collection.
/// </summary>
internal sealed class HubApp : WebApplicationFactory<Program>
{
    public const string Password = "first-password-1";

    public HubApp(string? dataDirectory = null)
    {
        DataDirectory = dataDirectory ?? Directory.CreateTempSubdirectory("hub-app-").FullName;
        Environment.SetEnvironmentVariable("MIBETRO_DATA", DataDirectory);
        Environment.SetEnvironmentVariable("MIBETRO_PASSWORD", Password);
        // No outside service is called: the licence site points at a closed local port.
        Environment.SetEnvironmentVariable("MIBETRO_LICENSE_URL", "http://127.0.0.1:9/");
    }

    public string DataDirectory { get; }

    private static readonly Lazy<HubApp> SharedHub = new(() => new HubApp());

    /// <summary>One Hub for the page tests that need no fresh start; it lives as long as the test run.</summary>
    public static HubApp Shared => SharedHub.Value;

    public HttpClient Browser() => CreateClient(new WebApplicationFactoryClientOptions
    {
        AllowAutoRedirect = false,
        BaseAddress = new Uri("http://127.0.0.1:8080"),
    });

    /// <summary>The antiforgery token of the first form on a page.</summary>
    public static async Task<string> TokenAsync(HttpClient client, string page)
    {
        var html = await client.GetStringAsync(page);
        return Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
    }

    /// <summary>Posts a form of the page with its antiforgery token.</summary>
    public static async Task<HttpResponseMessage> PostAsync(HttpClient client, string page, string? handler,
        params (string Name, string Value)[] fields)
    {
        var token = await TokenAsync(client, page);
        var values = fields.Select(f => new KeyValuePair<string, string>(f.Name, f.Value))
            .Append(new("__RequestVerificationToken", token));
        var address = handler is null ? page : page + (page.Contains('?') ? "&" : "?") + "handler=" + handler;
        return await client.PostAsync(address, new FormUrlEncodedContent(values));
    }

    /// <summary>Signs in as admin; returns where the Hub sent the browser.</summary>
    public async Task<(HttpClient Client, string? Location)> SignedInAsync(string password = Password)
    {
        var client = Browser();
        var response = await PostAsync(client, "/Login", null, ("Login", "admin"), ("Password", password));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return (client, response.Headers.Location?.OriginalString);
    }
}

[CollectionDefinition("Program", DisableParallelization = true)]
public sealed class ProgramCollection;
