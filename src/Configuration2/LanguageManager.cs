// The language engine that TransferManager keeps (missing from the first commit): the languages that have a strings file, and the current one.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace Configuration2
{
    // Language choice: lists the languages the Localizer has and switches between them.
    public class LanguageManager
    {
        private readonly string defaultLanguage;

        public LanguageManager(ResourceDictionary resources, string defaultLanguage, string path, string folder, string prefix)
        {
            this.defaultLanguage = defaultLanguage;
        }

        // Language names as shown to the user, in their own language ("English").
        public List<string> GetAvailableLanguages(bool nativeNames, string path, string prefix)
        {
            return Localizer.GetInstance().Languages.Select(c => nativeNames ? Name(c) : c).ToList();
        }

        public string GetUserLanguage()
        {
            return Name(Localizer.GetInstance().Language);
        }

        // Takes a language name ("English") or culture code ("en", "en-US"); unknown ones fall back to the default.
        public void SetUserLanguage(string language, bool startup)
        {
            Localizer localizer = Localizer.GetInstance();
            string code = localizer.Languages.FirstOrDefault(c => language != null && (language == Name(c) || language.Split('-')[0] == c));
            localizer.Language = code ?? defaultLanguage.Split('-')[0];
        }

        private static string Name(string code)
        {
            return CultureInfo.GetCultureInfo(code).NativeName;
        }
    }
}
