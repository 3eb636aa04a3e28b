/*
 * Renders a dialog form that posts a start time, end time, CSV file and overwrite flag as a native
 * multipart POST to "data/dairycomp_drafting_import", with the response loaded into a hidden
 * iframe. Clicking Upload sets the submitted flag, and the iframe's next load event then closes
 * the dialog through the injected DialogService. Cancel closes it at once with a false result. The
 * render tree is built by hand, so each element and attribute carries a fixed sequence number.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;

namespace AutomaticHekControl.Shared;

public class DcDraftingImportForm : ComponentBase
{
    [Inject]
    DialogService dialogService { get; set; }

    /// <summary>
    /// Holds the bound values; until the user picks them, both times stay at default DateTimeOffset
    /// values and Overwrite is false.
    /// </summary>
    Upload model = new Upload();
    /// <summary>
    /// Set by the Upload click, so the iframe's first empty load does not close the dialog before
    /// anything is posted.
    /// </summary>
    bool submitted = false;

    /// <summary>
    /// Assigned by the component reference capture at the end of BuildRenderTree, after the form is
    /// rendered.
    /// </summary>
    RadzenTemplateForm<Upload> theForm;

    class Upload
    {
        public DateTimeOffset EndTime { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public bool Overwrite { get; set; }
    }

    /// <summary>
    /// Sequence numbers are literals the renderer uses to diff renders; gaps are harmless, but new
    /// entries need their own unique, rising numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenTemplateForm<Upload>>(0);
        builder.AddAttribute(1, "Data", model);
        // The action, target, method and enctype values set up a browser POST, not a Blazor
        // submit, so the file goes up as multipart data and the page stays put.
        builder.AddAttribute(2, "action", "data/dairycomp_drafting_import");
        builder.AddAttribute(3, "target", "dummyframe");
        builder.AddAttribute(4, "method", "post");
        builder.AddAttribute(5, "enctype", "multipart/form-data");
        builder.AddAttribute(6, "ChildContent", (RenderFragment<EditContext>)(context => formBuilder =>
        {
            // Its name must match the form's target value, or the response would load into the
            // main window.
            formBuilder.OpenElement(7, "iframe");
            formBuilder.AddAttribute(8, "name", "dummyframe");
            formBuilder.AddAttribute(9, "id", "dummyframe");
            formBuilder.AddAttribute(10, "style", "display: none;");
            // Fires on each load of the iframe, including the one before any upload, and so is
            // gated by the submitted flag.
            formBuilder.AddAttribute(11, "onload", EventCallback.Factory.Create<ProgressEventArgs>(this, OnSubmitProgress));
            formBuilder.CloseElement();

            formBuilder.OpenElement(13, "p");
            formBuilder.OpenComponent<RadzenLabel>(14);
            formBuilder.AddAttribute(15, "Component", "startTime");
            formBuilder.AddAttribute(16, "Text", "Start time");
            formBuilder.CloseComponent();
            formBuilder.OpenComponent<RadzenDatePicker<DateTimeOffset>>(18);
            formBuilder.AddAttribute(19, "Name", "startTime");
            formBuilder.AddAttribute(20, "Value", model.StartTime);
            // Two-way binding: the picker writes each change back into model, and ValueExpression
            // gives the form the field it edits.
            formBuilder.AddAttribute(21, "ValueChanged", EventCallback.Factory.Create<DateTimeOffset>(this, (DateTimeOffset value) => model.StartTime = value));
            formBuilder.AddAttribute(22, "ValueExpression", (Expression<Func<DateTimeOffset>>)(() => model.StartTime));
            formBuilder.CloseComponent();
            formBuilder.CloseElement();

            formBuilder.OpenElement(24, "p");
            formBuilder.OpenComponent<RadzenLabel>(25);
            formBuilder.AddAttribute(26, "Component", "endTime");
            formBuilder.AddAttribute(27, "Text", "End time");
            formBuilder.CloseComponent();
            formBuilder.OpenComponent<RadzenDatePicker<DateTimeOffset>>(29);
            formBuilder.AddAttribute(30, "Name", "endTime");
            formBuilder.AddAttribute(31, "Value", model.EndTime);
            formBuilder.AddAttribute(32, "ValueChanged", EventCallback.Factory.Create<DateTimeOffset>(this, (DateTimeOffset value) => model.EndTime = value));
            formBuilder.AddAttribute(33, "ValueExpression", (Expression<Func<DateTimeOffset>>)(() => model.EndTime));
            formBuilder.CloseComponent();
            formBuilder.CloseElement();

            // A plain file input, because the file only travels in the native POST; accept limits
            // the browser picker to .csv files and checks nothing else.
            formBuilder.AddMarkupContent(35, "<p><label for=\"csvFile\">Csv File</label>\r\n        <input type=\"file\" name=\"csvFile\" accept=\".csv\"></p>\r\n    ");

            formBuilder.OpenElement(36, "p");
            formBuilder.OpenComponent<RadzenLabel>(37);
            formBuilder.AddAttribute(38, "Component", "overwrite");
            formBuilder.AddAttribute(39, "Text", "Overwrite previous import");
            formBuilder.CloseComponent();
            formBuilder.OpenComponent<RadzenCheckBox<bool>>(41);
            formBuilder.AddAttribute(42, "Name", "overwrite");
            formBuilder.AddAttribute(43, "Value", model.Overwrite);
            formBuilder.AddAttribute(44, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool value) => model.Overwrite = value));
            formBuilder.AddAttribute(45, "ValueExpression", (Expression<Func<bool>>)(() => model.Overwrite));
            formBuilder.CloseComponent();
            formBuilder.CloseElement();

            formBuilder.OpenElement(47, "div");
            formBuilder.AddAttribute(48, "class", "row");
            formBuilder.OpenElement(49, "div");
            formBuilder.AddAttribute(50, "class", "col-md-12 text-end");

            formBuilder.OpenComponent<RadzenButton>(51);
            // Closes with a false result, so the caller can tell a cancel apart from the close
            // after an upload, which passes no result.
            formBuilder.AddAttribute(52, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs args) => dialogService.Close(false)));
            formBuilder.AddAttribute(53, "Variant", Variant.Flat);
            formBuilder.AddAttribute(54, "ButtonStyle", ButtonStyle.Light);
            formBuilder.AddAttribute(55, "Text", "Cancel");
            formBuilder.AddAttribute(56, "Style", "width: 120px");
            formBuilder.AddAttribute(57, "Class", "me-1");
            formBuilder.CloseComponent();

            formBuilder.OpenComponent<RadzenButton>(59);
            formBuilder.AddAttribute(60, "ButtonType", ButtonType.Submit);
            formBuilder.AddAttribute(61, "Variant", Variant.Flat);
            formBuilder.AddAttribute(62, "Style", "width: 120px");
            formBuilder.AddAttribute(63, "Text", "Upload");
            // The click handler runs along with the browser's submit, so the flag is set before
            // the response reaches the iframe.
            formBuilder.AddAttribute(64, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, OnSubmit));
            formBuilder.CloseComponent();

            formBuilder.CloseElement();
            formBuilder.CloseElement();
        }));
        builder.AddComponentReferenceCapture(65, value => theForm = (RadzenTemplateForm<Upload>)value);
        builder.CloseComponent();
    }

    void OnSubmit(EventArgs args)
    {
        submitted = true;
    }

    void OnSubmitProgress(ProgressEventArgs args)
    {
        // Only a load after an Upload click counts as the end of the post.
        if (submitted)
        {
            this.dialogService.Close();
        }
    }
}
