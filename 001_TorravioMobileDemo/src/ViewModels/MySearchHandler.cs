/*
 * A Shell search handler that remembers the latest query text. On confirm, it passes that text to
 * its BindingContext if the context implements ISupportSearch, as ItemsViewModel does to reload
 * its list.
 */
using Xamarin.Forms;

namespace Torravio.Mobile.Demo.ViewModels
{
    public class MySearchHandler : SearchHandler
    {
		private string text { get; set; }
		protected override void OnQueryChanged(string oldValue, string newValue)
    	{
			// Holds the current query so OnQueryConfirmed can pass it on.
			text = newValue;
			base.OnQueryChanged(oldValue, newValue);
    	}

    	protected override void OnQueryConfirmed()
    	{
			if (BindingContext is ISupportSearch viewModel)
			{
				viewModel.Search(text);
			}
			base.OnQueryConfirmed();
    	}
	}

	internal interface ISupportSearch
	{
		void Search(string text);
	}
}
