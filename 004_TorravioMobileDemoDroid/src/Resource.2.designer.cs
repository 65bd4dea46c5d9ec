using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using Android.Views;
using Android.Widget;

[assembly: global::Android.Runtime.ResourceDesignerAttribute("Torravio.Mobile.Demo.Droid.Resource", IsApplication=true)]

namespace Torravio.Mobile.Demo.Droid
{
	/// <summary>
	///  This class has been automatically generated for designer support.
	/// </summary>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "12.2.0.155")]
	public partial class Resource
	{
		public partial class Style
		{
			
			static Style()
			{
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Style()
			{
			}
		}
	}
}
