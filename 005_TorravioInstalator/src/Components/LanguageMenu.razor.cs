/*
 * Renders a language picker button that shows the current language's flag and native name, with a
 * dropdown listing every language in LauncherLocalization.Languages. The component only tracks
 * whether the dropdown is open; the selected code comes from the parent through Selected. Choosing
 * a different language raises OnChanged, and the parent must then pass the new code back in.
 * Clicking the button toggles the list, and losing focus closes it. Mouse-down on the list is
 * prevented so that the button keeps focus while an item is clicked.
 */
using Torravio.Instalator.Helpers;
using Microsoft.AspNetCore.Components.Rendering;

namespace Torravio.Instalator.Components;

public class LanguageMenu : ComponentBase
{
    bool _open;

    [Parameter]
    public string Selected { get; set; } = "cs";

    [Parameter]
    public EventCallback<string> OnChanged { get; set; }

    [Parameter]
    public string Title { get; set; }

    /// <summary>
    /// Recomputed on every access, so the button always reflects the current Selected parameter.
    /// </summary>
    LanguageOption Current => LauncherLocalization.GetLanguage(Selected);

    /// <summary>
    /// The sequence numbers are fixed constants that Blazor uses to diff renders; inside the loop
    /// every item reuses 24 to 35, which is the expected pattern for repeated content.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "lx-lang");

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        builder.AddAttribute(4, "class", "lx-lang-btn");
        builder.AddAttribute(5, "title", Title);
        builder.AddAttribute(6, "aria-haspopup", "menu");
        builder.AddAttribute(7, "aria-expanded", _open);
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
        // Closing on blur only works together with the mouse-down handling on the menu; without
        // it, the button would lose focus and the menu would close before an item's click arrived.
        builder.AddAttribute(9, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, Close));

        builder.OpenElement(10, "img");
        builder.AddAttribute(11, "class", "lx-flag");
        builder.AddAttribute(12, "src", Current.FlagImage);
        builder.AddAttribute(13, "alt");
        builder.CloseElement();

        builder.AddMarkupContent(14, "\r\n        ");
        builder.OpenElement(15, "span");
        builder.AddContent(16, Current.NativeName);
        builder.CloseElement();
        builder.AddMarkupContent(17, "\r\n        ");
        builder.AddMarkupContent(18, "<span aria-hidden=\"true\">▾</span>");
        builder.CloseElement();

        if (_open)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "lx-lang-menu");
            builder.AddAttribute(21, "role", "menu");
            // The handler body is empty because the preventDefault registered on the same event
            // does the work: it stops the browser from moving focus away from the button.
            builder.AddAttribute(22, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, KeepButtonFocus));
            builder.AddEventPreventDefaultAttribute(23, "onmousedown", true);

            foreach (var language in LauncherLocalization.Languages)
            {
                builder.OpenElement(24, "button");
                builder.AddAttribute(25, "type", "button");
                builder.AddAttribute(26, "role", "menuitem");
                // For an inactive item, the null concatenates as an empty string, which leaves
                // only a trailing space in the class value.
                builder.AddAttribute(27, "class", "lx-lang-item " + (language.Code == Selected ? "lx-lang-item--active" : null));
                builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickAsync(language.Code)));

                builder.OpenElement(29, "img");
                builder.AddAttribute(30, "class", "lx-flag");
                builder.AddAttribute(31, "src", language.FlagImage);
                builder.AddAttribute(32, "alt");
                builder.CloseElement();

                builder.AddMarkupContent(33, "\r\n                    ");
                builder.OpenElement(34, "span");
                builder.AddContent(35, language.NativeName);
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    void Toggle() => _open = !_open;

    void Close() => _open = false;

    static void KeepButtonFocus()
    {
    }

    /// <summary>
    /// The menu closes even when the current language is picked again, but OnChanged fires only for
    /// a different code, for example "en" while Selected is "cs".
    /// </summary>
    async Task PickAsync(string code)
    {
        _open = false;
        if (code != Selected)
            await OnChanged.InvokeAsync(code);
    }
}
