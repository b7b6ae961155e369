/*
 * Describes a script by its title, language code and prompts, all set once by the constructor and
 * read through public getters.
 */
using System.Collections.Generic;
using Prompting;

namespace Scripting
{
    public class Script2 : ScriptBase
    {
        private string title;
        private IEnumerable<Prompt> prompts;

        public string Language { get; private set; }

        public string GetTitle()
        {
            return title;
        }

        private void SetTitle(string value)
        {
            title = value;
        }

        public IEnumerable<Prompt> GetPrompts()
        {
            return prompts;
        }

        private void SetPrompts(IEnumerable<Prompt> value)
        {
            prompts = value;
        }

        /// <summary> Constructor for Script2 </summary>
        public Script2(string language, string title, string languageCode, IEnumerable<Prompt> prompts)
            : base(language)
        {
            SetTitle(title);
            // Language holds languageCode, not the language argument given to ScriptBase.
            Language = languageCode;
            // The sequence is stored as passed and not enumerated here, so a lazy query runs again
            // each time GetPrompts() is enumerated.
            SetPrompts(prompts);
        }
    }

}
