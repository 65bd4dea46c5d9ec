/*
 * Renders the launcher's profile screen by hand with RenderTreeBuilder. It shows either the editor
 * for one profile or the searchable list followed by the settings checkboxes. The _editing and
 * _original fields decide which: OpenEditor sets them, SaveAsync and DeleteAsync change
 * Store.Current and persist it with Store.SaveAsync, and CloseEditor clears them to go back to the
 * list. Selection and going back are reported to the parent through OnSelected and OnBack.
 * Default-profile and settings changes are saved at once.
 */
using Microsoft.AspNetCore.Components.Rendering;
using Torravio.Instalator.Helpers;
using Torravio.Instalator.Services;

namespace Torravio.Instalator.Components;

/// <summary>
/// The profile list (search, add, edit, delete and default through ProfileEditor) with the
/// launcher's settings. A profile is edited as a copy, which replaces the original only on Save.
/// </summary>
public class ProfilesPanel : ComponentBase
{
    [Inject] private ILauncherProfileStore Store { get; set; } = null!;
    [Parameter] public EventCallback<UserProperties> OnSelected { get; set; }
    [Parameter] public EventCallback OnBack { get; set; }
    /// <summary>
    /// Falls back to "cs" when no ancestor cascades a value named Language.
    /// </summary>
    [CascadingParameter(Name = "Language")] public string Language { get; set; } = "cs";

    private string _query = string.Empty;
    /// <summary>
    /// The editor shows while _editing is non-null. _original is the stored profile being edited,
    /// or null for a new one.
    /// </summary>
    private UserProperties? _editing;
    private UserProperties? _original;
    private bool _showAdvanced;

    /// <summary>
    /// Passes the current Language and the key to LauncherLocalization.T.
    /// </summary>
    private string T(string key) => LauncherLocalization.T(Language, key);
    /// <summary>
    /// Read from the store on every use, so the changes below modify the store's own object before
    /// SaveAsync persists it.
    /// </summary>
    private Properties Current => Store.Current;

