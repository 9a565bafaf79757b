namespace GarlaTix.BNCS {
    /// <summary>
    /// Interaction logic for HostStatusDisplay.xaml
    /// </summary>
    public partial class HostStatusDisplay : System.Windows.Controls.UserControl {
        public HostStatusDisplay() {
            // Loads the UI from HostStatusDisplay.xaml.
            InitializeComponent();
        }
    }
}
