/*
 * Wraps a caller-supplied page as a settings module whose description key is "COLLABORATORS".
 */
using Actions;
using Results2;
using System.Windows.Forms;

namespace ActionModels
{
    public class CollaboratorsSection : ModuleBase
    {
        public CollaboratorsSection(string name, UserControl page)
        {
            SetDescription("COLLABORATORS");
            SetName(name);
            SetView(page);
        }

        public override Result CreateSettings()
        {
            // The bool converts implicitly to a SuccessResult, so creation always reports success.
            return true;
        }
    }
}
