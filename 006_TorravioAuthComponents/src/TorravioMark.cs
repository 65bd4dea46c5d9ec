using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Torravio.Auth.Components;

/// <summary>Značka — 4 zaoblené čtverce v gradientu, volitelně s cyklickým pulzem.</summary>
public class TorravioMark : ComponentBase
{
    // Per-instance ID pro gradient — více značek na stránce nesmí sdílet stejné id,
    // jinak ostatní dědí cizí barvy.
    private readonly string _gradientId = $"torravio-mark-{Guid.NewGuid():N}";

    [Parameter] public string? CssClass { get; set; }
    [Parameter] public bool Animated { get; set; }

    private string GradientFill => $"url(#{_gradientId})";

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "svg");
        // The pulse class is added only when Animated is true; the embedded style keys off
        // ax-mark--pulse, so dropping it here stops the animation.
        __builder.AddAttribute(1, "class", $"{CssClass} {(Animated ? "ax-mark--pulse" : null)}");
        __builder.AddAttribute(2, "xmlns", "http://www.w3.org/2000/svg");
        // The view box starts at 14,70 and spans 223 units, leaving a 14-unit margin around the
        // squares, which run from 28 to 223 on each axis.
        __builder.AddAttribute(3, "viewBox", "14 70 223 223");
        __builder.AddAttribute(4, "aria-hidden", "true");
        __builder.AddAttribute(5, "focusable", "false");
        __builder.OpenElement(6, "defs");
        __builder.OpenElement(7, "linearGradient");
        // Each instance has its own gradient id, so the fill URL of every square resolves to this
        // mark's gradient and not to another mark's on the same page.
        __builder.AddAttribute(8, "id", _gradientId);
        __builder.AddAttribute(9, "x1", "28");
        __builder.AddAttribute(10, "y1", "84");
        __builder.AddAttribute(11, "x2", "223");
        __builder.AddAttribute(12, "y2", "279");
        // User space units make the gradient run across the whole mark from 28,84 to 223,279, so
        // the four squares share one diagonal blend instead of each repeating it.
        __builder.AddAttribute(13, "gradientUnits", "userSpaceOnUse");
        __builder.AddMarkupContent(14, "<stop stop-color=\"#0A1220\"></stop>\r\n            <stop offset=\"1\" stop-color=\"#172337\"></stop>");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(15, "\r\n\r\n    ");
        // The squares are 90 units wide with a 15-unit gap: 28 + 90 + 15 = 133 for the second
        // column, and 84 + 90 + 15 = 189 for the second row.
        __builder.OpenElement(16, "rect");
        __builder.AddAttribute(17, "class", "ax-mark-sq ax-mark-sq-1");
        __builder.AddAttribute(18, "x", "28");
        __builder.AddAttribute(19, "y", "84");
        __builder.AddAttribute(20, "width", "90");
        __builder.AddAttribute(21, "height", "90");
        __builder.AddAttribute(22, "rx", "12");
        __builder.AddAttribute(23, "fill", GradientFill);
        __builder.CloseElement();
        __builder.AddMarkupContent(24, "\r\n    ");
        __builder.OpenElement(25, "rect");
        __builder.AddAttribute(26, "class", "ax-mark-sq ax-mark-sq-2");
        __builder.AddAttribute(27, "x", "133");
        __builder.AddAttribute(28, "y", "84");
        __builder.AddAttribute(29, "width", "90");
        __builder.AddAttribute(30, "height", "90");
        __builder.AddAttribute(31, "rx", "12");
        __builder.AddAttribute(32, "fill", GradientFill);
        __builder.CloseElement();
        __builder.AddMarkupContent(33, "\r\n    ");
        // Square 3 sits bottom right and square 4 bottom left, so the pulse delays travel
        // clockwise round the mark.
        __builder.OpenElement(34, "rect");
        __builder.AddAttribute(35, "class", "ax-mark-sq ax-mark-sq-3");
        __builder.AddAttribute(36, "x", "133");
        __builder.AddAttribute(37, "y", "189");
        __builder.AddAttribute(38, "width", "90");
        __builder.AddAttribute(39, "height", "90");
        __builder.AddAttribute(40, "rx", "12");
        __builder.AddAttribute(41, "fill", GradientFill);
        __builder.CloseElement();
        __builder.AddMarkupContent(42, "\r\n    ");
        __builder.OpenElement(43, "rect");
        __builder.AddAttribute(44, "class", "ax-mark-sq ax-mark-sq-4");
        __builder.AddAttribute(45, "x", "28");
        __builder.AddAttribute(46, "y", "189");
        __builder.AddAttribute(47, "width", "90");
        __builder.AddAttribute(48, "height", "90");
        __builder.AddAttribute(49, "rx", "12");
        __builder.AddAttribute(50, "fill", GradientFill);
        __builder.CloseElement();
        __builder.CloseElement();
        // The style is emitted only for animated marks; each of the four delays is a quarter of
        // the 1.6 s cycle, and users who prefer reduced motion see all squares fully opaque.
        if (Animated)
        {
            __builder.AddMarkupContent(51, "<style>\r\n        .ax-mark--pulse .ax-mark-sq {\r\n            animation: ax-mark-circulate 1.6s ease-in-out infinite;\r\n        }\r\n        .ax-mark--pulse .ax-mark-sq-2 { animation-delay: .4s; }\r\n        .ax-mark--pulse .ax-mark-sq-3 { animation-delay: .8s; }\r\n        .ax-mark--pulse .ax-mark-sq-4 { animation-delay: 1.2s; }\r\n        @keyframes ax-mark-circulate {\r\n            0%   { opacity: .35; }\r\n            22%  { opacity: 1; }\r\n            100% { opacity: 1; }\r\n        }\r\n        @media (prefers-reduced-motion: reduce) {\r\n            .ax-mark--pulse .ax-mark-sq { animation: none; opacity: 1; }\r\n        }\r\n    </style>");
        }
    }
}
