/*
 * Builds the Blazor Server host and registers the LED, service-publishing and import services. It
 * also maps a POST endpoint that reads a multipart form, checks for a CSV file and two parseable
 * times, and hands them to DairyCompDraftingImports.Import, then logs and returns the row count.
 */
using AutomaticHekControl;
using AutomaticHekControl.Services;
using Radzen;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddRazorPages();
builder.Services.AddServerSideBlazor();
builder.Services.AddScoped<DialogService>();
builder.Services.AddSingleton<HekContext>();
// One instance: whoever sets a pattern on LedController drives the loop that the host runs.
builder.Services.AddSingleton<LedController>();
builder.Services.AddHostedService(services => services.GetRequiredService<LedController>());
builder.Services.AddHostedService<AvahiServicePublisher>();
builder.Services.AddSingleton<DairyCompDraftingImports>();

var app = builder.Build();

app.UseStaticFiles();
app.UseRouting();

// The import dialog posts here as a native multipart form, which carries no antiforgery token.
app.MapPost("data/dairycomp_drafting_import", async (HttpRequest request, DairyCompDraftingImports imports, ILogger<DairyCompDraftingImports> logger) =>
{
    var form = await request.ReadFormAsync();
    var csvFile = form.Files["csvFile"];
    // A missing file or an unparsable start or end time returns 400 before any rows are read or
    // replaced.
    if (csvFile is null || !DateTimeOffset.TryParse(form["startTime"], out var startTime) || !DateTimeOffset.TryParse(form["endTime"], out var endTime))
    {
        return Results.BadRequest("A csv file, a start time and an end time are required");
    }
    using var csv = new StreamReader(csvFile.OpenReadStream());
    // Overwrite is set only when the field is exactly "true", so "True" or "on" appends instead.
    var count = imports.Import(csv, startTime, endTime, form["overwrite"] == "true");
    logger.LogInformation("Imported {Count} drafting rows for {StartTime} to {EndTime}", count, startTime, endTime);
    // The count covers only the non-empty lines, so a file of blank lines reports 0.
    return Results.Text($"Imported {count} rows");
});
app.MapBlazorHub();
app.MapFallbackToPage("/_Host");

app.Run();