    /// <summary>Searched as in the login screen's profile picker.</summary>
    private List<UserProperties> FilteredProfiles => ProfilePicker.Filter(Current.Users, _query);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "lx-profiles");

        // This branch returns early, so the list and settings are not rendered while a profile is
        // being edited.
        if (_editing is not null)
        {
            builder.OpenElement(2, "h2");
            builder.AddContent(3, _original is null ? T("NewProfile") : T("EditProfile"));
            builder.CloseElement();
            builder.OpenElement(4, "label");
            builder.AddAttribute(5, "class", "lx-check");
            builder.OpenElement(6, "input");
            builder.AddAttribute(7, "id", "lx-advanced");
            builder.AddAttribute(8, "type", "checkbox");
            builder.AddAttribute(9, "checked", _showAdvanced);
            // A checkbox change carries a boxed bool. Any other value counts as false.
            builder.AddAttribute(10, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _showAdvanced = e.Value is true));
            builder.CloseElement();
            builder.AddContent(11, T("AdvancedOptions"));
            builder.CloseElement();
            builder.OpenComponent<ProfileEditor>(12);
            builder.AddComponentParameter(13, "Profile", _editing);
            builder.AddComponentParameter(14, "IsNew", _original is null);
            builder.AddComponentParameter(15, "ShowAdvanced", _showAdvanced);
            builder.AddComponentParameter(16, "OnSave", EventCallback.Factory.Create<UserProperties>(this, SaveAsync));
            builder.AddComponentParameter(17, "OnCancel", EventCallback.Factory.Create(this, CloseEditor));
            builder.AddComponentParameter(18, "OnDelete", EventCallback.Factory.Create<UserProperties>(this, DeleteAsync));
            // Keying on the copy makes Blazor build a new ProfileEditor when a different profile
            // is opened, instead of reusing the state of the previous one.
            builder.SetKey(_editing);
            builder.CloseComponent();
            builder.CloseElement();
            return;
        }

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "lx-profiles-toolbar");
        builder.OpenElement(21, "input");
        builder.AddAttribute(22, "id", "lx-profile-search");
        builder.AddAttribute(23, "type", "search");
        builder.AddAttribute(24, "placeholder", T("SearchProfiles"));
        builder.AddAttribute(25, "value", _query);
        // The query changes on every keystroke, and the re-render filters the list again.
        builder.AddAttribute(26, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _query = e.Value?.ToString() ?? string.Empty));
        builder.CloseElement();
        // Blazor diffs by sequence number, so each number must stay fixed to its place in the
        // source. AddButton takes five numbers starting at its argument: this call uses 27–31 and
        // the Back button 32–36, so the next literal number is 37.
        AddButton(builder, 27, "lx-btn lx-btn--primary lx-add-profile", T("AddProfile"), () => { OpenEditor(null); return Task.CompletedTask; });
        // Back is offered only when a default profile exists to return to.
        if (Current.DefaultUser is not null)
            AddButton(builder, 32, "lx-btn lx-back", T("Back"), () => OnBack.InvokeAsync());
        builder.CloseElement();

        var profiles = FilteredProfiles;
        // An empty store shows the onboarding hint. Profiles that exist but do not match the
        // search show "no matches".
        if (Current.Users.Count == 0)
        {
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "lx-empty");
            builder.OpenElement(39, "strong");
            builder.AddContent(40, T("NoProfiles"));
            builder.CloseElement();
            builder.OpenElement(41, "span");
            builder.AddContent(42, T("NoProfilesHint"));
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (profiles.Count == 0)
        {
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "lx-empty");
            builder.AddContent(45, T("NoMatches"));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(46, "ul");
            builder.AddAttribute(47, "class", "lx-profile-list");
            foreach (var profile in profiles)
            {
                var isDefault = profile.Guid == Current.DefaultUserGuid;
                builder.OpenElement(48, "li");
                builder.AddAttribute(49, "class", "lx-profile-item");
                // Every row reuses the same sequence numbers, so the Guid key is what keeps each
                // row tied to its profile when the filter changes.
                builder.SetKey(profile.Guid);
                builder.OpenElement(50, "span");
                builder.AddAttribute(51, "class", "lx-profile-label");
                builder.AddContent(52, profile.Label);
                builder.CloseElement();
                builder.OpenElement(53, "span");
                builder.AddAttribute(54, "class", "lx-profile-meta");
                builder.AddContent(55, $"{profile.Database} · {profile.Login}");
                builder.CloseElement();
                if (isDefault)
                    AddBadge(builder, 56, T("DefaultProfile"));
                if (profile.UseLegacyApi)
                    AddBadge(builder, 59, T("LegacyApiBadge"));
                if (profile.HasDeveloperOptions)
                    AddBadge(builder, 62, T("DeveloperOptions"));
                // foreach gives each iteration its own profile variable, so each row's buttons act
                // on that row's profile.
                AddButton(builder, 65, "lx-btn lx-btn--primary lx-select", T("Select"), () => OnSelected.InvokeAsync(profile));
                AddButton(builder, 70, "lx-btn lx-edit", T("Edit"), () => { OpenEditor(profile); return Task.CompletedTask; });
                // The current default gets a badge instead of the make-default button.
                if (!isDefault)
                    AddButton(builder, 75, "lx-btn lx-make-default", T("DefaultProfile"), () => MakeDefaultAsync(profile));
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(80, "fieldset");
        builder.AddAttribute(81, "class", "lx-settings");
        builder.OpenElement(82, "legend");
        builder.AddContent(83, T("Settings"));
        builder.CloseElement();
        // AddSetting takes eight numbers, 84–91, so the next call starts at 92.
        AddSetting(builder, 84, "lx-close-window", T("CloseAfterLogin"), Current.CloseWindow, value => Current.CloseWindow = value);
        AddSetting(builder, 92, "lx-run-as-skype", T("RunAsSkype"), Current.RunAsSkype, value => Current.RunAsSkype = value);
        builder.CloseElement();

        builder.CloseElement();
    }

    private static void AddBadge(RenderTreeBuilder builder, int sequence, string text)
    {
        builder.OpenElement(sequence, "span");
        builder.AddAttribute(sequence + 1, "class", "lx-badge");
        builder.AddContent(sequence + 2, text);
        builder.CloseElement();
    }

    private void AddButton(RenderTreeBuilder builder, int sequence, string cssClass, string text, Func<Task> onClick)
    {
        builder.OpenElement(sequence, "button");
        builder.AddAttribute(sequence + 1, "type", "button");
        builder.AddAttribute(sequence + 2, "class", cssClass);
        builder.AddAttribute(sequence + 3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddContent(sequence + 4, text);
        builder.CloseElement();
    }

    /// <summary>
    /// Each toggle writes the value through the setter and saves the whole store at once. No Save
    /// button is involved.
    /// </summary>
    private void AddSetting(RenderTreeBuilder builder, int sequence, string id, string text, bool value, Action<bool> set)
    {
        builder.OpenElement(sequence, "label");
        builder.AddAttribute(sequence + 1, "class", "lx-check");
        builder.OpenElement(sequence + 2, "input");
        builder.AddAttribute(sequence + 3, "id", id);
        builder.AddAttribute(sequence + 4, "type", "checkbox");
        builder.AddAttribute(sequence + 5, "checked", value);
        builder.AddAttribute(sequence + 6, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, async e =>
        {
            set(e.Value is true);
            await Store.SaveAsync();
        }));
        builder.CloseElement();
        builder.AddContent(sequence + 7, text);
        builder.CloseElement();
    }

    /// <summary>
    /// null opens a blank new profile, and any other value opens a copy. Advanced options start
    /// visible only for an existing profile that uses developer options or the legacy API.
    /// </summary>
    private void OpenEditor(UserProperties? profile)
    {
        _original = profile;
        _editing = profile is null ? new UserProperties() : new UserProperties(profile);
        _showAdvanced = profile is not null && (profile.HasDeveloperOptions || profile.UseLegacyApi);
    }

    private void CloseEditor()
    {
        _editing = null;
        _original = null;
    }

    /// <summary>
    /// A new profile is appended. An existing one is updated through CopyFrom, so the original
    /// object stays in Users.
    /// </summary>
    private async Task SaveAsync(UserProperties edited)
    {
        if (_original is null)
            Current.Users.Add(edited);
        else
            _original.CopyFrom(edited);
        // The first profile becomes the default one.
        Current.DefaultUserGuid ??= edited.Guid;
        await Store.SaveAsync();
        CloseEditor();
    }

    private async Task DeleteAsync(UserProperties edited)
    {
        // Matches by Guid, so every stored profile with the edited Guid is removed.
        Current.Users.RemoveAll(user => user.Guid == edited.Guid);
        // Clearing the default here lets the next save pick a new default, and it hides the Back
        // button until then.
        if (Current.DefaultUserGuid == edited.Guid)
            Current.DefaultUserGuid = null;
        await Store.SaveAsync();
        CloseEditor();
    }

    private async Task MakeDefaultAsync(UserProperties profile)
    {
        Current.DefaultUserGuid = profile.Guid;
        await Store.SaveAsync();
    }
}
