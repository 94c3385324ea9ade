/*
 * Builds a card for one platform from its XML element: title, manufacturer and release, type,
 * units sold, description and image. Clicking the card opens that platform's page in the main
 * frame.
 */
using System;
using System.Xml;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Pantheon.Pages;
using Pantheon.Utils;
using System.Text.RegularExpressions;

namespace Pantheon
{
    public partial class Platform_Button : UserControl
    {
        public Platform_Button(string platform, XmlElement platformElem, BitmapImage bitmap, bool enabled)
        {
            InitializeComponent();

            // The control's Name holds the platform id, and Button_Click reads it back to build
            // the Platform page.
            this.Name = platform;
            Title.Text = DOM.GetChildValue(platformElem, "Title");
            ManufacturerRelease.Text = DOM.GetChildValue(platformElem, "Manufacturer") + ", " + DOM.GetChildValue(platformElem, "Release");
            Type.Text = DOM.GetChildValue(platformElem, "Type");
            UnitsSold.Text = DOM.GetChildValue(platformElem, "UnitsSold") + " units sold";
            if (DOM.GetChildValue(platformElem, "Description") != null)
            {
                // Every run of whitespace, including line breaks from the XML text, is collapsed
                // into one space before the ends are trimmed.
                Regex regex = new Regex(@"\s+");
                Description.Text = regex.Replace(DOM.GetChildValue(platformElem, "Description"), " ").Trim();
            }

            Image.Source = bitmap;

            Control.IsEnabled = enabled;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The platform id comes from Name; the second argument is always 0 here.
            Application.MainFrame.AddPage(new Platform(this.Name, 0));
        }
    }
}
