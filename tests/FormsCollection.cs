using Xamarin.Forms;
using Xunit;

namespace Torravio.Tests;

/// <summary>The Xamarin.Forms apps share Application.Current, DependencyService and Preferences: one at a time.</summary>
[CollectionDefinition("Forms", DisableParallelization = true)]
public sealed class FormsCollection;

public static class Ui
{
    /// <summary>
    /// Waits for the app's asynchronous work: without a UI thread its requests continue on the thread
    /// pool, so the test looks until the views settle.
    /// </summary>
    public static void WaitUntil(Func<bool> condition, string what)
    {
        for (var waited = 0; waited < 200; waited++)
        {
            try
            {
                if (condition()) return;
            }
            catch (InvalidOperationException)
            {
                // The app changed a view list while it was read: look again.
            }
            Thread.Sleep(50);
        }
        Assert.Fail("Timed out waiting for " + what);
    }

    public static void Click(Button button) => ((IButtonController)button).SendClicked();

    public static void Tap(View view) => ((TapGestureRecognizer)view.GestureRecognizers[0]).SendTapped(view);

    public static void Search(SearchBar bar, string text)
    {
        bar.Text = text;
        ((ISearchBarController)bar).OnSearchButtonPressed();
    }

    /// <summary>The views below an element, depth first.</summary>
    public static IEnumerable<Element> Descendants(Element element) =>
        Torravio.Stubs.Forms.FormsPlatform.Descendants(element);
}
