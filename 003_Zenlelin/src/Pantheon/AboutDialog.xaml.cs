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
            // program's folder; if the file is missing there, the text is left empty.
            string path = Path.Combine(Environment.CurrentDirectory, "ReadMe.txt");
            if (!File.Exists(path))
                return;

            using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read)) {
                using (StreamReader reader = new StreamReader(file))
                    ReadMe.Text = reader.ReadToEnd();
            }
        }
    }
}
