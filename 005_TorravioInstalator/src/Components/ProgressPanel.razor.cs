/*
 * Renders the progress message: a spinner, the Status text, and then optional parts. Detail
 * appears only when non-empty, and the bar only when Percent has a value.
 */
using Microsoft.AspNetCore.Components.Rendering;

namespace Torravio.Instalator.Components;

/// <summary>Spinner with the phase text, the current file and, when known, a progress bar.</summary>
public class ProgressPanel : ComponentBase
{
    [Parameter] public string? Status { get; set; }
    [Parameter] public string? Detail { get; set; }
    [Parameter] public double? Percent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "lx-message");
        builder.AddAttribute(2, "role", "status");
        builder.AddMarkupContent(3, "<div class=\"lx-spinner\" aria-hidden=\"true\"></div>");
        builder.OpenElement(4, "strong");
        // Status is written even when null, which leaves the strong element empty.
        builder.AddContent(5, Status);
        builder.CloseElement();
        if (!string.IsNullOrEmpty(Detail))
        {
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "lx-progress-detail");
            builder.AddContent(8, Detail);
            builder.CloseElement();
        }
        if (Percent is double percent)
        {
            // The bar is clamped to 0–100 %, so a rounding overshoot never overflows it.
            var width = Math.Clamp(percent, 0d, 100d);
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "lx-progress");
            builder.AddAttribute(11, "role", "progressbar");
            // Truncated to a whole number, so 99.9 is reported as 99.
            builder.AddAttribute(12, "aria-valuenow", ((int)width).ToString());
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "lx-progress-bar");
            // The invariant format keeps the decimal point as a dot in any UI culture, which CSS
            // requires. "0.#" writes 42.36 as 42.4% and 50 as 50%.
            builder.AddAttribute(15, "style", FormattableString.Invariant($"width: {width:0.#}%"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
