using System.Windows;

namespace Cyvira.WPF.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for FourTwentyWiring.xaml
    /// </summary>
    public partial class FourTwentyWiring : Window
    {
      

        /// <summary>
        /// Window holds no logic; all content comes from the XAML layout.
        /// </summary>
        public FourTwentyWiring()
        {
            // Loads the XAML layout; without it the window shows nothing.
            InitializeComponent();
        }
    }
}
