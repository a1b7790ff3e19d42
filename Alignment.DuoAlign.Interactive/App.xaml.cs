/*
 * Starts the application by first changing two behaviors for the whole app: every tool tip stays
 * up longer, and every TextBox selects all its text when it gets focus. It then builds a
 * Formation, a FrameDisplayer fed from that formation's FrameAndDotProvider, and the main window
 * that receives both. If creating them throws AnotherProcessRunningException, the message is shown
 * and the app shuts down with exit code 1. On exit the displayer is disposed before the formation.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Alignment.DuoAlign.Interactive
{
    internal partial class App : Application
    {
        private Formation formation;
        private FrameDisplayer frameDisplayer;

        public static void ShowErrorMessageBox(string message) { MessageBox.Show(message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
        protected override void OnStartup(StartupEventArgs e)
        {
            ToolTipService.ShowDurationProperty.OverrideMetadata(typeof(UIElement), new FrameworkPropertyMetadata(10000)); // 10 second tool tips

            // A class handler is registered on the TextBox type, so it reaches every TextBox in
            // every window without per-control wiring.
            EventManager.RegisterClassHandler(typeof(TextBox), UIElement.GotFocusEvent, new RoutedEventHandler(TextBox_GotFocus));

            base.OnStartup(e);
            try
            {
                formation = new Formation();
                frameDisplayer = new FrameDisplayer(formation.FrameAndDotProvider);
                MainWindow window = new MainWindow(formation, frameDisplayer);
                window.Show();
            }
            catch (AnotherProcessRunningException ex)
            {
                ShowErrorMessageBox(ex.Message);
                // OnExit still runs after this Shutdown, which is why it checks both fields for
                // null.
                Shutdown(1);
            }
        }
        private void TextBox_GotFocus(object sender, RoutedEventArgs e) { (sender as TextBox).SelectAll(); }
        protected override void OnExit(ExitEventArgs e)
        {
            // Both objects exist only when startup got past creating formation. If the
            // FrameDisplayer constructor threw, frameDisplayer is still null here.
            if (formation != null)
            {
                if (frameDisplayer != null)
                {
                    // The displayer is disposed first because it was built from the formation's
                    // provider and should not outlive it.
                    frameDisplayer.Dispose();
                }
                formation.Dispose();
            }
        }
    }
}
