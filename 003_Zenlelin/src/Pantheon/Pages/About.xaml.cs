/*
 * Shows the text of ReadMe.txt from the working directory in a read-only viewer and lets the user
 * search it. The Find command opens a find dialog, and F3 repeats the last search, with Shift+F3
 * searching backwards. FindText stores the search text and options in fields so that HandleKey can
 * reuse them, and a warning sound plays when there is nothing to repeat or no match. The viewer's
 * margins and font size follow its width.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Media;

namespace Pantheon.Pages
{
	public partial class About : Page
	{
		/// <summary>
		/// Last search text; it stays null until the first search, which is how HandleKey tells
		/// that F3 has nothing to repeat.
		/// </summary>
		string findText;
		bool findMatchCase;
		bool findMatchWholeWordOnly;

		public About()
		{
			InitializeComponent();
			SetContent();
			// Binding Find on the viewer lets the Find command open the dialog while the viewer
			// has focus.
			CommandBinding findBinding = new CommandBinding(ApplicationCommands.Find, FindCmdExecuted, FindCmdCanExecute);
			Viewer.CommandBindings.Add(findBinding);
		}

		void SetContent()
		{
			try
			{
				// Any read failure, such as a missing file, is swallowed and leaves the viewer
				// empty.
				using (StreamReader sr = new StreamReader(Path.Combine(Environment.CurrentDirectory, "ReadMe.txt")))
					Viewer.Text = sr.ReadToEnd();
			}
			catch (Exception)
			{
				// Fail silently.
			}
		}

		void Page_Loaded(object sender, RoutedEventArgs e)
		{
			Viewer.Focus();
		}

		public override void Entered()
		{
			Viewer.Focus();
		}

		public override string GetTitle()
		{
			return "About Pantheon";
		}

		void ScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Example: width 1680 gives padding (1680 - 880) / 8 = 100 and font size 17; widths
			// under 880 give negative padding.
			double padding = (ViewerScrollViewer.ActualWidth - 880) / 8;
			Viewer.Margin = new Thickness(padding, 8, padding, 8);
			Viewer.FontSize = 16 + padding / 100;
		}

		void ContentScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
			// Each wheel notch (Delta 120) scrolls five times the font size, so font 16 scrolls 80
			// units; integer division makes deltas under 120 scroll nothing.
			int scrollingValue = (int)(Viewer.FontSize * 5);
			ViewerScrollViewer.ScrollToVerticalOffset(ViewerScrollViewer.VerticalOffset - (e.Delta / 120) * scrollingValue);
		}

		void FindCmdExecuted(object target, ExecutedRoutedEventArgs e)
		{
			FindDialog dlg = new FindDialog();
			// The dialog is shown again after each miss so the user can change the query; the loop
			// ends only on cancel or a match.
			while (true)
			{
				dlg.Owner = Application.MainFrame;
				dlg.ShowDialog();
				if (dlg.action == FindDialog.Action.CANCELED)
				{
					break;
				}
				else if (FindText(dlg.text, dlg.matchCase, dlg.matchWholeWordOnly, dlg.action == FindDialog.Action.FIND_NEXT))
				{
					break;
				}
				else
				{
					SystemSounds.Exclamation.Play();
				}
			}
			dlg.Close();
		}

		void FindCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = true;
		}

		/// <summary>
		/// Searches forward or backward from the current selection and wraps once to the start or
		/// end; it selects the match and returns false only when there is no match anywhere.
		/// </summary>
		bool FindText(string text, bool matchCase, bool matchWholeWordOnly, bool next)
		{
			this.findText = text;
			this.findMatchCase = matchCase;
			this.findMatchWholeWordOnly = matchWholeWordOnly;
			string lookinText = Viewer.Text;
			// A case-insensitive search lowercases both strings, so index positions still line up
			// with the viewer text.
			if (matchCase == false)
			{
				text = text.ToLower();
				lookinText = lookinText.ToLower();
			}
			// With no selection, -1 means start at the beginning when going forward or at the end
			// when going backward; otherwise the search moves on from the selected match's start.
			int index = (Viewer.SelectionLength == 0) ? -1 : Viewer.SelectionStart;
			bool firstTime = true;
			bool found;
			do
			{
				found = false;
				while (true)
				{
					if (index == -1)
					{
						if (next == true)
						{
							index = lookinText.IndexOf(text, 0);
						}
						else
						{
							index = lookinText.LastIndexOf(text, lookinText.Length - 1);
						}
					}
					else if (next == true)
					{
						index = lookinText.IndexOf(text, index + 1);
					}
					else
					{
						// A match at index 0 has nothing before it, so a backward step from there
						// finds nothing.
						index = (index > 0) ? lookinText.LastIndexOf(text, index - 1) : -1;
					}
					if (index == -1)
					{
						break;
					}
					if (matchWholeWordOnly == true)
					{
						// A whole-word match needs a non-letter, non-digit character or a text
						// boundary on both sides; "cat" inside "concat." is rejected because 'n'
						// precedes it, and the loop moves on to the next occurrence.
						if (index == 0 || !Char.IsLetterOrDigit(lookinText[index - 1]))
						{
							if (index + text.Length == lookinText.Length || !Char.IsLetterOrDigit(lookinText[index + text.Length]))
							{
								found = true;
								break;
							}
						}
					}
					else
					{
						found = true;
						break;
					}
				}
				if (found == true)
				{
					Viewer.Select(index, text.Length);
				}
				else if (firstTime == true && Viewer.SelectionLength != 0)
				{
					index = -1;
				}
				else
				{
					return false;
				}
				firstTime = false;
			} while (found == false);
			return true;
		}

		public override void HandleKey(KeyEventArgs e)
		{
			if (e.Key == Key.F3)
			{
				if (findText == null)
				{
					SystemSounds.Exclamation.Play();
				}
				else if (FindText(findText, findMatchCase, findMatchWholeWordOnly, !(e.KeyboardDevice.Modifiers == ModifierKeys.Shift)) == false)
				{
					SystemSounds.Exclamation.Play();
				}
			}
		}
	}
}
