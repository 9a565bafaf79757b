/*
 * Holds the About window's four display strings (title, config path and two description lines) as
 * properties that raise PropertyChanged, so bound elements in the window's markup refresh when a
 * caller assigns new text after construction. The window closes itself when Escape is pressed.
 * Every property starts as null until a caller sets it.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GarlaTix.AboutForm
{
    /// <summary>
    /// Interaction logic for AboutForm.xaml
    /// </summary>
    public partial class AboutForm : Window, INotifyPropertyChanged
    {
        private string about_AppTitle;
        public string About_AppTitle
        {
            get { return about_AppTitle; }
            // Strings compare by value, so assigning text equal to the current text raises no
            // notification and causes no extra binding refresh.
            set { if (value != about_AppTitle)
                {
                    about_AppTitle = value;
                    // The name passed must match the public property name exactly, or bindings
                    // listening for that property will not update.
                    OnPropertyChanged("About_AppTitle");
                }
            }
        }
        private string about_AppConfigPath;
        public string About_AppConfigPath
        {
            get { return about_AppConfigPath; }
            set
            {
                if ( value != about_AppConfigPath )
                {
                    about_AppConfigPath = value;
                    OnPropertyChanged("About_AppConfigPath");
                }
            }
        }
        private string about_Desc1;
        public string About_AppDescription1
        {
            get { return about_Desc1; }
            set
            {
                if ( value != about_Desc1 )
                {
                    about_Desc1 = value;
                    OnPropertyChanged("About_AppDescription1");
                }
            }
        }
        private string about_Desc2;
        public string About_AppDescription2
        {
            get { return about_Desc2; }
            set
            {
                if ( value != about_Desc2 )
                {
                    about_Desc2 = value;
                    OnPropertyChanged("About_AppDescription2");
                }
            }
        }
        
        public event PropertyChangedEventHandler PropertyChanged;
        protected void  OnPropertyChanged(string name)
        {
            // With no subscribers the event field is null, and invoking it would throw a
            // NullReferenceException.
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        public AboutForm()
        {
            InitializeComponent();
        }
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // A preview event tunnels down from the window before any focused child control sees
            // the key, so Escape closes the window whichever control has focus.
            if (e.Key == Key.Escape) Close();
        }

    }
}
