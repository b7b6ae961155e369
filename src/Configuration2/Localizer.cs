// The strings of the user interface (missing from the first commit), read from the embedded Strings.<lang>.xml files.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

namespace Configuration2
{
    // The UI strings: one table per language, read from the embedded Strings.<lang>.xml files.
    public class Localizer
    {
        private static readonly Localizer instance = new Localizer();

        private readonly Dictionary<string, Dictionary<string, string>> languages = new Dictionary<string, Dictionary<string, string>>();

        private Localizer()
        {
            var assembly = typeof(Localizer).Assembly;
            foreach (string name in assembly.GetManifestResourceNames())
            {
                Match m = Regex.Match(name, @"(^|\.)Strings\.([\w-]+)\.xml$");
                if (!m.Success)
                {
                    continue;
                }
                var strings = new Dictionary<string, string>();
                var doc = new XmlDocument();
                using (Stream stream = assembly.GetManifestResourceStream(name))
                {
                    doc.Load(stream);
                }
                foreach (XmlElement s in doc.DocumentElement.SelectNodes("s"))
                {
                    strings[s.GetAttribute("k")] = s.InnerText;
                }
                languages[m.Groups[2].Value] = strings;
            }
        }

        public static Localizer GetInstance()
        {
            return instance;
        }

        // Code of the current language ("en", "de"...).
        public string Language { get; set; } = "en";

        public IEnumerable<string> Languages
        {
            get { return languages.Keys; }
        }

        public string this[string key]
        {
            get
            {
                Dictionary<string, string> strings;
                string text;
                if (languages.TryGetValue(Language, out strings) && strings.TryGetValue(key, out text))
                {
                    return text;
                }
                if (languages.TryGetValue("en", out strings) && strings.TryGetValue(key, out text))
                {
                    return text;
                }
                return key;
            }
        }

        public string Format(string key, params object[] args)
        {
            return string.Format(this[key], args);
        }
    }
}
