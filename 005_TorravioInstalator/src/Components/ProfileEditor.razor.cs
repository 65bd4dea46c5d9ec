/*
 * Renders an edit form for one UserProperties profile, and every input binder writes straight into
 * the passed-in Profile object, so edits change it in place rather than a copy. Submitting trims
 * the text fields and requires a non-empty database. Only then does it raise OnSave with that same
 * instance; otherwise it shows a localized error. Deletion takes two steps: the first button sets
 * _confirmDelete, which shows a warning and a real Delete button that raises OnDelete. The
 * stored-password chip nulls ProtectedPassword on the object and flags a hint. Advanced fields
 * render only when ShowAdvanced is true, and delete controls only when IsNew is false.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Torravio.Instalator.Helpers;

namespace Torravio.Instalator.Components;

public class ProfileEditor : ComponentBase
{
    /// <summary>
    /// The object all binders and SubmitAsync modify directly; nothing here copies it, so field
    /// changes land on the parent's instance as each input's change event fires.
    /// </summary>
    [Parameter, EditorRequired] public UserProperties Profile { get; set; } = default!;
    /// <summary>
    /// When true, hides the delete controls and forces HasStoredPassword to false.
    /// </summary>
    [Parameter] public bool IsNew { get; set; }
    /// <summary>
    /// Gates the legacy API checkbox and the local path, gRPC URL and auth URL fields.
    /// </summary>
    [Parameter] public bool ShowAdvanced { get; set; }
    [Parameter] public EventCallback<UserProperties> OnSave { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }
    [Parameter] public EventCallback<UserProperties> OnDelete { get; set; }
    /// <summary>
    /// Key passed to the localization lookups; keeps "cs" unless a cascading value named "Language"
    /// supplies another.
    /// </summary>
    [CascadingParameter(Name = "Language")] public string Language { get; set; } = "cs";

    /// <summary>
    /// Localized validation message set by SubmitAsync; null hides the alert, and a successful
    /// submit clears it.
    /// </summary>
    private string? _error;
    /// <summary>
    /// True after the first delete click; switches the footer to the Delete/Cancel pair and shows
    /// the warning naming Profile.Label.
    /// </summary>
    private bool _confirmDelete;
    /// <summary>
    /// Set by ClearStoredPassword and never reset in this class, so the hint stays until the
    /// component is discarded.
    /// </summary>
    private bool _passwordCleared;

    private string T(string key) => LauncherLocalization.T(Language, key);
    private string F(string key, params object?[] args) =>
        LauncherLocalization.F(Language, key, args);

    /// <summary>
    /// After ClearStoredPassword nulls ProtectedPassword this becomes false, so the chip disappears
    /// on the next render and the hint takes its place.
    /// </summary>
    private bool HasStoredPassword => !IsNew && !string.IsNullOrEmpty(Profile.ProtectedPassword);

    /// <summary>
    /// Sequence numbers are fixed literals per source position and Blazor's diffing relies on them,
    /// so new elements need unused numbers, including inside the conditional blocks.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "form");
        builder.AddAttribute(1, "class", "lx-pane-form");
        // Both the Save button (type submit) and Enter in a text field reach SubmitAsync here;
        // preventing the default on the next line stops the browser's own form post and page
        // reload.
        builder.AddAttribute(2, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SubmitAsync));
        builder.AddEventPreventDefaultAttribute(3, "onsubmit", true);
        builder.AddAttribute(4, "autocomplete", "off");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "lx-pane-body");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "lx-form");

        // Profile name
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "lx-field");
        builder.OpenElement(11, "label");
        builder.AddAttribute(12, "for", "lx-profile-name");
        builder.AddContent(13, T("ProfileName"));
        builder.AddContent(14, " ");
        builder.OpenElement(15, "em");
        builder.AddContent(16, "(");
        builder.AddContent(17, T("Optional"));
        builder.AddContent(18, ")");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(19, " ");
        builder.OpenElement(20, "input");
        builder.AddAttribute(21, "id", "lx-profile-name");
        builder.AddAttribute(22, "type", "text");
        builder.AddAttribute(23, "value", BindConverter.FormatValue(Profile.Name));
        // The binder assigns the input's string to Profile.Name on change, not per keystroke;
        // SetUpdatesAttributeName tells the renderer this binder owns "value" so the DOM stays in
        // sync.
        builder.AddAttribute(24, "onchange", EventCallback.Factory.CreateBinder(this, value => Profile.Name = value, Profile.Name));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(25, " ");

        // Database
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "lx-field");
        builder.OpenElement(28, "label");
        builder.AddAttribute(29, "for", "lx-profile-database");
        builder.AddContent(30, T("Database"));
        builder.CloseElement();
        builder.AddMarkupContent(31, " ");
        builder.OpenElement(32, "input");
        builder.AddAttribute(33, "id", "lx-profile-database");
        builder.AddAttribute(34, "type", "text");
        // Puts the cursor on the only field SubmitAsync requires.
        builder.AddAttribute(35, "autofocus");
        builder.AddAttribute(36, "value", BindConverter.FormatValue(Profile.Database));
        builder.AddAttribute(37, "onchange", EventCallback.Factory.CreateBinder(this, value => Profile.Database = value, Profile.Database));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(38, " ");

        // User and stored password
        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "lx-field");
        builder.OpenElement(41, "label");
        builder.AddAttribute(42, "for", "lx-profile-login");
        builder.AddContent(43, T("User"));
        builder.CloseElement();
        builder.AddMarkupContent(44, " ");
        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "lx-input-wrap");
        builder.OpenElement(47, "input");
        builder.AddAttribute(48, "id", "lx-profile-login");
        builder.AddAttribute(49, "type", "text");
        // Adds the class only when the chip is rendered, making room for it inside the wrapper.
        builder.AddAttribute(50, "class", HasStoredPassword ? "lx-input--with-chip" : null);
        builder.AddAttribute(51, "value", BindConverter.FormatValue(Profile.Login));
        builder.AddAttribute(52, "onchange", EventCallback.Factory.CreateBinder(this, value => Profile.Login = value, Profile.Login));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        if (HasStoredPassword)
        {
            builder.OpenElement(53, "button");
            // Inside a form a button defaults to submit, so "button" keeps the chip from
            // triggering SubmitAsync.
            builder.AddAttribute(54, "type", "button");
            builder.AddAttribute(55, "class", "lx-input-chip");
            builder.AddAttribute(56, "title", T("PasswordStored"));
            // ClearStoredPassword only nulls the field on the Profile object and raises no
            // callback.
            builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearStoredPassword));
            builder.AddContent(58, T("ClearStoredPassword"));
            builder.CloseElement();
        }
        builder.CloseElement();
        if (_passwordCleared)
        {
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "lx-hint");
            builder.AddContent(61, T("PasswordWillBeCleared"));
            builder.CloseElement();
        }
        builder.CloseElement();

        if (ShowAdvanced)
        {
            builder.OpenElement(62, "div");
            builder.OpenElement(63, "label");
            builder.AddAttribute(64, "class", "lx-check");
            builder.OpenElement(65, "input");
            builder.AddAttribute(66, "type", "checkbox");
            // The checkbox binds a bool through "checked" instead of "value", matching the
            // SetUpdatesAttributeName call below.
            builder.AddAttribute(67, "checked", BindConverter.FormatValue(Profile.UseLegacyApi));
            builder.AddAttribute(68, "onchange", EventCallback.Factory.CreateBinder(this, value => Profile.UseLegacyApi = value, Profile.UseLegacyApi));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(69, " ");
            builder.AddContent(70, T("UseLegacyApi"));
            builder.CloseElement();
            builder.AddMarkupContent(71, " ");
            builder.OpenElement(72, "div");
            builder.AddAttribute(73, "class", "lx-hint");
            builder.AddContent(74, T("UseLegacyApiHint"));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "lx-field");
            builder.OpenElement(77, "label");
            builder.AddAttribute(78, "for", "lx-profile-local");
            builder.AddContent(79, T("LocalTorravioPath"));
            builder.CloseElement();
            builder.AddMarkupContent(80, " ");
            builder.OpenElement(81, "input");
            builder.AddAttribute(82, "id", "lx-profile-local");
            builder.AddAttribute(83, "type", "text");
            builder.AddAttribute(84, "placeholder", "C:\\...\\Torravio.exe");
            builder.AddAttribute(85, "value", BindConverter.FormatValue(Profile.LocalTorravioPath));
            builder.AddAttribute(86, "onchange", EventCallback.Factory.CreateBinder(this, value => Profile.LocalTorravioPath = value, Profile.LocalTorravioPath));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(87, " ");

            builder.OpenElement(88, "div");
            builder.AddAttribute(89, "class", "lx-field");
            builder.OpenElement(90, "label");
            builder.AddAttribute(91, "for", "lx-profile-grpc");
            builder.AddContent(92, T("GrpcLocalhostUrl"));
            builder.CloseElement();
            builder.AddMarkupContent(93, " ");
            builder.OpenElement(94, "input");
            builder.AddAttribute(95, "id", "lx-profile-grpc");
            // type "url" lets browser constraint validation reject a malformed address before the
            // submit event fires; an empty value passes.
            builder.AddAttribute(96, "type", "url");
            builder.AddAttribute(97, "placeholder", "https://localhost:7095");
            builder.AddAttribute(98, "value", BindConverter.FormatValue(Profile.GrpcLocalhostUrl));
            builder.AddAttribute(99, "onchange", EventCallback.Factory.CreateBinder(this, value => Profile.GrpcLocalhostUrl = value, Profile.GrpcLocalhostUrl));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(100, " ");

            builder.OpenElement(101, "div");
            builder.AddAttribute(102, "class", "lx-field");
            builder.OpenElement(103, "label");
            builder.AddAttribute(104, "for", "lx-profile-auth");
            builder.AddContent(105, T("AuthUrl"));
            builder.CloseElement();
            builder.AddMarkupContent(106, " ");
            builder.OpenElement(107, "input");
            builder.AddAttribute(108, "id", "lx-profile-auth");
            builder.AddAttribute(109, "type", "url");
            builder.AddAttribute(110, "placeholder", "https://auth.example");
            builder.AddAttribute(111, "value", BindConverter.FormatValue(Profile.AuthUrl));
            builder.AddAttribute(112, "onchange", EventCallback.Factory.CreateBinder(this, value => Profile.AuthUrl = value, Profile.AuthUrl));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }

        if (_error != null)
        {
            builder.OpenElement(113, "div");
            builder.AddAttribute(114, "class", "lx-error");
            builder.AddAttribute(115, "role", "alert");
            builder.AddContent(116, _error);
            builder.CloseElement();
        }

        if (_confirmDelete)
        {
            builder.OpenElement(117, "div");
            builder.AddAttribute(118, "class", "lx-hint lx-hint--warn");
            // F formats the localized template with Profile.Label as its argument.
            builder.AddContent(119, F("ConfirmDeleteProfile", Profile.Label));
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(120, " ");

        builder.OpenElement(121, "footer");
        builder.AddAttribute(122, "class", "lx-pane-foot");
        // Only existing profiles get delete controls.
        if (!IsNew)
        {
            if (_confirmDelete)
            {
                builder.OpenElement(123, "button");
                builder.AddAttribute(124, "type", "button");
                builder.AddAttribute(125, "class", "lx-btn lx-btn--danger");
                // Passes the same Profile instance; _confirmDelete is not reset here.
                builder.AddAttribute(126, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnDelete.InvokeAsync(Profile)));
                builder.AddContent(127, T("Delete"));
                builder.CloseElement();
                builder.AddMarkupContent(128, " ");
                builder.OpenElement(129, "button");
                builder.AddAttribute(130, "type", "button");
                builder.AddAttribute(131, "class", "lx-btn");
                // Leaves confirm mode only; it does not raise OnCancel.
                builder.AddAttribute(132, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmDelete = false));
                builder.AddContent(133, T("Cancel"));
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(134, "button");
                builder.AddAttribute(135, "type", "button");
                builder.AddAttribute(136, "class", "lx-btn lx-btn--danger-hover");
                builder.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmDelete = true));
                builder.AddContent(138, T("DeleteProfile"));
                builder.CloseElement();
            }
        }
        // Raw markup spacer that separates the delete controls from the Cancel/Save pair.
        builder.AddMarkupContent(139, "<span class=\"lx-pane-foot-spacer\"></span> ");
        builder.OpenElement(140, "button");
        builder.AddAttribute(141, "type", "button");
        builder.AddAttribute(142, "class", "lx-btn");
        // Raises OnCancel with no argument; changes already bound into Profile, including a
        // cleared password, are not reverted here.
        builder.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnCancel.InvokeAsync()));
        builder.AddContent(144, T("Cancel"));
        builder.CloseElement();
        builder.AddMarkupContent(145, " ");
        builder.OpenElement(146, "button");
        builder.AddAttribute(147, "type", "submit");
        builder.AddAttribute(148, "class", "lx-btn lx-btn--primary lx-btn--inline");
        builder.AddContent(149, T("Save"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void ClearStoredPassword()
    {
        Profile.ProtectedPassword = null;
        _passwordCleared = true;
    }

    /// <summary>
    /// Trims first, then validates. Name and the advanced fields become null when blank, while
    /// Database and Login become string.Empty. Example: Database "  " trims to null, is coerced to
    /// "", fails the check below and sets FillDatabase without raising OnSave. The trimmed values
    /// stay on Profile even when validation fails.
    /// </summary>
    private async Task SubmitAsync()
    {
        Profile.Name = Trim(Profile.Name);
        Profile.Database = Trim(Profile.Database) ?? string.Empty;
        Profile.Login = Trim(Profile.Login) ?? string.Empty;
        Profile.LocalTorravioPath = Trim(Profile.LocalTorravioPath);
        Profile.GrpcLocalhostUrl = Trim(Profile.GrpcLocalhostUrl);
        Profile.AuthUrl = Trim(Profile.AuthUrl);

        if (string.IsNullOrEmpty(Profile.Database))
        {
            _error = T("FillDatabase");
            return;
        }

        // Clears any earlier error before handing the profile to the parent.
        _error = null;
        await OnSave.InvokeAsync(Profile);
    }

    /// <summary>
    /// Null, empty or whitespace-only input gives null; otherwise outer whitespace is removed, so "
    /// a b " becomes "a b".
    /// </summary>
    private static string? Trim(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
