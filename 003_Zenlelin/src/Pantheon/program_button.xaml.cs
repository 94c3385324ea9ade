/*
 * Shows a program's image, title and info text, and on click adds a Program page for the stored
 * platform and title to the main frame.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Pantheon.Pages;

namespace Pantheon
{
	public partial class Program_Button : UserControl
	{
		public string platform;
		public string title;
		
		public Program_Button(string platform, string title, string info, BitmapImage bitmap)
		{
            this.platform = platform;
			this.title = title;
            InitializeComponent();

			this.platform = platform;
			Image.Source = bitmap;
			Title.Text = title;
			Info.Text = info;
            // Titles longer than 30 characters get a font two units smaller.
            if (title.Length > 30)
                Title.FontSize -= 2;
		}
		
		private void Button_Click(object sender, RoutedEventArgs e)
		{
			Application.MainFrame.AddPage(new Program(platform, title));
		}
	}
}
