/*
 * Builds a card for one title from its platform and title XML elements. It shows a numbered name,
 * the platform title, a screenshot, a collapsed description, a developer/publisher/release line
 * and the type. Update shows the Downloaded marker once the program's folder exists, and a click
 * opens the Program page for the stored platform and title.
 */
using System;
using System.Xml;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Media.Imaging;
using Pantheon.Pages;
using Pantheon.Emulators;
using Pantheon.Utils;

namespace Pantheon
{
    public partial class Title_Button : UserControl
    {
        public string platform;
        public string title;

        public Title_Button(XmlElement platformElem, XmlElement titleElem, BitmapImage bitmap, bool enabled, int index)
        {
            // platform and title are set before InitializeComponent and are later combined into
            // the folder path that Update checks.
            platform = DOM.GetAttributeValue(platformElem, "id");
            title = DOM.GetChildValue(titleElem, "Name");

            InitializeComponent();

            // The index becomes a prefix; for example, 3 gives "3. " followed by the name.
            Title.Text = index.ToString() + ". " + DOM.GetChildValue(titleElem, "Name");
            ShortDesc.Text = DOM.GetChildValue(platformElem, "Title");
            ScreenShot.Source = bitmap;
            Regex regex = new Regex(@"\s+");
            Description.Text = regex.Replace(DOM.GetChildValue(titleElem, "Description"), " ").Trim();
            Developer.Text = DOM.GetChildValue(titleElem, "Developer");
            // The publisher is appended only when the developer text does not already start with
            // it. For example, developer "B Soft" with publisher "B" shows no publisher.
            if (!Developer.Text.StartsWith(DOM.GetChildValue(titleElem, "Publisher")))
                Developer.Text += " / " + DOM.GetChildValue(titleElem, "Publisher");
            Developer.Text += ", " + DOM.GetChildValue(titleElem, "Released");
            Type.Text = DOM.GetChildValue(titleElem, "Type");
            Update();
            Control.IsEnabled = enabled;
        }

        public void Update()
        {
            // This code only ever switches the marker to Visible and never hides it again, so once
            // the folder is found the marker stays.
            if (Downloaded.Visibility != Visibility.Visible && Downloader.ProgramFolderExist(System.IO.Path.Combine(platform, title)))
                Downloaded.Visibility = Visibility.Visible;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Application.MainFrame.AddPage(new Program(platform, title));
        }
    }
}
