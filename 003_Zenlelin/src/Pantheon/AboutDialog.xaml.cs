using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Pantheon {
    /// <summary>
    /// Interaction logic for AboutDialog.xaml
    /// </summary>
    public partial class AboutDialog : Window {
        public AboutDialog() {
            InitializeComponent();

            // The readme is read from the current working directory, which can differ from the
            // program's folder; a missing file throws here.
            FileStream file = new FileStream(Path.Combine(Environment.CurrentDirectory, "ReadMe.txt"), FileMode.Open);
            if (file == null)
                return;

            StreamReader reader = new StreamReader(file);
            ReadMe.Text = reader.ReadToEnd();
        }
    }
}
