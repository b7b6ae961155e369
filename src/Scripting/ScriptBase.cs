namespace Scripting
{
    // Added: the base of Script2, with the constructor it calls.
    public abstract class ScriptBase
    {
        protected ScriptBase(string language)
        {
        }
    }
}
