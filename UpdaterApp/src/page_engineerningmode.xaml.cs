/*
 * Code-behind for the engineering-mode page, which collects file paths for a software update, for
 * EEPROM, flash and NVM transfers, and for verification. Each browse button writes the path picked
 * in a file dialog into its text box. For EEPROM, flash and NVM, the mode combo box decides
 * whether a save dialog for an Excel workbook (download) or an open dialog is shown. Each text box
 * change clears that box's error line and pushes the new text through its binding, so the bound
 * source stays current as the user types. All visible captions are filled from localized resources
 * once, when the page is built.
 */
#region
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using UpdaterFacade;
using Resource = DataProtocol.Resource;
using System.Windows.Threading;
using Microsoft.Win32;
#endregion


namespace UpdaterApp
{
    /// <summary>
    /// Interaction logic for Page_EngineeringMode.xaml
    /// </summary>
    public partial class Page_EngineeringMode : UserControl
    {
        public Page_EngineeringMode()
        {
            InitializeComponent();
            // Translate must run after InitializeComponent, because the named elements it writes
            // to only exist once that call has built the XAML tree.
            Translate();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
        }

        private void ENG_SelectUpdateFileButton_Click(object sender, RoutedEventArgs e)
        {
            // A cancelled dialog yields an empty string, so cancelling clears any path already in
            // the box rather than keeping it.
            ENG_UpdateFileBox.Text = GetFileForOpen();
        }

        private void ENG_SelectEepromFileButton_Click(object sender, RoutedEventArgs e)
        {
            // Combo box positions are one lower than the enum values, so index 0 matches value 1
            // and the selection is shifted by one before the compare. In download mode the file is
            // a target to be written, hence a save dialog; every other mode reads an existing file
            // through an open dialog.
            if(CB_EepromMode.SelectedIndex + 1 == (int)EepromMode.Download)
                ENG_EepromFileBox.Text = GetFileForSave();
            else
                ENG_EepromFileBox.Text = GetFileForOpen();
        }

        private void ENG_SelectFlashFileButton_Click(object sender, RoutedEventArgs e)
        {
            // Same rule as for EEPROM: the shifted index picks a save dialog only for
            // FlashMode.Download.
            if (CB_FlashMode.SelectedIndex + 1 == (int)FlashMode.Download)
                ENG_FlashFileBox.Text = GetFileForSave();
            else
                ENG_FlashFileBox.Text = GetFileForOpen();
        }

        private void ENG_SelectNVMFileButton_Click(object sender, RoutedEventArgs e)
        {
            // Same shifted-index rule, checked against NVMMode.Download.
            if (CB_NVMMode.SelectedIndex + 1 == (int)NVMMode.Download)
                ENG_NVMFileBox.Text = GetFileForSave();
            else
                ENG_NVMFileBox.Text = GetFileForOpen();
        }

        private void ENG_SelectVerifyFileButton_Click(object sender, RoutedEventArgs e)
        {
            ENG_VerifyFile.Text = GetFileForOpen();
        }

        private void ENG_SelectVerifyFlashFileButton_Click(object sender, RoutedEventArgs e)
        {
            ENG_VerifyFlashFile.Text = GetFileForOpen();
        }

        private void ENG_SelectVerifyNVMFileButton_Click(object sender, RoutedEventArgs e)
        {
            ENG_VerifyNVMFile.Text = GetFileForOpen();
        }

        private void ENG_UpdateFileBox_Changed(object Sender, TextChangedEventArgs e)
        {
            // SetCurrentValue clears the old error while leaving any binding on the TextBlock's
            // Text in place. The next line needs the box's Text to be bound, since
            // GetBindingExpression returns null for an unbound box. UpdateSource writes the text
            // to the source at once instead of waiting for the binding's own trigger, which for a
            // TextBox is by default losing focus.
            ENG_SWFileErrorText.SetCurrentValue(TextBlock.TextProperty, "");
            ((TextBox)Sender).GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }

        private void ENG_EepromFileBox_Changed(object Sender, TextChangedEventArgs e)
        {
            // Same two steps as the software file box, applied to the EEPROM path and its error
            // line.
            ENG_EepromFileErrorText.SetCurrentValue(TextBlock.TextProperty, "");
            ((TextBox)Sender).GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }

        private void ENG_FlashFileBox_Changed(object Sender, TextChangedEventArgs e)
        {
            ENG_FlashFileErrorText.SetCurrentValue(TextBlock.TextProperty, "");
            ((TextBox)Sender).GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }

        private void ENG_NVMFileBox_Changed(object Sender, TextChangedEventArgs e)
        {
            ENG_NVMFileErrorText.SetCurrentValue(TextBlock.TextProperty, "");
            ((TextBox)Sender).GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }

