/*
 * Help panel whose button runs the report command of the UpdateViewModel set as its DataContext;
 * with any other DataContext, the click throws.
 */
using HelpModels;
using System.Windows;
using System.Windows.Controls;

namespace CydeTro.View
{
    public partial class HelpControl : UserControl
    {
        public HelpControl()
        {
            InitializeComponent();
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as UpdateViewModel).ReportCommand().Execute(null);
        }
    }
}
