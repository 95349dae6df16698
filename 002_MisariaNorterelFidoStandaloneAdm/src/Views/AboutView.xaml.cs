/*
 * Code-behind for the about view: its one button passes the containing window to the view model's
 * CollectSupportBundle, and does nothing when DataContext is not an AboutViewModel.
 */
using Microsoft.Win32;
using Misaria.Norterel.FidoStandalone.Administrate.Services;
using Misaria.Norterel.FidoStandalone.Administrate.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Misaria.Norterel.FidoStandalone.Administrate.Views
{
    public partial class AboutView : UserControl
    {
        private AboutViewModel ViewModel => DataContext as AboutViewModel;

        public AboutView()
        {
            InitializeComponent();
        }

        private void CollectSupportBundleButton_Click(object sender, RoutedEventArgs e)
        {
            ViewModel?.CollectSupportBundle(Window.GetWindow(this));
        }
    }
}
