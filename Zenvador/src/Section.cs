namespace Zenvador;

/// <summary>The sections of the app's sidebar.</summary>
public enum Section
{
	/// <summary>
	/// Home is the zero default section.
	/// </summary>
	Home = 0,
	Storage = 1,
	Cleanup = 2,
	Send = 3,
	Cloud = 4,
	CloudFiles = 5,
	Settings = 6,
	Search = 7,
	Explore = 8,
}
