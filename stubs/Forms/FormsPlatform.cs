// Stand-in for the Android host of Xamarin.Forms: the platform services that Device needs, the system
// resources that Application needs, pages marked IsPlatformEnabled as a renderer would mark them,
// Appearing for the shown page, alerts printed and prompts answered.
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Torravio.Stubs.Forms;

public static class FormsPlatform
{
    private static readonly object Subscriber = new();
    private static bool _initialized;

    /// <summary>Where alerts and the shown page go.</summary>
    public static TextWriter Output { get; set; } = TextWriter.Null;

    /// <summary>Every alert shown, as "title: message".</summary>
    public static List<string> Alerts { get; } = new();

    /// <summary>Answers a prompt (title, message); null is Cancel.</summary>
    public static Func<string, string, string?> PromptAnswer { get; set; } = (_, _) => null;

    public static void Init()
    {
        if (_initialized) return;
        _initialized = true;
        Device.PlatformServices = new PlatformServices();
        DependencyService.Register<ISystemResourcesProvider, SystemResources>();

        MessagingCenter.Subscribe<Page, AlertArguments>(Subscriber, Page.AlertSignalName, (_, args) =>
        {
            lock (Alerts) Alerts.Add($"{args.Title}: {args.Message}");
            Output.WriteLine($"[alert] {args.Title}: {args.Message}");
            args.SetResult(args.Accept != null);
        });
        MessagingCenter.Subscribe<Page, PromptArguments>(Subscriber, Page.PromptSignalName, (_, args) =>
        {
            var answer = PromptAnswer(args.Title, args.Message);
            Output.WriteLine($"[prompt] {args.Title}: {args.Message} -> {answer ?? "(cancel)"}");
            args.SetResult(answer);
        });
    }

