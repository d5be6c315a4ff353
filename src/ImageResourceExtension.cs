/*
 * XAML markup extension that turns Source into an embedded image resource of this assembly,
 * inserting a platform segment so each platform loads its own copy.
 */
using System.Reflection;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System;

namespace Brain
{
	[ContentProperty(nameof(Source))]
    [Xamarin.Forms.Internals.Preserve(AllMembers = true)]
	public class ImageResourceExtension : IMarkupExtension
	{
		public string Source { get; set; }

		public object ProvideValue(IServiceProvider serviceProvider)
		{
			if (Source == null)
			{
				return null;
			}
			ImageSource imageSource = null;

			string strSource = Source;
			// Only the first dot counts: on Android "Brain.logo.png" becomes
			// "Brain.Droid.logo.png".
			int index = strSource.IndexOf(".");
			if (index >= 0)
			{
				string platform;
				switch(Device.RuntimePlatform)
				{
					case "Android": platform = ".Droid"; break;
					case "iOS": platform = ".iOS"; break;
					case "UWP": platform = ".UWP" ; break;
					// On other platforms, with no dot, or if loading throws, null is returned and
					// no image is shown.
					default: platform = null; break;
				}
				if (platform != null)
				{
					strSource = strSource.Insert(index, platform);
					try
					{
						imageSource = ImageSource.FromResource(strSource, Assembly.GetExecutingAssembly());
					}
					catch (Exception ex)
					{
                        Console.WriteLine(ex.Message);
					}
				}
			}
			return imageSource;
		}
	}
}
