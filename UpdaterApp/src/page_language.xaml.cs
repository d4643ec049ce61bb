/*
 * Code-behind for the language page, which puts localized text on its label and next button and
 * can list cultures in a combo box by their native names.
 */
#region
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Globalization;
using UpdaterFacade;
using Resource = DataProtocol.Resource;
using System.Collections.Generic;
using System.Windows.Threading;
using System.Resources;
using System.IO.Ports;

#endregion

namespace UpdaterApp
{
    /// <summary>
    ///     Interaction logic for Page_Language.xaml
    /// </summary>
    public partial class Page_Language : UserControl
    {
        public Page_Language()
        {
            InitializeComponent();
            Translate();
        }

        private void fillLanguageBox(List<CultureInfo> cultures)
        {
            CB_Language.ItemsSource = cultures;
            // Each CultureInfo is shown by NativeName, the language's name written in that
            // language itself.
            CB_Language.DisplayMemberPath = "NativeName";
        }

        private void Translate()
        {
            GUI_NextButton.Content = Resource.Strings.GUI_NextButton;
            GUI_SelectLanguageLabel.Text = Resource.Strings.GUI_SelectLanguageLabel;
        }

        private void CB_Language_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Re-reading the strings on every selection change lets both captions follow whatever
            // culture Resource.Strings resolves at that moment.
            Translate();
        }
    }
}
