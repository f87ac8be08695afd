/*
 * Starts the WinUI application; each launch creates and activates a main window.
 */
using Microsoft.UI.Xaml;

namespace Zenvador;

public partial class App : Application
{
	private Window? _window;

	public App()
	{
		this.InitializeComponent();
	}

	protected override void OnLaunched(LaunchActivatedEventArgs args)
	{
		_window = new MainWindow();
		_window.Activate();
	}
}
