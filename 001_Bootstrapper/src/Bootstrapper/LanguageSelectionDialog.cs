/*
 * A language picker shown before setup runs. Changing the selection re-localizes the form, its
 * splash image and its title right away. Pressing OK runs a chain of environment checks through
 * MSIHelper and a helper for an existing installation; the dialog closes with OK only when every
 * check passes. Any failed check shows a localized message and leaves the dialog open. The message
 * texts are read under the thread UI culture that OnLanguageChanged sets.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Bootstrapper.Properties;

namespace Bootstrapper
{
    public partial class LanguageSelectionDialog : Form
    {
        /// <summary>
        /// Assumes an item is selected. With none, the cast gives null and reading Language throws.
        /// </summary>
        public LanguageItem.ELanguage SelectedLanguage
        {
            get { return (m_languageList.SelectedItem as LanguageItem).Language; }
        }

        public LanguageSelectionDialog()
        {
            InitializeComponent();

            // The items the designer added from resources are replaced with LanguageItem objects,
            // so SelectedItem can be cast back to LanguageItem.
            m_languageList.Items.Clear();
            m_languageList.Items.Add(new LanguageItem("English", LanguageItem.ELanguage.English));
            m_languageList.Items.Add(new LanguageItem("中文（简体）", LanguageItem.ELanguage.Chinese));

            // GetOSLanguage returns only English or Chinese, so the else branch selects Chinese.
            // Setting SelectedIndex raises OnLanguageChanged, which localizes the form at once, so
            // the items must be added before this.
            if(LangHelper.GetOSLanguage() == LanguageItem.ELanguage.English)
            {
                m_languageList.SelectedIndex = 0;
            }
            else
            {
                m_languageList.SelectedIndex = 1;
            }
        }

        /// <summary>
        /// Each message helper builds a new resource manager and reads a ".Message" and ".Caption"
        /// pair under the current UI culture. A missing string throws NullReferenceException before
        /// any box is shown.
        /// </summary>
        private DialogResult ShowNsisFoundDialog()
        {
            LangHelper.SingleAssemblyComponentResourceManager resources = new LangHelper.SingleAssemblyComponentResourceManager(typeof(LanguageSelectionDialog));

            string message = resources.GetString("ShowNsisFoundDialog.Message");
            string title = resources.GetString("ShowNsisFoundDialog.Caption");
            if(message == null || title == null)
            {
                throw new NullReferenceException();
            }

            return MessageBox.Show(
                this,
                message,
                title,
                MessageBoxButtons.YesNo
            );
        }

        /// <summary>
        /// Returns true only when the user answers Yes.
        /// </summary>
        private bool ShowInstallAnywaysDialog()
        {
            LangHelper.SingleAssemblyComponentResourceManager resources = new LangHelper.SingleAssemblyComponentResourceManager(typeof(LanguageSelectionDialog));

            string message = resources.GetString("ShowInstallAnywaysDialog.Message");
            string title = resources.GetString("ShowInstallAnywaysDialog.Caption");
            if (message == null || title == null)
            {
                throw new NullReferenceException();
            }

            return MessageBox.Show(
                this,
                message,
                title,
                MessageBoxButtons.YesNo
            ) == DialogResult.Yes;
        }

        private DialogResult ShowSaveDataFileDialog()
        {
            LangHelper.SingleAssemblyComponentResourceManager resources = new LangHelper.SingleAssemblyComponentResourceManager(typeof(LanguageSelectionDialog));

            string message = resources.GetString("ShowSaveDataFileDialog.Message");
            string title = resources.GetString("ShowSaveDataFileDialog.Caption");
            if (message == null || title == null)
            {
                throw new NullReferenceException();
            }

            return MessageBox.Show(
                this,
                message,
                title,
                MessageBoxButtons.YesNo
            );
        }

        /// <summary>
        /// Notices with only an OK button. Their callers ignore the returned result.
        /// </summary>
        private DialogResult ShowPhotoshopRunningDialog()
        {
            LangHelper.SingleAssemblyComponentResourceManager resources = new LangHelper.SingleAssemblyComponentResourceManager(typeof(LanguageSelectionDialog));

            string message = resources.GetString("ShowPhotoshopRunningDialog.Message");
            string title = resources.GetString("ShowPhotoshopRunningDialog.Caption");
            if (message == null || title == null)
            {
                throw new NullReferenceException();
            }

            return MessageBox.Show(
                this,
                message,
                title,
                MessageBoxButtons.OK
            );
        }

        private DialogResult ShowAdobeExtensionManagerRunningDialog()
        {
            LangHelper.SingleAssemblyComponentResourceManager resources = new LangHelper.SingleAssemblyComponentResourceManager(typeof(LanguageSelectionDialog));

            string message = resources.GetString("ShowAdobeExtensionManagerRunningDialog.Message");
            string title = resources.GetString("ShowAdobeExtensionManagerRunningDialog.Caption");
            if (message == null || title == null)
            {
                throw new NullReferenceException();
            }

            return MessageBox.Show(
                this,
                message,
                title,
                MessageBoxButtons.OK
            );
        }

        private DialogResult ShowPhotoshopNotExistDialog()
        {
            LangHelper.SingleAssemblyComponentResourceManager resources = new LangHelper.SingleAssemblyComponentResourceManager(typeof(LanguageSelectionDialog));

            string message = resources.GetString("ShowPhotoshopNotExistDialog.Message");
            string title = resources.GetString("ShowPhotoshopNotExistDialog.Caption");
            if (message == null || title == null)
            {
                throw new NullReferenceException();
            }

            return MessageBox.Show(
                this,
                message,
                title,
                MessageBoxButtons.OK
            );
        }

        private DialogResult ShowEnglishPhotoshopNotExistDialog()
        {
            LangHelper.SingleAssemblyComponentResourceManager resources = new LangHelper.SingleAssemblyComponentResourceManager(typeof(LanguageSelectionDialog));

            string message = resources.GetString("ShowEnglishPhotoshopNotExistDialog.Message");
            string title = resources.GetString("ShowEnglishPhotoshopNotExistDialog.Caption");
            if (message == null || title == null)
            {
                throw new NullReferenceException();
            }

            return MessageBox.Show(
                this,
                message,
                title,
                MessageBoxButtons.OK
            );
        }

        private DialogResult ShowChinesePhotoshopNotExistDialog()
        {
            LangHelper.SingleAssemblyComponentResourceManager resources = new LangHelper.SingleAssemblyComponentResourceManager(typeof(LanguageSelectionDialog));

            string message = resources.GetString("ShowChinesePhotoshopNotExistDialog.Message");
            string title = resources.GetString("ShowChinesePhotoshopNotExistDialog.Caption");
            if (message == null || title == null)
            {
                throw new NullReferenceException();
            }

            return MessageBox.Show(
                this,
                message,
                title,
                MessageBoxButtons.OK
            );
        }


        /// <summary>
        /// Each check that fails shows its message and returns with the dialog still open.
        /// MSIHelper.GetLanguage must succeed, the selection must not conflict with its flags, and
        /// both process checks must report nothing running. Only then is an existing installation
        /// looked for.
        /// </summary>
        private void OnOkButtonClicked(object sender, EventArgs e)
        {
            bool bFound = false;
            bool bFoundCn = false;
            LanguageItem.ELanguage preferLanguage;
            if (MSIHelper.GetLanguage(out bFound, out bFoundCn, out preferLanguage) == false)
            {
                ShowPhotoshopNotExistDialog();
                return;
            }

            LanguageItem language = m_languageList.SelectedItem as LanguageItem;
            if (language != null)
            {
                switch (language.Language)
                {
                    case LanguageItem.ELanguage.English:
                        // English is refused only when bFound is false and bFoundCn is true. Both
                        // true, or both false, passes.
                        if (!bFound && bFoundCn)
                        {
                            ShowEnglishPhotoshopNotExistDialog();
                            return;
                        }
                        break;
                    case LanguageItem.ELanguage.Chinese:
                        // Mirror of the English case: refused only when bFoundCn is false and
                        // bFound is true.
                        if (!bFoundCn && bFound)
                        {
                            ShowChinesePhotoshopNotExistDialog();
                            return;
                        }
                        break;
                }
            }

            // The process checks run only after the language test, so a language conflict is
            // reported first.
            if(MSIHelper.DetectPhotoshopRunning())
            {
                ShowPhotoshopRunningDialog();
                return;
            }

            if (MSIHelper.DetectAdobeExtensionRunning())
            {
                ShowAdobeExtensionManagerRunningDialog();
                return;
            }


            bool bCanClose = false;

             NSISHelper nsisHelper = new NSISHelper(null);
             if (nsisHelper.CheckInstalledNsis() == true)
             {
                 // Yes tries to remove the existing installation. No leaves bCanClose false, so
                 // the user can deal with it and press OK again.
                 switch (ShowNsisFoundDialog())
                 {
                     case DialogResult.Yes:
                     {
                         bool Uninstalled = false;
                         // When extra data files are found, they are saved first. Uninstall runs
                         // only if saving succeeded, and restore runs whatever the uninstall
                         // returned. A failed save leaves Uninstalled false, which leads to the
                         // continue-anyway question.
                         if(nsisHelper.DetectCustomDataFiles())
                         {
                             if(nsisHelper.SaveCustomDataFiles())
                             {
                                // Uninstall NSIS
                                Uninstalled = nsisHelper.UninstallNsis();

                                 // Restore Custom Data Files
                                nsisHelper.RestoreCustomDataFiles();
                             }
                         }
                         else
                         {
                             Uninstalled = nsisHelper.UninstallNsis();
                         }

                         // After a failed uninstall, the dialog closes only if the user answers
                         // Yes to continuing.
                         if (Uninstalled)
                         {
                             // Uninstall was successful, close the dialog
                             bCanClose = true;
                         }
                         else
                         {
                                // Uninstall failed, display a dialog asking if user wants to continue
                                bCanClose = ShowInstallAnywaysDialog();
                         }
                         break;
                     }

                     case DialogResult.No:
                     {
                         // Let the user continue manually, do not close the dialog
                         bCanClose = false;
                         break;
                     }
                 }
             }
             else
             {
                 // With no existing installation found, nothing more blocks closing.
                 bCanClose = true;
             }


            if (bCanClose)
            {
                // DialogResult is set before Close, so the code that showed the dialog sees OK.
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        private void OnCancelButtonClicked(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            // Null while no item is selected, in which case nothing changes.
            LanguageItem language = m_languageList.SelectedItem as LanguageItem;
            if (language != null)
            {
                LangHelper.SingleAssemblyComponentResourceManager resources = new LangHelper.SingleAssemblyComponentResourceManager(typeof(LanguageSelectionDialog));
                // Sets the thread UI culture and re-applies resources to every control. Later
                // GetString calls on resources then return the chosen language.
                LangHelper.ModifyLanguage(this, resources, language.Language);
                // The image resource name is built from the code; for example, Chinese gives
                // "splash_zh_CN".
                m_splashImage.Image = (Bitmap)Resources.ResourceManager.GetObject("splash_" + language.LanguageCode);

                // Get version and replace define if required (define is used because Wix localization table does not allow string substitution)
                string newTitle = LangHelper.GetDefineValue(resources, "$this.Text", LangHelper.kVersion, "7.0.1");
                if (newTitle != null)
                {
                    this.Text = newTitle;
                }
            }
        }
    }
}
