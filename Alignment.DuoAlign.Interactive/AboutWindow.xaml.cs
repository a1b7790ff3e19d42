#region using
using System;
using System.Linq;
using System.Windows.Controls;
using System.Reflection;
#endregion

namespace Alignment.DuoAlign.Interactive
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    partial class AboutWindow
    {
        #region constructors
        public AboutWindow(double standardMargin, double buttonWidth, double buttonHeight)
        {
            // InitializeComponent creates stackPanel and okButton from the XAML, so the sizing
            // below has to come after it.
            this.InitializeComponent();

            stackPanel.Margin = new System.Windows.Thickness(standardMargin);

            // Only the top margin is set, giving the button standardMargin of space above it and
            // none on the other sides.
            okButton.Margin = new System.Windows.Thickness(0.0, standardMargin, 0.0, 0.0);
            okButton.Width = buttonWidth;
            okButton.Height = buttonHeight;
        }
        #endregion constructors

        /// <summary>
        /// Builds the whole text in a local string and assigns textBlock once at the end, with a
        /// blank line between each section.
        /// </summary>
        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            string text = "";
            
            // Get the Product
            var productAttribute = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false)[0] as AssemblyProductAttribute;
            text += productAttribute.Product;
            text += "\n\n";
            // Get the Version
            var versionAttribute = (AssemblyInformationalVersionAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false).FirstOrDefault();
            if (versionAttribute != null) 
            {
                text += String.Format("Version  v{0}", versionAttribute.InformationalVersion);
            }
            else
            {
                // Fallback to the default
                text += "Version " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
            text += "\n\n";
            // Get the Copyright
            var copyrightAttribute = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false)[0] as AssemblyCopyrightAttribute;
            text += copyrightAttribute.Copyright;
            text += "\n\n";
            text += "IN NO EVENT WILL ZENROLIO DIGITAL SYSTEMS USA, INC. (HEREAFTER THE \"COMPANY\") BE LIABLE TO ANY PARTY " +
                "FOR DIRECT, INDIRECT, SPECIAL, INCIDENTAL, OR CONSEQUENTIAL DAMAGES, INCLUDING LOST PROFITS, LOST REVENUES " +
                "AND LOST DATA ARISING OUT OF THE USE OF THIS SOFTWARE AND ITS DOCUMENTATION, EVEN IF THE COMPANY HAS BEEN " +
                "ADVISED OF THE POSSIBILITY OF SUCH DAMAGE.\n\nTHE COMPANY SPECIFICALLY DISCLAIMS ANY WARRANTIES OR CONDITIONS, " +
                "INCLUDING, BUT NOT LIMITED TO, THE IMPLIED WARRANTIES OR CONDITIONS OF MERCHANTABILITY, FITNESS FOR A PARTICULAR " +
                "PURPOSE AND NON-INFRINGEMENT. EXCEPT AS OTHERWISE EXPRESSLY PROVIDED IN A WRITTEN AGREEMENT SIGNED BY THE COMPANY, " +
                "THIS SOFTWARE AND ACCOMPANYING DOCUMENTATION, IF ANY, IS PROVIDED \"AS IS\" AND COMPANY HAS NO OBLIGATION TO PROVIDE " +
                "MAINTENANCE, SUPPORT, UPDATES, ENHANCEMENTS, OR MODIFICATIONS.";
            textBlock.Text = text;
        }
    }
}
