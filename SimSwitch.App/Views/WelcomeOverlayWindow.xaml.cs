/*
 * An onboarding overlay whose animations run from code once the window loads. On load it scales
 * the logo up and fades in the first page. It also subscribes to the view model's CurrentPage
 * changes and, when the page becomes 1, cross-fades from Page1 to Page2. The view model holds the
 * page state and the skip behaviour; this class only animates and forwards clicks.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace SimSwitch.App.Views
{
    public partial class WelcomeOverlayWindow : Window
    {
        public WelcomeOverlayWindow()
        {
            InitializeComponent();
            // The animations target named elements, so they start in Loaded, after the visual tree
            // exists.
            Loaded += WelcomeOverlayWindow_Loaded;
        }

        private void WelcomeOverlayWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Animate logo entrance
            var scaleAnimation = new DoubleAnimation(0.7, 1, TimeSpan.FromMilliseconds(400))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            // One animation drives both axes so the logo grows evenly from 70% to full size.
            LogoScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, scaleAnimation);
            LogoScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, scaleAnimation);

            // Fade in page 1
            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Page1.BeginAnimation(OpacityProperty, fadeIn);

            // Listen for page changes from the ViewModel
            if (DataContext is ViewModels.WelcomeOverlayViewModel vm)
            {
                // The DataContext is read once, at load time. A view model assigned after Loaded
                // never gets this handler, so page changes from it would not animate.
                vm.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == nameof(ViewModels.WelcomeOverlayViewModel.CurrentPage))
                    {
                        // Dispatcher.Invoke runs the animation on the UI thread even if
                        // PropertyChanged is raised from another thread.
                        Dispatcher.Invoke(() => AnimatePageTransition(vm.CurrentPage));
                    }
                };
            }
        }

        private void AnimatePageTransition(int newPage)
        {
            // Only the move to page 1 (the second page) is animated; any other page value is
            // ignored here.
            if (newPage == 1)
            {
                // Fade page 1 out, fade page 2 in
                var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(200))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
                };
                // The visibility swap waits until Page1 has fully faded. Page2 starts at opacity 0
                // so it doesn't flash at full opacity before its fade-in begins.
                fadeOut.Completed += (_, _) =>
                {
                    Page1.Visibility = Visibility.Collapsed;
                    Page2.Visibility = Visibility.Visible;
                    Page2.Opacity = 0;

                    var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300))
                    {
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                    };
                    Page2.BeginAnimation(OpacityProperty, fadeIn);
                };
                Page1.BeginAnimation(OpacityProperty, fadeOut);
            }
        }

        /// <summary>
        /// Skip is forwarded to the view model's SkipCommand, with no parameter.
        /// </summary>
        private void Skip_Click(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is ViewModels.WelcomeOverlayViewModel vm)
            {
                vm.SkipCommand.Execute(null);
            }
        }
    }
}