        private void ENG_VerifyFileBox_Changed(object Sender, TextChangedEventArgs e)
        {
            ENG_VerifyFileErrorText.SetCurrentValue(TextBlock.TextProperty, "");
            ((TextBox)Sender).GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }

        private void ENG_VerifyFlashFileBox_Changed(object Sender, TextChangedEventArgs e)
        {
            ENG_VerifyFlashFileErrorText.SetCurrentValue(TextBlock.TextProperty, "");
            ((TextBox)Sender).GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }

        private void ENG_VerifyNVMFileBox_Changed(object Sender, TextChangedEventArgs e)
        {
            ENG_VerifyNVMFileErrorText.SetCurrentValue(TextBlock.TextProperty, "");
            ((TextBox)Sender).GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }

        /// <summary>
        /// This follows the same pattern for the export file name in the overlay: clear the error
        /// line, then push the text to InputFileNameText.
        /// </summary>
        private void FileNameChanged(object Sender, TextChangedEventArgs e)
        {
            ErrorMessage.SetCurrentValue(TextBlock.TextProperty, "");
            ((TextBox)Sender).GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }


        /// <summary>
        /// A plain open dialog with no filter, so any file type can be chosen.
        /// </summary>
        private string GetFileForOpen() => GetFile(new OpenFileDialog());

        private string GetFileForSave()
        {
            SaveFileDialog saveFile = new SaveFileDialog();
            saveFile.Filter = "Excel Workbook (*.xlsx)|*.xlsx";
            return GetFile(saveFile);
        }

        private string GetFile(FileDialog dialog)
        {
            dialog.RestoreDirectory = true;
            // ShowDialog returns a nullable bool; only an explicit true counts as a choice, and
            // false or null gives an empty string that callers write straight into their text box.
            return dialog.ShowDialog() == true ? dialog.FileName : "";
        }
        /// <summary>
        /// Fills labels, tab headers, check boxes and button captions from Resource.Strings, with
        /// all seven browse buttons sharing one caption. The last group covers the export file-name
        /// overlay's title and its buttons.
        /// </summary>
        private void Translate()
        {
            ENG_UpdateFileText.Text = Resource.Strings.ENG_UpdateFileText;
            ENG_EepromModeText.Text = Resource.Strings.ENG_EepromModeText;
            ENG_FlashModeText.Text = Resource.Strings.ENG_FlashModeText;
            ENG_NVMModeText.Text = Resource.Strings.ENG_NVMModeText;

            ENG_EepromFlashTabItem.Content = Resource.Strings.ENG_EepromFlashTabItem;
            ENG_NVMTabItem.Content = Resource.Strings.ENG_NVMTabItem;
            ENG_SelectUpdateFileButton.Content = Resource.Strings.ENG_BrowseFileButton;
            ENG_SelectEepromFileButton.Content = Resource.Strings.ENG_BrowseFileButton;
            ENG_SelectVerifyFileButton.Content = Resource.Strings.ENG_BrowseFileButton;
            ENG_SelectFlashFileButton.Content = Resource.Strings.ENG_BrowseFileButton;
            ENG_SelectVerifyFlashFileButton.Content = Resource.Strings.ENG_BrowseFileButton;
            ENG_SelectNVMFileButton.Content = Resource.Strings.ENG_BrowseFileButton;
            ENG_SelectVerifyNVMFileButton.Content = Resource.Strings.ENG_BrowseFileButton;

            ENG_cpu_type.Text = Resource.Strings.ENG_cpu_type;
            ENG_Software.Text = Resource.Strings.ENG_Software;
            ENG_Eeprom.Text = Resource.Strings.ENG_Eeprom;
            ENG_Flash.Text = Resource.Strings.ENG_FLASH;
            ENG_NVM.Text = Resource.Strings.ENG_NVM;
            ENG_EEP_Protocol.Text = Resource.Strings.ENG_EEP_Protocol;
            ENG_NVM_Protocol.Text = Resource.Strings.ENG_NVM_Protocol;
            ENG_flash_bank.Text = Resource.Strings.ENG_FLASH_Bank;
            ENG_flash_cpu_type.Text = Resource.Strings.ENG_FLASHCPU_type;
            GUI_EepromInitcb.Content = Resource.Strings.ENG_EEPROM_Init;
            GUI_NVMInitcb.Content = Resource.Strings.ENG_NVM_Init;

            GUI_NextButton.Content = Resource.Strings.GUI_NextButton; ;
            GUI_MainMenuButton.Content = Resource.Strings.GUI_MenuButton;
            PGGSoftware.Content = Resource.Strings.GUI_PGG;

            FileNameTitle.Text = Resource.Strings.GUI_InputFileName;
            GUI_ExportButton.Content = Resource.Strings.GUI_ExportButton;
            ConfirmButton.Content = Resource.Strings.GUI_ConfirmText;
            CancelButton.Content = Resource.Strings.GUI_CancelButton;


        }
    }
}
