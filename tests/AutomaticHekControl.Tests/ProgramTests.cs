/*
 * Integration tests that start the whole web program through HekFactory, which points the three
 * LED paths at files in a temp folder. They cover the start page, the CSV import endpoint, the LED
 * files written by the registered LedController, and the Avahi announcement. The class shares one
 * HekFactory, so container services such as the imported rows keep their state across its tests.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using AutomaticHekControl.DBus.Avahi;
using AutomaticHekControl.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Tmds.DBus;

namespace AutomaticHekControl.Tests;

/// <summary>The program as it starts, with its LED files in a temp folder and the Avahi that .ci/start-avahi runs.</summary>
public class HekFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// Created once per factory; a LED file exists only after the program first writes it.
    /// </summary>
    public string LedFolder { get; } = Directory.CreateTempSubdirectory().FullName;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        foreach (var led in new[] { "Middle", "Default", "Alternate" })
        {
            // Overrides the Leds keys that HekContext reads, so writes land in the temp files.
            builder.UseSetting($"Leds:{led}", Path.Combine(LedFolder, led));
        }
    }
}

public class ProgramTests : IClassFixture<HekFactory>
{
    private readonly HekFactory factory;
    private readonly HttpClient client;

    public ProgramTests(HekFactory factory)
    {
        this.factory = factory;
        client = factory.CreateClient();
    }

    /// <summary>Polls until the condition holds, failing after a generous deadline.</summary>
    private static async Task Eventually(Func<bool> condition)
    {
        var deadline = Stopwatch.StartNew();
        // Rechecks every 50 ms, and the assertion fails the test once 30 s have passed.
        while (!condition())
        {
            Assert.True(deadline.Elapsed < TimeSpan.FromSeconds(30), "condition not met in 30 s");
            await Task.Delay(50);
        }
    }

    private Task<HttpResponseMessage> PostImport(string? csv, string startTime, bool overwrite)
    {
        var form = new MultipartFormDataContent
        {
            { new StringContent(startTime), "startTime" },
            { new StringContent(new DateTime(2026, 12, 14).ToString(CultureInfo.CurrentCulture)), "endTime" },
        };
        // The overwrite field is sent only when true.
        if (overwrite)
        {
            form.Add(new StringContent("true"), "overwrite");
        }
        if (csv != null)
        {
            // Giving a file name makes this part an uploaded file.
            form.Add(new StringContent(csv), "csvFile", "drafting.csv");
        }
        return client.PostAsync("data/dairycomp_drafting_import", form);
    }

    [Fact]
    public async Task StartPageHasTheImportButton()
    {
        var page = await client.GetStringAsync("/");

        Assert.Contains("Import DairyComp drafting", page);
    }

    [Fact]
    public async Task ImportsAddUpAndOverwriteReplaces()
    {
        var imports = factory.Services.GetRequiredService<DairyCompDraftingImports>();
        var start = new DateTime(2026, 12, 13);
        var startTime = start.ToString(CultureInfo.CurrentCulture);

        // The blank line is skipped, so this import stores two rows.
        Assert.Equal(HttpStatusCode.OK, (await PostImport("1001,A\n\n1002,B\n", startTime, overwrite: true)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await PostImport("1003,C\n", startTime, overwrite: false)).StatusCode);
        // Without overwrite, the second import is appended after the first.
        Assert.Equal(new[] { "1001", "1002", "1003" }, imports.Rows.Select(r => r.Fields[0]));
        Assert.Equal(new[] { "1003", "C" }, imports.Rows[2].Fields);
        Assert.Equal(start, imports.Rows[2].StartTime.DateTime);

        Assert.Equal(HttpStatusCode.OK, (await PostImport("1004,D", startTime, overwrite: true)).StatusCode);
        Assert.Equal(new[] { "1004" }, imports.Rows.Select(r => r.Fields[0]));

        // A missing file or an unparsable start time gets 400, and the assertion after these shows
        // the stored rows are left as they were.
        Assert.Equal(HttpStatusCode.BadRequest, (await PostImport(null, startTime, overwrite: true)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await PostImport("1005,E", "not a date", overwrite: true)).StatusCode);
        Assert.Equal(new[] { "1004" }, imports.Rows.Select(r => r.Fields[0]));
    }

    [Fact]
    public async Task LedFilesFollowThePatternsOfTheRegisteredController()
    {
        var leds = factory.Services.GetRequiredService<LedController>();
        var seen = new HashSet<string>();
        // A file not yet written reads as an empty string.
        string Read(string led) => File.Exists(Path.Combine(factory.LedFolder, led)) ? File.ReadAllText(Path.Combine(factory.LedFolder, led)) : "";

        leds.SetMiddleLedOn();
        leds.SetDefaultLedOff();
        leds.SetAlternateLedBlinkPattern(1, 50, 50, 50);

        await Eventually(() =>
        {
            seen.Add(Read("Alternate"));
            // The alternate LED blinks every 50 ms, so polling should catch both values while the
            // other two settle.
            return Read("Middle") == "1" && Read("Default") == "0" && seen.Contains("0") && seen.Contains("1");
        });
        leds.SetMiddleLedOff();
        await Eventually(() => Read("Middle") == "0");

        // A pattern set while the loop waits out a step starts from its own first on-time.
        leds.SetMiddleLedPattern(new[] { 1000, 1000 });
        await Eventually(() => Read("Middle") == "1");
        // If the loop kept waiting out the old 1000 ms off-time, a 0 would show within the next
        // 1.5 s; the new 10 s on-time must apply at once.
        leds.SetMiddleLedPattern(new[] { 10_000, 500 });
        seen.Clear();
        for (var i = 0; i < 30; i++)
        {
            seen.Add(Read("Middle"));
            await Task.Delay(50);
        }
        Assert.DoesNotContain("0", seen);
    }

    [Fact]
    public async Task ServiceIsAnnouncedWithAvahi()
    {
        var hostName = await Connection.System.CreateProxy<IServer>("org.freedesktop.Avahi", "/").GetHostNameAsync();

        await Eventually(() =>
        {
            // -r resolves each service, -p prints parsable semicolon-separated lines, and -t exits
            // after the current list.
            var browse = Process.Start(new ProcessStartInfo("avahi-browse", "-rpt _agisgate._tcp") { RedirectStandardOutput = true })!;
            var output = browse.StandardOutput.ReadToEnd();
            browse.WaitForExit();
            // Matches the announced name, type, domain, host, address and port fields.
            return output.Contains($"EVVAZO\\032Gate;_agisgate._tcp;local;{hostName}.local;127.0.0.1;5000;");
        });
    }
}
