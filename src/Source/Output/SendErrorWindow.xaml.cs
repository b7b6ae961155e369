using System.Windows;

namespace ErrorReport
{
    /// <summary>
    /// Interaction logic for SendErrorWindow.xaml
    /// </summary>
    public partial class SendErrorWindow : Window
    {
        public SendErrorWindow()
        {
            InitializeComponent();
        }
    }
}
