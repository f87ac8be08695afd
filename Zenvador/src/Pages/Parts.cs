/*
 * Builds WinUI elements in code for the disk pages: colour brushes from hex strings, styled cards,
 * text and images, a donut chart of usage slices with a two-per-row legend, and a bar list of
 * folder sizes. DiskCard and FoldersCard are assembled from the smaller builders, and both finish
 * by wrapping their panel in Card. Colours go through Hex, while the card style, accent and
 * divider brushes are looked up by key in Application.Current.Resources, so those keys must exist
 * there before these builders run.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;
using Zenvador.Core;

namespace Zenvador.Pages;

/// <summary>Shared drawing bits. Art = images under Assets/Art, SVG or raster.</summary>
public static class Parts
{
    /// <summary>
    /// Accepts the digits with or without a leading '#'; eight digits are read as alpha, then red,
    /// green and blue, and any other length takes alpha 255 and reads the first six as RGB. For
    /// example "#FF8000" gives a = 255 and o = 0, then red 0xFF from offset 0, green 0x80 from
    /// offset 2 and blue 0x00 from offset 4.
    /// </summary>
    public static Brush Hex(string hex)
    {
        hex = hex.TrimStart('#');
        byte a = 255, o = 0;
        if (hex.Length == 8) // AARRGGBB
        { a = Convert.ToByte(hex[..2], 16); o = 2; }
        return new SolidColorBrush(Color.FromArgb(a,
            Convert.ToByte(hex.Substring(o, 2), 16),
            Convert.ToByte(hex.Substring(o + 2, 2), 16),
            Convert.ToByte(hex.Substring(o + 4, 2), 16)));
    }

    /// <summary>
    /// Wraps any content in a Border that uses the ZenvadorCard style with 18 px padding; DiskCard
    /// and FoldersCard both return through here.
    /// </summary>
    public static Border Card(UIElement content) => new()
    {
        Style = (Style)Application.Current.Resources["ZenvadorCard"],
        Padding = new Thickness(18),
        Child = content,
    };

    /// <summary>
    /// Only names ending in lowercase ".svg" load as SvgImageSource, and every other name loads as
    /// BitmapImage, both from the packaged Assets/Art folder.
    /// </summary>
    public static Image Art(string name, double width)
    {
        return new Image
        {
            Source = name.EndsWith(".svg")
                ? new SvgImageSource(new Uri($"ms-appx:///Assets/Art/{name}"))
                : new BitmapImage(new Uri($"ms-appx:///Assets/Art/{name}")),
            Width = width, Height = width,   // square
        };
    }

    /// <summary>
    /// Centring sets both where the block sits and how its wrapped lines align, and secondary text
    /// is dimmed through opacity rather than through a different colour.
    /// </summary>
    public static TextBlock Text(string text, double size = 14, bool bold = false,
        bool secondary = false, bool center = false) => new()
        {
            Text = text,
            FontSize = size,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap,
            Opacity = secondary ? .62 : 1,
            HorizontalAlignment = center ? HorizontalAlignment.Center : HorizontalAlignment.Left,
            TextAlignment = center ? TextAlignment.Center : TextAlignment.Start,
        };

    /// <summary>Donut chart of usage slices over `total` bytes, with `center` content.</summary>
    public static Grid Ring(long total, IReadOnlyList<UsageSlice> slices,
        UIElement center, double size = 150, double thickness = 22)
    {
        var g = new Grid { Width = size, Height = size };
        // Radius of the stroke's centre line, chosen so the outer edge of a thickness-wide stroke
        // touches the grid edge: size 150 and thickness 22 give r = 64, and 64 + 11 = 75, which is
        // half of 150.
        double r = (size - thickness) / 2;
        // A faint full-circle track is drawn first, so it shows behind the slice arcs and wherever
        // the slices leave a gap.
        g.Children.Add(new Ellipse
        {
            Width = size,
            Height = size,
            StrokeThickness = thickness,
            Stroke = Hex("#1F808080"),
        });
        // Angles are in degrees, running clockwise from the top, and each slice starts where the
        // previous one ended.
        double angle = 0;
        foreach (var sl in slices)
        {
            // The slice's share of the full circle: 25 bytes of a 100-byte total sweeps 90
            // degrees. A total of zero or less makes every sweep 0, so only the track and the
            // centre content appear.
            double sweep = total > 0 ? 360.0 * sl.Bytes / total : 0;
            // Slices under 0.3 degrees get no arc, and the end angle is clamped just below 360
            // because an arc whose start and end points coincide draws nothing.
            if (sweep > .3)
                g.Children.Add(new Microsoft.UI.Xaml.Shapes.Path
                {
                    Stroke = Hex(sl.Color),
                    StrokeThickness = thickness,
                    Data = Arc(size / 2, size / 2, r, angle, Math.Min(angle + sweep, 359.99)),
                });
            // Skipped slices still advance the angle, so the slices after them stay at their true
            // positions.
            angle += sweep;
        }
        // Added last so the centre content is layered above the arcs.
        g.Children.Add(center);
        return g;
    }

    static Microsoft.UI.Xaml.Media.Geometry Arc(
        double cx, double cy, double r, double fromDeg, double toDeg)
    {
        // Maps a clockwise angle from twelve o'clock to a point on the circle; y is subtracted
        // because screen y grows downward, so 0 gives (cx, cy - r) and 90 gives (cx + r, cy).
        Point At(double deg) => new(
            cx + r * Math.Sin(deg * Math.PI / 180),
            cy - r * Math.Cos(deg * Math.PI / 180));
        var fig = new PathFigure { StartPoint = At(fromDeg), IsClosed = false, IsFilled = false };
        fig.Segments.Add(new ArcSegment
        {
            Point = At(toDeg),
            Size = new Size(r, r),
            IsLargeArc = (toDeg - fromDeg) > 180,
            SweepDirection = SweepDirection.Clockwise,
        });
        var pg = new PathGeometry();
        pg.Figures.Add(fig);
        return pg;
    }

    /// <summary>
    /// Lays out slices two per row, each as a small colour swatch followed by the slice name, so
    /// five slices give rows of 2, 2 and 1.
    /// </summary>
    public static StackPanel Legend(IReadOnlyList<UsageSlice> slices)
    {
        var panel = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center };
        for (int i = 0; i < slices.Count; i += 2)
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            foreach (var sl in slices.Skip(i).Take(2))
            {
                var item = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
                item.Children.Add(new Rectangle
                {
                    Width = 8,
                    Height = 8,
                    RadiusX = 2,
                    RadiusY = 2,
                    Fill = Hex(sl.Color),
                    VerticalAlignment = VerticalAlignment.Center,
                });
                item.Children.Add(Text(sl.Name, 11, secondary: true));
                row.Children.Add(item);
            }
            panel.Children.Add(row);
        }
        return panel;
    }

    /// <summary>
    /// The slice arcs are measured against drive.Total, so any space the slices do not cover shows
    /// as bare track around the drive image.
    /// </summary>
    public static Border DiskCard(string title, DriveRow drive, IReadOnlyList<UsageSlice> slices)
    {
        var panel = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Stretch };
        panel.Children.Add(Text(title, 15, bold: true, center: true));

        var art = Art("hdd.svg", 64);
        panel.Children.Add(
            new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Children = { Ring(drive.Total, slices, art, 150, 22) },
            });

        panel.Children.Add(Text($"{Bytes.Format(drive.Free)} free", 26, bold: true, center: true));
        panel.Children.Add(Text($"of {Bytes.Format(drive.Total)}", 13, secondary: true, center: true));
        panel.Children.Add(Legend(slices));
        return Card(panel);
    }

    public static Border FoldersCard(IReadOnlyList<FolderRow> folders, string badge)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = "Biggest folders",
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 8),
        });
        // With no folders, only the heading and this placeholder appear; max below falls back to 1
        // and the loop adds nothing.
        if (folders.Count == 0)
            panel.Children.Add(new TextBlock
            {
                Text = "Shows up after the first scan.",
                Opacity = .62,
                Margin = new Thickness(0, 8, 0, 8),
            });

        // The largest folder size, at least 1, serves as the full-length reference for every bar.
        double max = Math.Max(1, folders.Count > 0 ? folders.Max(f => f.Bytes) : 1);
        foreach (var f in folders)
        {
            var grid = new Grid { Height = 34, ColumnSpacing = 8 };
            // Columns are icon, name, badge, an empty star spacer that pushes the bar and size to
            // the right edge, a fixed 380 px bar track and a 70 px size label; no child is ever
            // placed in column 3.
            foreach (var w in new GridLength[]
                     {
                         GridLength.Auto,
                         GridLength.Auto,
                         GridLength.Auto,
                         new GridLength(1, GridUnitType.Star),
                         new GridLength(380, GridUnitType.Pixel),
                         new GridLength(70, GridUnitType.Pixel),
                     })
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = w });

            Add(grid, Art("folder.png", 18), 0);
            Add(grid, new TextBlock { Text = f.Name, VerticalAlignment = VerticalAlignment.Center }, 1);

            // Every row shows the same badge text.
            Add(grid, Badge(badge), 2);
            var barHost = new Grid
            {
                VerticalAlignment = VerticalAlignment.Center,
                Height = 7,
            };
            // Two star columns split the 380 px track in the ratio f.Bytes to max - f.Bytes: with
            // max 200 and a folder of 50, the split is 50* to 150*, so the bar fills a quarter of
            // the track.
            barHost.ColumnDefinitions.Add(
                new ColumnDefinition { Width = new GridLength(f.Bytes, GridUnitType.Star) });
            barHost.ColumnDefinitions.Add(
                new ColumnDefinition
                {
                    Width = new GridLength(Math.Max(0, max - f.Bytes), GridUnitType.Star),
                });
            // With no column set, the bar lands in column 0, the filled share; MinWidth keeps a
            // visible sliver for very small folders.
            barHost.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(3.5),
                Background = (Brush)Application.Current.Resources["ZenvadorAccent"],
                MinWidth = 4,
            });
            Add(grid, barHost, 4);
            Add(grid, new TextBlock
            {
                Text = Bytes.Format(f.Bytes),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
            }, 5);
            panel.Children.Add(grid);
            // A divider follows every row, the last one included.
            panel.Children.Add(new Rectangle
            {
                Height = 1,
                Fill = (Brush)Application.Current.Resources["ZenvadorDividerBrush"],
                Opacity = .5,
            });
        }
        return Card(panel);
    }

    /// <summary>
    /// The background is built by putting a fixed alpha in front of the six colour digits, which
    /// Hex then reads as AARRGGBB, while the text uses the colour at full strength.
    /// </summary>
    public static Border Badge(string text, string color = "#0A84FF") => new()
    {
        Background = Hex("#24" + color.TrimStart('#')),   // ~14% tint
        CornerRadius = new CornerRadius(4),
        Padding = new Thickness(5, 1, 5, 1),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock
        {
            Text = text,
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = Hex(color),
        },
    };

    /// <summary>
    /// Sets the column attached property and adds the element in one step.
    /// </summary>
    static void Add(Grid g, FrameworkElement e, int col)
    { Grid.SetColumn(e, col); g.Children.Add(e); }
}
