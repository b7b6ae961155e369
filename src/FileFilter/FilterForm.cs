// Dialog of the sync options that edits the exclude filter: one wildcard or [regex] pattern a line.
using System.Windows.Forms;
using Configuration2;

namespace FileFilter
{
    internal class FilterForm : Form
    {
        private readonly TextBox textBoxFilter = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true, Dock = DockStyle.Fill };

        public FilterForm( string filter )
        {
            Button buttonOK = new Button { Text = Localizer.GetInstance()[ "OK" ], DialogResult = DialogResult.OK, Dock = DockStyle.Right };
            Button buttonCancel = new Button { Text = Localizer.GetInstance()[ "CANCEL" ], DialogResult = DialogResult.Cancel, Dock = DockStyle.Right };
            Panel panelButtons = new Panel { Height = 30, Dock = DockStyle.Bottom, Padding = new Padding( 4 ) };
            panelButtons.Controls.Add( buttonOK );
            panelButtons.Controls.Add( buttonCancel );
            textBoxFilter.Text = filter ?? string.Empty;
            Controls.Add( textBoxFilter );
            Controls.Add( panelButtons );
            Text = Localizer.GetInstance()[ "FILTER" ];
            ClientSize = new System.Drawing.Size( 360, 240 );
            StartPosition = FormStartPosition.CenterParent;
            CancelButton = buttonCancel;
        }

        public string Filter
        {
            get { return textBoxFilter.Text; }
        }
    }
}
