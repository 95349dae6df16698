// Stands in for MahApps.Metro's XAML namespace mapping (http://metro.mahapps.com/winfx/xaml/controls).
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]
[assembly: XmlnsPrefix("http://metro.mahapps.com/winfx/xaml/controls", "mah")]
