/*
 * Implements a dialog for editing the test pattern names for the fixed and unfixed projectors,
 * covering each of the Verification, Alignment and Black patterns. It also edits the test pattern
 * transition delay and three logging and messaging switches. The public properties and Set or Get
 * methods read and write the controls directly, and the list methods fill the name comboboxes. OK
 * closes the dialog with a true DialogResult only after the delay text parses as an
 * invariant-culture number from 0.5 to 30 seconds; otherwise an error box appears and the window
 * stays open. TestPatternDockPanel builds the small black swatches that label each test pattern
 * row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Alignment.DuoAlign.Interactive
{
    internal partial class SettingsWindow : Window
    {
        /// <summary>
        /// The settings object is used only by the Use Defaults button, where it is read at click
        /// time. The clearIPAddressHistory callback runs on click without closing the window.
        /// </summary>
        public SettingsWindow(Action clearIPAddressHistory, double standardMargin, double standardWidth, double standardHeight, Settings settings)
        {
            InitializeComponent();
            UseDefaultsButton.Click += (s, e) => { UseDefaults(settings); };
            clearIPAddressHistoryButton.Click += (s, e) => { clearIPAddressHistory(); };

            localLoggingIsEnabledCheckBox.ToolTip = @"Write to logs in the local folder """ + LocalLogWriter.FolderPath + @"""";

            // The swatches go in column 0, in rows 1 to 3 of testPatternGrid, in the order
            // Verification, Alignment, Black. This is the same top-to-bottom order as the three
            // name comboboxes per projector.
            DockPanel fixedDockPanel = TestPatternDockPanel.CreateVerification(), unfixedDockPanel = TestPatternDockPanel.CreateAlignment(), blackDockPanel = TestPatternDockPanel.CreateBlack();
            Grid.SetColumn(fixedDockPanel, 0); Grid.SetColumn(unfixedDockPanel, 0); Grid.SetColumn(blackDockPanel, 0);
            Grid.SetRow(fixedDockPanel, 1); Grid.SetRow(unfixedDockPanel, 2); Grid.SetRow(blackDockPanel, 3);
            fixedDockPanel.VerticalAlignment = VerticalAlignment.Center; unfixedDockPanel.VerticalAlignment = VerticalAlignment.Center; blackDockPanel.VerticalAlignment = VerticalAlignment.Center;
            fixedDockPanel.ToolTip = @"This test pattern is not used during the alignment process.  The user may choose any test pattern that is clearly visible from the booth.";
            unfixedDockPanel.ToolTip = @"The dot test pattern that is used during the alignment process";
            blackDockPanel.ToolTip = @"The all-black test pattern that is used during the alignment process";
            testPatternGrid.Children.Add(fixedDockPanel); testPatternGrid.Children.Add(unfixedDockPanel); testPatternGrid.Children.Add(blackDockPanel);

            // Children get only a left and top margin, while mainStackPanel adds the right and
            // bottom one, so the outer spacing is one standardMargin on every side.
            Thickness smallMargins = new Thickness(standardMargin, standardMargin, 0, 0);
            mainStackPanel.Margin = new Thickness(0, 0, standardMargin, standardMargin);
            testPatternTextBlock.Margin = smallMargins; fixedProjectorTextBlock.Margin = smallMargins; unfixedProjectorTextBlock.Margin = smallMargins;
            fixedDockPanel.Margin = smallMargins; fixedVerificationNameComboBox.Margin = smallMargins; unfixedVerificationNameComboBox.Margin = smallMargins;
            unfixedDockPanel.Margin = smallMargins; fixedAlignmentNameComboBox.Margin = smallMargins; unfixedAlignmentNameComboBox.Margin = smallMargins;
            blackDockPanel.Margin = smallMargins; fixedBlackNameComboBox.Margin = smallMargins; unfixedBlackNameComboBox.Margin = smallMargins;
            // Each new section gets a doubled top margin to set the groups apart; for example, a
            // standardMargin of 8 gives 16.
            delayStackPanel.Margin = new Thickness(standardMargin, 2 * standardMargin, 0, 0);
            delayTextBox.Margin = new Thickness(standardMargin, 0, 0, 0);
            localLoggingIsEnabledCheckBox.Margin = new Thickness(standardMargin, 2 * standardMargin, 0, 0);
            projectorLoggingIsEnabledCheckBox.Margin = new Thickness(standardMargin, standardMargin, 0, 0);
            tpcMessagingIsEnabledCheckBox.Margin = new Thickness(standardMargin, standardMargin, 0, 0);
            clearIPAddressHistoryButton.Margin = new Thickness(standardMargin, 2 * standardMargin, 0, 0);
            bottomDockPanel.Margin = new Thickness(standardMargin, 2 * standardMargin, 0, 0);
            // OK and Cancel each take half a margin, so the gap between them adds up to one
            // standardMargin.
            okButton.Margin = new Thickness(0, 0, standardMargin / 2, 0);
            cancelButton.Margin = new Thickness(standardMargin / 2, 0, 0, 0);

            clearIPAddressHistoryButton.Width = 2 * standardWidth; UseDefaultsButton.Width = standardWidth; okButton.Width = standardWidth; cancelButton.Width = standardWidth;
            clearIPAddressHistoryButton.Height = standardHeight; UseDefaultsButton.Height = standardHeight; okButton.Height = standardHeight; cancelButton.Height = standardHeight;
        }

        // Access the delay and option values shown in the window.
        public TimeSpan TestPatternDelay { get { return TimeSpan.FromSeconds(Double.Parse(delayTextBox.Text, CultureInfo.InvariantCulture)); } set { delayTextBox.Text = value.TotalSeconds.ToString(CultureInfo.InvariantCulture); } }
        /// <summary>
        /// The check box getters read IsChecked.Value, so they expect each box to hold true or
        /// false.
        /// </summary>
        public bool LocalLoggingIsEnabled { get { return localLoggingIsEnabledCheckBox.IsChecked.Value; } set { localLoggingIsEnabledCheckBox.IsChecked = value; } }
        public bool ProjectorLoggingIsEnabled { get { return projectorLoggingIsEnabledCheckBox.IsChecked.Value; } set { projectorLoggingIsEnabledCheckBox.IsChecked = value; } }
        public bool TpcMessagingIsEnabled { get { return tpcMessagingIsEnabledCheckBox.IsChecked.Value; } set { tpcMessagingIsEnabledCheckBox.IsChecked = value; } }

        // Set the test pattern names shown for the two projectors.
        public void SetFixedName(TestPatternIdentifier testPatternIdentifier, string name) { GetFixedNameComboBox(testPatternIdentifier).Text = name; }
        /// <summary>
        /// Names are written to and read from the combobox Text rather than a selected item.
        /// </summary>
        public void SetUnfixedName(TestPatternIdentifier testPatternIdentifier, string name) { GetUnfixedNameComboBox(testPatternIdentifier).Text = name; }

        // Retrieve the test pattern names chosen for the two projectors.
        public string GetFixedName(TestPatternIdentifier testPatternIdentifier) { return GetFixedNameComboBox(testPatternIdentifier).Text; }
        public string GetUnfixedName(TestPatternIdentifier testPatternIdentifier) { return GetUnfixedNameComboBox(testPatternIdentifier).Text; }

        // Populate the comboboxes.
        public void SetFixedList(IEnumerable<string> list) { if (list == null) throw new ArgumentNullException("list"); foreach (string name in list) { foreach (TestPatternIdentifier testPatternIdentifier in Enum.GetValues(typeof(TestPatternIdentifier))) { GetFixedNameComboBox(testPatternIdentifier).Items.Add(name); } } }
        public void SetUnfixedList(IEnumerable<string> list) { if (list == null) throw new ArgumentNullException("list"); foreach (string name in list) { foreach (TestPatternIdentifier testPatternIdentifier in Enum.GetValues(typeof(TestPatternIdentifier))) { GetUnfixedNameComboBox(testPatternIdentifier).Items.Add(name); } } }

        /// <summary>
        /// Maps a test pattern kind to its combobox; a value outside the three cases returns null.
        /// </summary>
        private ComboBox GetFixedNameComboBox(TestPatternIdentifier testPatternIdentifier)
        {
            ComboBox result = null; switch (testPatternIdentifier) { case TestPatternIdentifier.Black: result = fixedBlackNameComboBox; break; case TestPatternIdentifier.Alignment: result = fixedAlignmentNameComboBox; break; case TestPatternIdentifier.Verification: result = fixedVerificationNameComboBox; break; } return result;
        }
        private ComboBox GetUnfixedNameComboBox(TestPatternIdentifier testPatternIdentifier)
        {
            ComboBox result = null; switch (testPatternIdentifier) { case TestPatternIdentifier.Black: result = unfixedBlackNameComboBox; break; case TestPatternIdentifier.Alignment: result = unfixedAlignmentNameComboBox; break; case TestPatternIdentifier.Verification: result = unfixedVerificationNameComboBox; break; } return result;
        }

        /// <summary>
        /// The delay bounds are in seconds and inclusive; CheckDelayEntry uses them, and so does
        /// the second sentence of every delay error message.
        /// </summary>
        private static double minimumDelay = 0.5;
        private static double maximumDelay = 30;

        [Serializable]
        private class DelayEntryException : Exception
        {
            public DelayEntryException(string firstSentence) : base(firstSentence + secondSentence) { }
            public DelayEntryException(string firstSentence, Exception innerException) : base(firstSentence + secondSentence, innerException) { }
            /// <summary>
            /// Built from the bounds in the current culture, so it reads "between 0.5 and 30
            /// (seconds)". The two leading spaces separate it from the first sentence.
            /// </summary>
            private static string secondSentence = @"  Please enter a test pattern transition delay between " + minimumDelay + " and " + maximumDelay + " (seconds).";
        }

        /// <summary>
        /// Returns normally for an acceptable entry and otherwise throws a DelayEntryException
        /// whose message is ready to show. For example, "45" gives the greater-than-maximum
        /// message, "0.25" the less-than-minimum one, and "abc" the not-a-valid-number one.
        /// </summary>
        private static void CheckDelayEntry(string text)
        {
            try
            {
                // Double.Parse throws ArgumentNullException on null, which is not caught here;
                // FormatException and the OverflowException of a huge value become a
                // DelayEntryException.
                double delay = Double.Parse(text, CultureInfo.InvariantCulture);
                // A value equal to a bound passes, because only strictly smaller or strictly
                // larger values are rejected.
                if (delay < minimumDelay) throw new DelayEntryException(@"""" + text + @""" is less than the minimum test pattern transition delay.");
                if (maximumDelay < delay) throw new DelayEntryException(@"""" + text + @""" is greater than the maximum test pattern transition delay.");
            }
            catch (FormatException ex)
            {
                throw new DelayEntryException(@"""" + text + @""" is not a valid number.", ex);
            }
            catch (OverflowException ex)
            {
                throw new DelayEntryException(@"""" + text + @""" is not a valid number.", ex);
            }
        }

        /// <summary>
        /// Copies each default value from settings into the controls through the same setters the
        /// public API uses; it changes nothing else.
        /// </summary>
        private void UseDefaults(Settings settings)
        {
            foreach (TestPatternIdentifier testPatternIdentifier in Enum.GetValues(typeof(TestPatternIdentifier)))
            {
                SetFixedName(testPatternIdentifier, settings.GetFixedTestPattern(testPatternIdentifier).DefaultValue);
                SetUnfixedName(testPatternIdentifier, settings.GetUnfixedTestPattern(testPatternIdentifier).DefaultValue);
            }

            // The setter writes TotalSeconds in the invariant culture, so CheckDelayEntry and the
            // getter can parse it back.
            TestPatternDelay = settings.TestPatternDelay.DefaultValue;
            LocalLoggingIsEnabled = settings.LocalLoggingIsEnabled.DefaultValue;
            TpcMessagingIsEnabled = settings.TpcMessagingIsEnabled.DefaultValue;
            ProjectorLoggingIsEnabled = settings.ProjectorLoggingIsEnabled.DefaultValue;
        }

        /// <summary>
        /// Validating first keeps the TestPatternDelay getter from throwing later, since that
        /// getter parses the same text without any check. Setting DialogResult to true closes a
        /// dialog shown modally. On failure DialogResult is left unset, so the window and its text
        /// remain.
        /// </summary>
        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CheckDelayEntry(delayTextBox.Text);
                DialogResult = true;
            }
            catch (DelayEntryException ex)
            {
                App.ShowErrorMessageBox(ex.Message);
            }
        }
    }

    internal static class TestPatternDockPanel
    {
        // These DockPanels with small Canvases label the test pattern rows.
        public static DockPanel CreateVerification()
        {
            Canvas canvas = CreateCanvas();
            double InsetMargin = 3;
            // On the 30 by 20 canvas with an inset of 3, the corners are (3,3), (27,3), (27,17)
            // and (3,17).
            double left = InsetMargin, top = InsetMargin, right = canvas.Width - InsetMargin, bottom = canvas.Height - InsetMargin;
            string comma = @",";
            string topLeftCorner = left + comma + top, topRightCorner = right + comma + top, bottomLeftCorner = left + comma + bottom, bottomRightCorner = right + comma + bottom;
            // The outline returns to the top left and then repeats the top edge, so the starting
            // corner is drawn as a joined corner rather than as two open line ends.
            canvas.Children.Add(CreatePath(@"M " + topLeftCorner + @" " + topRightCorner + @" " + bottomRightCorner + @" " + bottomLeftCorner + @" " + topLeftCorner + @" " + topRightCorner));
            // Together with the next path, this draws both diagonals, giving a crossed box.
            canvas.Children.Add(CreatePath(@"M " + topLeftCorner + @" " + bottomRightCorner));
            canvas.Children.Add(CreatePath(@"M " + bottomLeftCorner + @" " + topRightCorner));
            return CreateDockPanel(canvas, "Verification");
        }
        public static DockPanel CreateAlignment()
        {
            Canvas canvas = CreateCanvas();
            Ellipse ellipse = new Ellipse();
            // The 4-unit dot is centered: left = 15 - 2 = 13 and top = 10 - 2 = 8.
            double diameter = 4, radius = diameter / 2;
            Canvas.SetLeft(ellipse, canvas.Width / 2 - radius);
            Canvas.SetTop(ellipse, canvas.Height / 2 - radius);
            ellipse.Height = diameter; ellipse.Width = diameter;
            ApplyShapeProperties(ellipse);
            canvas.Children.Add(ellipse);
            return CreateDockPanel(canvas, "Alignment");
        }
        /// <summary>
        /// The Black swatch is just the empty black canvas.
        /// </summary>
        public static DockPanel CreateBlack() { return CreateDockPanel(CreateCanvas(), "Black"); }

        private static DockPanel CreateDockPanel(Canvas canvas, string text)
        {
            TextBlock textBlock = new TextBlock(); textBlock.Text = text; textBlock.VerticalAlignment = VerticalAlignment.Center;
            DockPanel result = new DockPanel();
            // The canvas is docked left, and the TextBlock, added last, fills the rest of the
            // panel.
            result.Children.Add(canvas); DockPanel.SetDock(canvas, Dock.Left);
            result.Children.Add(textBlock);
            return result;
        }
        private static Canvas CreateCanvas()
        {
            return new Canvas { Background = new SolidColorBrush(System.Windows.Media.Colors.Black), Height = 20, Width = 30, Margin = new Thickness(0, 2, 4, 2) };
        }
        private static System.Windows.Shapes.Path CreatePath(string data)
        {
            System.Windows.Shapes.Path path = new System.Windows.Shapes.Path();
            ApplyShapeProperties(path);
            // The string uses the WPF path markup syntax, where points that follow the first "M"
            // point are joined by straight lines.
            path.Data = System.Windows.Media.Geometry.Parse(data);
            return path;
        }
        /// <summary>
        /// A white stroke 2 units thick is used so the shapes stand out on the black canvas.
        /// </summary>
        private static void ApplyShapeProperties(System.Windows.Shapes.Shape shape) { shape.StrokeThickness = 2; shape.Stroke = new SolidColorBrush(System.Windows.Media.Colors.White); }
    }
}
