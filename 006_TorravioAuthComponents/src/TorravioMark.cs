/*
 * Renders the mark as an inline SVG of four rounded 90-unit squares in a two-by-two grid, all
 * filled from one linear gradient declared in defs under an id unique to each instance. Every
 * square points at that gradient through GradientFill, so the id is fixed once per instance by the
 * readonly field. When Animated is true, the svg gets the ax-mark--pulse class and a style block
 * follows it that fades the squares in turn; a reduced-motion preference stops the animation.
 */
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

    /// <summary>
    /// Builds the SVG paint reference to this instance's gradient, e.g. url(#torravio-mark-)
    /// followed by the Guid's 32 hex digits.
    /// </summary>
    private string GradientFill => $"url(#{_gradientId})";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "svg");
        // When Animated is false, the interpolated null adds nothing and leaves a trailing space;
        // with a null CssClass and Animated true, the value is " ax-mark--pulse".
        builder.AddAttribute(1, "class", $"{CssClass} {(Animated ? "ax-mark--pulse" : null)}");
        builder.AddAttribute(2, "xmlns", "http://www.w3.org/2000/svg");
        // The squares span 28–223 horizontally and 84–279 vertically, so this 223-unit box leaves
        // a 14-unit margin on every side.
        builder.AddAttribute(3, "viewBox", "14 70 223 223");
        builder.AddAttribute(4, "aria-hidden", "true");
        builder.AddAttribute(5, "focusable", "false");
        builder.OpenElement(6, "defs");
        builder.OpenElement(7, "linearGradient");
        builder.AddAttribute(8, "id", _gradientId);
        builder.AddAttribute(9, "x1", "28");
        builder.AddAttribute(10, "y1", "84");
        builder.AddAttribute(11, "x2", "223");
        builder.AddAttribute(12, "y2", "279");
        // User-space coordinates make the gradient run diagonally across the whole mark, from the
        // first square's top-left corner to the third square's bottom-right, instead of restarting
        // inside each square.
        builder.AddAttribute(13, "gradientUnits", "userSpaceOnUse");
        builder.AddMarkupContent(14, "<stop stop-color=\"#0A1220\"></stop>\r\n            <stop offset=\"1\" stop-color=\"#172337\"></stop>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(15, "\r\n\r\n    ");
        // The squares go top-left, top-right, bottom-right, bottom-left, so the staggered delays
        // in the style block light them clockwise.
        builder.OpenElement(16, "rect");
        builder.AddAttribute(17, "class", "ax-mark-sq ax-mark-sq-1");
        builder.AddAttribute(18, "x", "28");
        builder.AddAttribute(19, "y", "84");
        builder.AddAttribute(20, "width", "90");
        builder.AddAttribute(21, "height", "90");
        builder.AddAttribute(22, "rx", "12");
        builder.AddAttribute(23, "fill", GradientFill);
        builder.CloseElement();
        builder.AddMarkupContent(24, "\r\n    ");
        builder.OpenElement(25, "rect");
        builder.AddAttribute(26, "class", "ax-mark-sq ax-mark-sq-2");
        builder.AddAttribute(27, "x", "133");
        builder.AddAttribute(28, "y", "84");
        builder.AddAttribute(29, "width", "90");
        builder.AddAttribute(30, "height", "90");
        builder.AddAttribute(31, "rx", "12");
        builder.AddAttribute(32, "fill", GradientFill);
        builder.CloseElement();
        builder.AddMarkupContent(33, "\r\n    ");
        builder.OpenElement(34, "rect");
        builder.AddAttribute(35, "class", "ax-mark-sq ax-mark-sq-3");
        builder.AddAttribute(36, "x", "133");
        builder.AddAttribute(37, "y", "189");
        builder.AddAttribute(38, "width", "90");
        builder.AddAttribute(39, "height", "90");
        builder.AddAttribute(40, "rx", "12");
        builder.AddAttribute(41, "fill", GradientFill);
        builder.CloseElement();
        builder.AddMarkupContent(42, "\r\n    ");
        builder.OpenElement(43, "rect");
        builder.AddAttribute(44, "class", "ax-mark-sq ax-mark-sq-4");
        builder.AddAttribute(45, "x", "28");
        builder.AddAttribute(46, "y", "189");
        builder.AddAttribute(47, "width", "90");
        builder.AddAttribute(48, "height", "90");
        builder.AddAttribute(49, "rx", "12");
        builder.AddAttribute(50, "fill", GradientFill);
        builder.CloseElement();
        builder.CloseElement();
        if (Animated)
        {
            // Each square starts a 1.6 s cycle 0.4 s after the previous one, brightens from 35% to
            // full opacity within the first 22% (about 0.35 s) and holds there until the cycle
            // restarts.
            builder.AddMarkupContent(51, "<style>\r\n        .ax-mark--pulse .ax-mark-sq {\r\n            animation: ax-mark-circulate 1.6s ease-in-out infinite;\r\n        }\r\n        .ax-mark--pulse .ax-mark-sq-2 { animation-delay: .4s; }\r\n        .ax-mark--pulse .ax-mark-sq-3 { animation-delay: .8s; }\r\n        .ax-mark--pulse .ax-mark-sq-4 { animation-delay: 1.2s; }\r\n        @keyframes ax-mark-circulate {\r\n            0%   { opacity: .35; }\r\n            22%  { opacity: 1; }\r\n            100% { opacity: 1; }\r\n        }\r\n        @media (prefers-reduced-motion: reduce) {\r\n            .ax-mark--pulse .ax-mark-sq { animation: none; opacity: 1; }\r\n        }\r\n    </style>");
        }
    }
}
