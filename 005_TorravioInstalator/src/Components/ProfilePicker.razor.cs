/*
 * Searchable combobox for choosing one profile from Profiles. While closed, the text box shows the
 * selected profile's label; focusing it clears the text and opens a listbox filtered by the static
 * Filter. Filter keeps profiles whose name, database and login contain every whitespace-separated
 * term, ignoring case. _open, _query and _activeIndex together hold the popup state. Typing
 * highlights the first match, arrow keys cycle the highlight, and Enter or a click selects through
 * SelectAsync, which closes the list and raises OnSelected. Blur or Escape closes the list and
 * restores the selected label.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Torravio.Instalator.Helpers;

namespace Torravio.Instalator.Components;

public class ProfilePicker : ComponentBase
{
    /// <summary>
    /// Compared by Guid, not by reference, to mark the checked option and the starting highlight;
    /// its Label refills the box on close and on parameter updates.
    /// </summary>
    [Parameter, EditorRequired] public UserProperties Selected { get; set; } = default!;
    [Parameter] public EventCallback<UserProperties> OnSelected { get; set; }
    [Parameter, EditorRequired] public IReadOnlyList<UserProperties> Profiles { get; set; } = Array.Empty<UserProperties>();
    [CascadingParameter(Name = "Language")] public string Language { get; set; } = "cs";

    /// <summary>
    /// Equals Selected.Label while closed; while open it holds the typed search, starting empty.
    /// </summary>
    private string _query = string.Empty;
    private bool _open;
    /// <summary>
    /// Index into the current filtered list, not into Profiles, so it is only meaningful for the
    /// current _query; -1 means no highlight.
    /// </summary>
    private int _activeIndex = -1;

    private string T(string key) => LauncherLocalization.T(Language, key);
    /// <summary>
    /// Rebuilt on every access, so render, ActiveOptionId and the handlers each filter afresh.
    /// </summary>
    private List<UserProperties> FilteredProfiles => Filter(Profiles, _query);

    /// <summary>
    /// The profiles that match a search text; ProfilesPanel's search uses it too.
    /// </summary>
    internal static List<UserProperties> Filter(IEnumerable<UserProperties> profiles, string query)
    {
        // A null separator splits on whitespace, and the options drop blanks: "  acme  jan " gives
        // ["acme", "jan"]. A blank query returns every profile as a new list.
        var terms = query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (terms.Length == 0) return profiles.ToList();

        // Terms are ANDed: for Name "Acme", Database "prod", Login "jan", the text is "Acme prod
        // jan", so "prod jan" matches and "prod eva" does not. A null field contributes an empty
        // segment.
        return profiles
            .Where(profile => terms.All(term =>
                ProfileSearchText(profile).Contains(term, StringComparison.CurrentCultureIgnoreCase)))
            .ToList();
    }

    /// <summary>
    /// Null while closed or when the index is out of range, so aria-activedescendant is omitted
    /// rather than pointing at a missing id.
    /// </summary>
    private string? ActiveOptionId
    {
        get
        {
            if (!_open) return null;
            var profiles = FilteredProfiles;
            return _activeIndex >= 0 && _activeIndex < profiles.Count
                ? OptionId(profiles[_activeIndex])
                : null;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "lx-profile-picker " + (_open ? "lx-profile-picker--open" : null));
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "lx-sr-only");
        builder.AddAttribute(4, "for", "lx-profile-picker-input");
        builder.AddContent(5, T("Profile"));
        builder.CloseElement();
        builder.AddMarkupContent(6, " ");
        builder.AddMarkupContent(7, "<span class=\"lx-profile-picker-search\" aria-hidden=\"true\">&#x1F50D;&#xFE0E;</span> ");

        builder.OpenElement(8, "input");
        builder.AddAttribute(9, "id", "lx-profile-picker-input");
        builder.AddAttribute(10, "type", "text");
        builder.AddAttribute(11, "role", "combobox");
        builder.AddAttribute(12, "autocomplete", "off");
        builder.AddAttribute(13, "aria-autocomplete", "list");
        builder.AddAttribute(14, "aria-haspopup", "listbox");
        builder.AddAttribute(15, "aria-expanded", _open ? "true" : "false");
        builder.AddAttribute(16, "aria-controls", "lx-profile-picker-list");
        builder.AddAttribute(17, "aria-activedescendant", ActiveOptionId);
        builder.AddAttribute(18, "placeholder", T("SearchProfiles"));
        builder.AddAttribute(19, "value", _query);
        // Resolves to the instance Filter(ChangeEventArgs) overload, so the list refilters on
        // every keystroke.
        builder.AddAttribute(20, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, Filter));
        builder.AddAttribute(21, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, Open));
        // Closing on blur would otherwise fire before an option's click; the listbox's mousedown
        // handling below prevents that.
        builder.AddAttribute(22, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, Close));
        builder.AddAttribute(23, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));
        builder.CloseElement();
        builder.AddMarkupContent(24, " ");
        builder.AddMarkupContent(25, "<span class=\"lx-profile-picker-toggle\" aria-hidden=\"true\">&#x25BE;</span>");

        if (_open)
        {
            var profiles = FilteredProfiles;
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "id", "lx-profile-picker-list");
            builder.AddAttribute(28, "class", "lx-profile-picker-list");
            builder.AddAttribute(29, "role", "listbox");
            // Preventing mousedown's default keeps focus in the input, so no blur closes the list
            // before the option's onclick runs.
            builder.AddAttribute(30, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, KeepInputFocus));
            builder.AddEventPreventDefaultAttribute(31, "onmousedown", true);

            if (profiles.Count == 0)
            {
                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "lx-profile-picker-empty");
                builder.AddAttribute(34, "role", "status");
                builder.AddContent(35, T("NoMatches"));
                builder.CloseElement();
            }
            else
            {
                for (var i = 0; i < profiles.Count; i++)
                {
                    // Copied so each lambda captures its own index; capturing i would see
                    // profiles.Count by the time a handler runs.
                    var optionIndex = i;
                    var profile = profiles[i];
                    var isActive = i == _activeIndex;
                    var isSelected = profile.Guid == Selected.Guid;

                    builder.OpenElement(36, "button");
                    builder.AddAttribute(37, "id", OptionId(profile));
                    builder.AddAttribute(38, "type", "button");
                    builder.AddAttribute(39, "role", "option");
                    builder.AddAttribute(40, "aria-selected", isSelected ? "true" : "false");
                    builder.AddAttribute(41, "class", "lx-profile-picker-option " + (isActive ? "lx-profile-picker-option--active" : null));
                    builder.AddAttribute(42, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, () => _activeIndex = optionIndex));
                    builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(profile)));
                    // Keying by Guid lets Blazor match option elements across filter changes
                    // instead of by position.
                    builder.SetKey(profile.Guid);

                    builder.OpenElement(44, "span");
                    builder.AddAttribute(45, "class", "lx-profile-picker-option-copy");
                    builder.OpenElement(46, "strong");
                    builder.AddContent(47, profile.Label);
                    builder.CloseElement();
                    builder.AddMarkupContent(48, " ");
                    builder.OpenElement(49, "small");
                    builder.AddContent(50, profile.Database);
                    builder.AddMarkupContent(51, " · ");
                    builder.AddContent(52, profile.Login);
                    builder.CloseElement();
                    builder.CloseElement();

                    if (isSelected)
                    {
                        builder.OpenElement(53, "span");
                        builder.AddAttribute(54, "class", "lx-profile-picker-check");
                        builder.AddAttribute(55, "aria-label", T("Selected"));
                        builder.AddContent(56, "✓");
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// While open, a parent re-render does not overwrite what the user is typing.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (!_open) _query = Selected.Label;
    }

    private static string ProfileSearchText(UserProperties profile) =>
        $"{profile.Name} {profile.Database} {profile.Login}";

    /// <summary>
    /// "N" formats the Guid as 32 hex digits without hyphens; the same id appears on the button and
    /// in ActiveOptionId.
    /// </summary>
    private static string OptionId(UserProperties profile) => $"lx-profile-{profile.Guid:N}";

    private void Filter(ChangeEventArgs e)
    {
        _query = e.Value?.ToString() ?? string.Empty;
        _open = true;
        // Any input opens the list and highlights the first match, or nothing when none match.
        _activeIndex = FilteredProfiles.Count == 0 ? -1 : 0;
    }

    /// <summary>
    /// The early return keeps a focus event after an arrow-key open from resetting the state. An
    /// empty query shows all profiles; the highlight starts on the selected profile, falls back to
    /// 0, and stays -1 only when the list is empty.
    /// </summary>
    private void Open()
    {
        if (_open) return;

        _query = string.Empty;
        _open = true;
        var profiles = FilteredProfiles;
        _activeIndex = profiles.FindIndex(profile => profile.Guid == Selected.Guid);
        if (_activeIndex < 0 && profiles.Count > 0) _activeIndex = 0;
    }

    private void Close()
    {
        _open = false;
        _activeIndex = -1;
        _query = Selected.Label;
    }

    private static void KeepInputFocus() { /* keeps the combobox focused while picking an option */ }

    /// <summary>
    /// Sets _query to the chosen label before the parent reacts; OnParametersSet later refills it
    /// from Selected.
    /// </summary>
    private async Task SelectAsync(UserProperties profile)
    {
        _open = false;
        _activeIndex = -1;
        _query = profile.Label;
        await OnSelected.InvokeAsync(profile);
    }

    private async Task HandleKeyDown(KeyboardEventArgs e)
    {
        // Escape closes whether or not the list is open.
        if (e.Key == "Escape") { Close(); return; }

        if (!_open)
        {
            // Closed: only arrows open the list here, while other keys fall through to oninput,
            // which opens it when text changes.
            if (e.Key is "ArrowDown" or "ArrowUp") Open();
            return;
        }

        var profiles = FilteredProfiles;
        if (profiles.Count == 0) return;

        switch (e.Key)
        {
            case "ArrowDown":
                // Wraps around: with 3 profiles, index 2 goes to 0.
                _activeIndex = (_activeIndex + 1) % profiles.Count;
                break;
            case "ArrowUp":
                // Adding Count before the modulo avoids a negative result: with 3 profiles, 0 goes
                // to (0 - 1 + 3) % 3 = 2.
                _activeIndex = (_activeIndex - 1 + profiles.Count) % profiles.Count;
                break;
            case "Enter":
                // Enter with no highlight does nothing.
                if (_activeIndex >= 0 && _activeIndex < profiles.Count)
                    await SelectAsync(profiles[_activeIndex]);
                break;
        }
    }
}
