/*
 * bUnit tests of DcDraftingImportForm. Each test opens the form through Radzen's DialogService
 * inside a rendered RadzenDialog, then awaits the task OpenAsync returned.
 */
using AutomaticHekControl.Shared;
using Bunit;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Radzen;
using Radzen.Blazor;

namespace AutomaticHekControl.Tests;

public class DcDraftingImportFormTests : BunitContext
{
    private readonly IRenderedComponent<RadzenDialog> dialog;
    private Task<dynamic> result = null!;

    public DcDraftingImportFormTests()
    {
        // Loose mode makes Radzen's JS calls return defaults instead of failing the render.
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddScoped<DialogService>();
        dialog = Render<RadzenDialog>();
        var dialogService = Services.GetRequiredService<DialogService>();
        // OpenAsync runs on the renderer's dispatcher, and its task is kept for the tests to
        // await.
        dialog.InvokeAsync(() => { result = dialogService.OpenAsync<DcDraftingImportForm>("Import"); }).Wait();
    }

    /// <summary>
    /// Raises the hidden iframe's load event as a completed upload would.
    /// </summary>
    private void FrameLoads() => dialog.Find("iframe").TriggerEvent("onload", new ProgressEventArgs());

    [Fact]
    public async Task CancelClosesWithFalse()
    {
        dialog.FindAll("button").Single(b => b.TextContent.Contains("Cancel")).Click();

        Assert.Equal(false, (bool?)await result.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task OnlyAFrameLoadAfterUploadClosesWithNoResult()
    {
        FrameLoads();
        // A load before submit, such as the frame's first load, must not close the dialog.
        Assert.False(result.IsCompleted);

        dialog.Find("button[type=submit]").Click();
        Assert.False(result.IsCompleted);
        FrameLoads();

        Assert.Null(await result.WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
