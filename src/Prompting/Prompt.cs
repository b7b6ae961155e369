/*
 * Holds a prompt's id, enabled flag, label and hint; the id, flag and label are fixed by the
 * constructor through private setters, while the hint can change afterwards.
 */
namespace Prompting
{
    public class Prompt
    {
        private bool enabled;
        private string label;
        private string hint;

        public int Id { get; private set; }

        public bool IsEnabled()
        {
            return enabled;
        }

        private void SetEnabled(bool value)
        {
            enabled = value;
        }

        public string GetLabel()
        {
            return label;
        }

        private void SetLabel(string value)
        {
            label = value;
        }

        public string GetHint()
        {
            return hint;
        }

        /// <summary>
        /// The hint stays null until this is called, because the constructor does not set it.
        /// </summary>
        public void SetHint(string value)
        {
            hint = value;
        }

        /// <summary> Constructor for Prompt </summary>
        public Prompt(int id, bool isEnabled, string label)
        {
            Id = id;
            SetEnabled(isEnabled);
            SetLabel(label);
        }
    }
}
