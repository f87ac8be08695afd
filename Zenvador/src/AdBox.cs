/*
 * Shows an image ad that opens its link when clicked, and stays collapsed until an image loads. On
 * the first Loaded event the box adds its children and, unless TestHook.Sample() or a --shot
 * argument stops it, Run fetches a new ad every thirty minutes. Fetch posts a pixel size and
 * region and passes the reply to Parse, which accepts only still images. Show is not called when
 * the source is set, but later from the image's opened or failed event.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

using Windows.System;

namespace Zenvador;

/// <summary>An image ad that opens its link when clicked.</summary>
public sealed class AdBox : Grid
{
	private const string AppCode = "zenvador",
		ApiKey = "YOUR_API_KEY";
	private static readonly Uri Api = new("https://ads.example/api");
	/// <summary>
	/// Shared by every box; its five-second timeout surfaces as TaskCanceledException, which Fetch
	/// catches.
	/// </summary>
	private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

	private readonly Button _adButton;
	private readonly Image _ad = new() { Stretch = Stretch.UniformToFill };
	private readonly Border _tag;
	/// <summary>
	/// Link of the current ad; while it is null, clicks do nothing.
	/// </summary>
	private Uri? _action;
	/// <summary>
	/// Loaded can fire again when the box re-enters the tree; this flag keeps the children and the
	/// fetch loop from being added twice.
	/// </summary>
	private bool _started;

	public AdBox()
	{
		// While the ad is shown, the whole box is the button.
		_adButton = new Button
		{
			Content = _ad,
			Padding = new(0),
			BorderThickness = new(0),
			CornerRadius = new(0),
			Background = new SolidColorBrush(Colors.Transparent),
			HorizontalAlignment = HorizontalAlignment.Stretch,
			VerticalAlignment = VerticalAlignment.Stretch,
			Visibility = Visibility.Collapsed,
		};
		_adButton.Click += (_, _) =>
		{
			if (_action is not null)
				Open(_action);
		};

		_tag = new Border
		{
			Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x73, 0, 0, 0)),
			CornerRadius = new(4),
			Padding = new(5, 2, 5, 2),
			Margin = new(6),
			HorizontalAlignment = HorizontalAlignment.Left,
			VerticalAlignment = VerticalAlignment.Top,
			Visibility = Visibility.Collapsed,
			Child = new TextBlock
			{
				Text = "Ad",
				FontSize = 9,
				FontWeight = FontWeights.Bold,
				Foreground = new SolidColorBrush(Colors.White),
			},
		};

		// Visibility follows the image: a decoded image reveals the button and tag, and a failed
		// one hides them.
		_ad.ImageOpened += (_, _) => Show(ad: true);
		_ad.ImageFailed += (_, _) => Show(ad: false);
		AutomationProperties.SetName(this, "cloud.example cloud drive");
		Loaded += async (_, _) =>
		{
			if (_started)
				return;
			_started = true;
			Children.Add(_adButton);
			Children.Add(_tag);
			if (TestHook.Sample() || Array.IndexOf(Environment.GetCommandLineArgs(), "--shot") >= 0)
				return;
			await Run();
		};
	}

	private void Show(bool ad)
	{
		_adButton.Visibility = _tag.Visibility = ad ? Visibility.Visible : Visibility.Collapsed;
		AutomationProperties.SetName(this, ad ? "Advertisement" : "cloud.example cloud drive");
	}

	private async Task Run()
	{
		await Task.Delay(1500);
		while (true)
		{
			// The size is in device pixels: a Width of 300 at scale 1.5 asks for 450 by 450.
			Ad? ad = await Fetch((int)Math.Round(Width * (XamlRoot?.RasterizationScale ?? 1)));
			// The link is set before the source, and the box appears only once the new image
			// opens; a failed fetch hides it at once.
			if (ad != null)
			{
				_action = ad.Action;
				_ad.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(ad.Media);
			}
			else
				Show(false);
			await Task.Delay(TimeSpan.FromMinutes(30));
		}
	}

	public static Ad? Parse(string json)
	{
		try
		{
			using JsonDocument doc = JsonDocument.Parse(json);
			JsonElement root = doc.RootElement;
			// Every check must pass: show_ad_req must equal CUSTOM ignoring case, and ad_img_url
			// must be an absolute https URI.
			if (!root.TryGetProperty("show_ad_req", out JsonElement req)
				|| !string.Equals(req.GetString(), "CUSTOM", StringComparison.OrdinalIgnoreCase)
				|| !root.TryGetProperty("ad_img_url", out JsonElement imgUrl)
				|| !Uri.TryCreate(imgUrl.GetString(), UriKind.Absolute, out Uri? media)
				|| media.Scheme != "https")
				return null;
			// Videos are rejected by extension after lowercasing, so a path ending in .MOV gives
			// null.
			string ext = Path.GetExtension(media.AbsolutePath).ToLowerInvariant();
			if (ext is ".mp4" or ".mov" or ".m4v")
				return null;
			// A missing, relative or non-https action_url still yields an ad, but one with no
			// link.
			Uri? tap = root.TryGetProperty("action_url", out JsonElement action)
				&& Uri.TryCreate(action.GetString(), UriKind.Absolute, out Uri? u)
				&& u.Scheme == "https" ? u : null;
			return new Ad(media, tap);
		}
		// A root that is not an object, or a field that is not a string, throws
		// InvalidOperationException.
		catch (Exception e) when (e is JsonException or InvalidOperationException)
		{
			return null;
		}
	}

	private static async Task<Ad?> Fetch(int px)
	{
		try
		{
			string body = JsonSerializer.Serialize(new
			{
				appcode = AppCode,
				Api_key = ApiKey,
				width = px,
				height = px,
				@as = RegionInfo.CurrentRegion.TwoLetterISORegionName,
			});
			HttpContent content = new StringContent(body, Encoding.UTF8, "application/json");
			using HttpResponseMessage res = await Http.PostAsync(Api, content);
			// Failed status codes, unparseable bodies, network errors and timeouts all end as
			// null.
			return res.IsSuccessStatusCode ? Parse(await res.Content.ReadAsStringAsync()) : null;
		}
		catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
		{
			return null;
		}
	}

	public static void Open(Uri uri) => Launcher.LaunchUriAsync(uri);

	public sealed record Ad(Uri Media, Uri? Action);
}
