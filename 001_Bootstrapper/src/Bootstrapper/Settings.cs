/*
 * Holds the options that SetupMain's argument handlers fill in and later joins into the msiexec
 * command line. The string fields default to empty, except installArgument, which starts as "/i".
 * targetLanguage starts as English. Options that are never set add only spaces to the command.
 */
namespace Bootstrapper
{
    class Settings
    {
        public Settings()
        {
            ShowHelp = false;
            Silent = false;
            ConsoleHelper = null;
        }
        //default install entrance is "/i"
        public string installArgument = "/i";
        //the language tag
        public string languageArgument = string.Empty;
        public string logArgument = string.Empty;
        public string logFilePath = string.Empty;
        public string patchLog = string.Empty;
        //install without UI
        public string quietArgument = string.Empty;
        public string analyticsArgument = string.Empty;
        public string clearArgument = string.Empty;
        public LanguageItem.ELanguage targetLanguage = LanguageItem.ELanguage.English;
        public bool ShowHelp { get; set; }
        public bool Silent { get; set; }
        public ConsoleHelper ConsoleHelper { get; set; }
    }

}
