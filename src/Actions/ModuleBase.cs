/*
 * Abstract base that stores a module's name, description and Windows Forms view; only subclasses
 * set them, through protected setters.
 */
using Results2;

namespace Actions
{
	public abstract class ModuleBase
	{
		private string name;

		private string description;

		private System.Windows.Forms.UserControl view;

		public string GetName() => this.name;

		protected void SetName(string a)
		{
			this.name = a;
		}

		public string GetDescription() => this.description;

		protected void SetDescription(string a)
		{
			this.description = a;
		}

		public System.Windows.Forms.UserControl GetView() => this.view;

		protected void SetView(System.Windows.Forms.UserControl a)
		{
			this.view = a;
		}

		/// <summary>
		/// Each subclass builds its own settings and reports the outcome as a Result.
		/// </summary>
		public abstract Result CreateSettings();

		protected ModuleBase()
		{
		}
	}
}
