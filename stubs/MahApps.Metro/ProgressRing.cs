// Stands in for MahApps.Metro.Controls.ProgressRing: a busy indicator shown and animated
// while IsActive is true (drawn here as an indeterminate progress bar).
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls
{
    public class ProgressRing : ProgressBar
    {
        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
            nameof(IsActive), typeof(bool), typeof(ProgressRing), new PropertyMetadata(true, OnIsActiveChanged));

        public bool IsActive
        {
            get { return (bool)GetValue(IsActiveProperty); }
            set { SetValue(IsActiveProperty, value); }
        }

        public ProgressRing()
        {
            Apply(IsActive);
        }

        private static void OnIsActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ProgressRing)d).Apply((bool)e.NewValue);
        }

        private void Apply(bool active)
        {
            IsIndeterminate = active;
            Visibility = active ? Visibility.Visible : Visibility.Hidden;
        }
    }
}
