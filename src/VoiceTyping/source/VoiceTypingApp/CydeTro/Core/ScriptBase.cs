namespace Scripting
{
    // Added: the base of Script2, holding the language it is written in.
    public abstract class ScriptBase
    {
        protected readonly string language;

        protected ScriptBase(string language)
        {
            this.language = language;
        }
    }
}