    /// <summary>Shows the app's main page as the Android activity does: enabled and appearing.</summary>
    public static void Show(Application app)
    {
        Init();
        // A shell's renderer creates the page of its current content.
        if (app.MainPage is Shell shell)
            ((IShellContentController)shell.CurrentItem.CurrentItem.CurrentItem).GetOrCreateContent();
        Enable(app.MainPage);
        // Pages pushed later get their renderer as they are added.
        app.DescendantAdded += (_, e) => { if (e.Element is Page page) Enable(page); };
        app.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Application.MainPage))
            {
                Enable(app.MainPage);
                Follow(app.MainPage);
                app.MainPage.SendAppearing();
            }
        };
        Follow(app.MainPage);
        app.MainPage.SendAppearing();
    }

    /// <summary>As the navigation renderer does: the page left disappears, the page shown appears.</summary>
    private static void Follow(Page page)
    {
        if (page is not NavigationPage navigation) return;
        navigation.Pushed += (_, e) =>
        {
            var stack = navigation.Navigation.NavigationStack;
            if (stack.Count > 1) stack[^2].SendDisappearing();
            e.Page.SendAppearing();
        };
        navigation.Popped += (_, e) =>
        {
            e.Page.SendDisappearing();
            navigation.CurrentPage.SendAppearing();
        };
    }

    private static void Enable(Element element)
    {
        if (element is VisualElement visual)
            visual.IsPlatformEnabled = true;
        foreach (var child in ((IElementController)element).LogicalChildren)
            Enable(child);
    }

    /// <summary>Prints the shown page's text each time it changes, as a user would see the screen change.</summary>
    public static Timer PrintShownPage(Application app)
    {
        var shown = "";
        return new Timer(_ =>
        {
            var text = Describe(ShownPage(app));
            if (text != shown) Output.WriteLine(shown = text);
        }, null, 0, 300);
    }

    /// <summary>Stores key=value host arguments in Preferences, as the settings saved on the device.</summary>
    public static void SaveSettings(IEnumerable<string> args)
    {
        foreach (var arg in args)
            if (arg.Split('=', 2) is [var key, var value])
                Xamarin.Essentials.Preferences.Set(key, value);
    }

    /// <summary>The page on top: the current page of navigation and shell, a modal page above them.</summary>
    public static Page ShownPage(Application app)
    {
        Page page = app.MainPage;
        if (page.Navigation.ModalStack.Count > 0)
            return page.Navigation.ModalStack[^1];
        while (true)
        {
            var next = page switch
            {
                Shell shell => shell.CurrentPage,
                IPageContainer<Page> container => container.CurrentPage,
                _ => null,
            };
            if (next == null || next == page) return page;
            page = next;
        }
    }

    /// <summary>The elements below an element, depth first.</summary>
    public static IEnumerable<Element> Descendants(Element element) =>
        ((IElementController)element).LogicalChildren.SelectMany(child => Enumerable.Prepend(Descendants(child), child));

    /// <summary>The visible text of a page, one line per text-bearing view, as a user would read it.</summary>
    public static string Describe(Page page)
    {
        var text = new StringBuilder();
        text.AppendLine($"== {page.Title ?? page.GetType().Name} ==");
        foreach (var item in page.ToolbarItems)
            text.AppendLine($"[toolbar] {item.Text}");
        Describe(page, text, "");
        return text.ToString();
    }

    private static void Describe(Element element, StringBuilder text, string indent)
    {
        if (element is VisualElement { IsVisible: false })
            return;
        var line = element switch
        {
            Label label => label.Text ?? label.FormattedText?.ToString(),
            Button button => $"[{button.Text}]",
            SearchBar search => $"[search: {search.Text}]",
            Entry entry => $"[entry: {entry.Text}]",
            Switch toggle => $"[switch {(toggle.IsToggled ? "on" : "off")}]",
            _ => null,
        };
        if (!string.IsNullOrEmpty(line))
            text.AppendLine(indent + line);
        foreach (var child in ((IElementController)element).LogicalChildren)
            Describe(child, text, element is Layout or ContentView ? indent : indent + "  ");
    }

    private sealed class SystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    private sealed class TimerTicker : Ticker
    {
        private Timer? _timer;
        protected override void EnableTimer() => _timer = new Timer(_ => SendSignals(), null, 0, 16);
        protected override void DisableTimer() => _timer?.Dispose();
    }

    /// <summary>The app's private storage (image cache), in a folder of the temp directory.</summary>
    private sealed class AppStorage : IIsolatedStorageFile
    {
        private static readonly string Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "torravio-forms-storage")).FullName;
        private static string Full(string path) => Path.Combine(Root, path);
        public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(Full(path)));
        public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));
        public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));
        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult<DateTimeOffset>(File.GetLastWriteTimeUtc(Full(path)));
        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => Task.FromResult<Stream>(File.Open(Full(path), mode, access));
        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) => Task.FromResult<Stream>(File.Open(Full(path), mode, access, share));
    }

    /// <summary>There is no UI thread here: work asked for the main thread runs at once.</summary>
    private sealed class PlatformServices : IPlatformServices
    {
        public bool IsInvokeRequired => false;
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public string RuntimePlatform => Device.Android;
        public void BeginInvokeOnMainThread(Action action) => action();
        public Ticker CreateTicker() => new TimerTicker();
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        public string GetHash(string input) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input)));
        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input)));
        public Color GetNamedColor(string name) => Color.Default;

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10,
            NamedSize.Small => 14,
            NamedSize.Large => 22,
            NamedSize.Title => 24,
            _ => 17,
        };

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new(new Size(0, 0));
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new HttpClient().GetStreamAsync(uri, cancellationToken);
        public IIsolatedStorageFile GetUserStoreForApplication() => new AppStorage();
        public void OpenUriAction(Uri uri) => Output.WriteLine($"[open] {uri}");
        public void QuitApplication() => Output.WriteLine("[quit]");

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer? timer = null;
            timer = new Timer(_ => { if (!callback()) timer!.Dispose(); }, null, interval, interval);
        }
    }
}
