/*
 * Pairs a display label with a language and converts between the language enum and its "xx_YY"
 * code. The code is used to build resource names, and the label is what a list control shows.
 */
using System;

namespace Bootstrapper
{
    public class LanguageItem
    {
        public enum ELanguage
        {
            English = 1033,
            Chinese = 2052,
        }

        public LanguageItem(string label, ELanguage language)
        {
            Label = label;
            Language = language;
        }

        /// <summary>
        /// Needs an exact, case-sensitive match with one of the two codes. Anything else throws.
        /// </summary>
        public static ELanguage Convert(string languageCode)
        {
           ELanguage elanguage;
            switch(languageCode)
            {
                case "en_CA":
                    elanguage = ELanguage.English;
                    break;
                case "zh_CN":
                    elanguage =  ELanguage.Chinese;
                    break;
                default:
                    throw new Exception("Unexpected language code.");
            }

            return elanguage;
        }

        /// <summary>
        /// Inverse of the string overload, so a round trip returns the same value for both
        /// languages.
        /// </summary>
        public static string Convert(ELanguage language)
        {
            string strLanguage = string.Empty;
            switch(language)
            {
                case ELanguage.English:
                    strLanguage = "en_CA";
                    break;
                case ELanguage.Chinese:
                    strLanguage = "zh_CN";
                    break;
                default:
                    throw new Exception("Unexpected language.");
            }

            return strLanguage;
        }

        public string Label { get; private set; }
        public ELanguage Language { get; private set; }
        /// <summary>
        /// Recomputed on each read from Language and throws for an unmapped value.
        /// </summary>
        public string LanguageCode { get { return Convert(Language); } }

        /// <summary>
        /// List controls such as ComboBox display items through ToString, so users see the label.
        /// </summary>
        public override string ToString()
        {
            return Label;
        }
    }
}
