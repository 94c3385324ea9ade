/*
 * Shows a text file read-only in a page and lets the user search it. The constructor reads the
 * whole file into Viewer and binds the Find command to a dialog loop. Each search goes through
 * FindText, which also stores the query in fields so that F3 in HandleKey can repeat it, with
 * Shift+F3 searching backwards. Resizing rescales the side margins and the font, and the mouse
 * wheel scrolls in steps tied to the font size.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.IO;

namespace Pantheon.Pages {
	public partial class Browser : Page {

		public String filePath;
		public String title;

		public Browser(String filePath, String title) {
			this.filePath = filePath;
			this.title = title;

			InitializeComponent();
			SetContent();

			CommandBinding findCmdBindings = new CommandBinding(ApplicationCommands.Find, FindCmdExecuted, FindCmdCanExecute);
			Viewer.CommandBindings.Add(findCmdBindings);
		}

		private void SetContent() {
			FileStream fs = new FileStream( filePath, FileMode.Open, FileAccess.Read );
			if ( fs == null ) return;
			
			StreamReader sr = new StreamReader( fs );
			String content;
			try {
				content = sr.ReadToEnd();
			} finally {
				sr.Close();
			}
			
			content = content.Replace( '�', '?' );
			
			Viewer.Text = content;
		}

		private void Page_Loaded(object sender, RoutedEventArgs e) {
			Viewer.Focus();
		}

		public override void Entered() {
			Viewer.Focus();
		}

		public override String GetTitle() {
			return title;
		}

		private void ScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e) {
			// At a width of 1680, padding is (1680 - 880) / 8 = 100, which gives side margins of
			// 100 and a font size of 16 + 1 = 17; at a width of 880 both stay at their base
			// values.
			double padding = (ViewerScrollViewer.ActualWidth - 880) / 8;

			Viewer.Margin = new Thickness(padding, 8, padding, 8 );
			Viewer.FontSize = 16 + padding / 100;
		}

		private void ContentScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e) {
			// Delta is divided by 120 in integers first, so one notch at font size 16 moves 80
			// units, and partial deltas below 120 scroll nothing.
			int step = (int) (Viewer.FontSize * 5);
			ViewerScrollViewer.ScrollToVerticalOffset(ViewerScrollViewer.VerticalOffset - e.Delta / 120 * step);
		}

		private void FindCmdExecuted(Object target, ExecutedRoutedEventArgs e) {
			FindDialog dlg = new FindDialog();
			// The dialog reopens with a warning sound after each miss, until the user cancels or a
			// match is selected.
			while (true) {
				dlg.Owner = (Window) Application.MainFrame;
				dlg.ShowDialog();
				
				if (dlg.action == FindDialog.Action.CANCELED) {
					break;
				}
				
				if ( FindText(dlg.text, dlg.matchCase, dlg.matchWholeWordOnly, dlg.action == FindDialog.Action.FIND_NEXT) ) {
					break;
				}
				System.Media.SystemSounds.Exclamation.Play();
			}
			dlg.Close();
		}
		
		private void FindCmdCanExecute(Object sender, CanExecuteRoutedEventArgs e) {
			e.CanExecute = true;
		}

		private String findText = null;
		private bool findMatchCase = false;
		private bool findMatchWholeWordOnly = false;

		private bool FindText(String text, bool matchCase, bool matchWholeWordOnly, bool next) {
			findText = text;
			findMatchCase = matchCase;
			findMatchWholeWordOnly = matchWholeWordOnly;
			String content = Viewer.Text;
			if (!matchCase) {
				text = text.ToLower();
				content = content.ToLower();
			}
			// With no selection, the search starts at the document start (forward) or end
			// (backward); otherwise it starts one character past or before the selection start.
			int idx = Viewer.SelectionLength == 0 ? -1 : Viewer.SelectionStart;
			bool firstRun = true;
			bool found;
			do {
				found = false;
				while (true) {
					if (idx == -1) {
						if ( next ) {
							idx = content.IndexOf( text, 0 );
						} else {
							idx = content.LastIndexOf( text, content.Length - 1 );
						}
					} else {
						if( next ) {
							idx = content.IndexOf( text, idx + 1 );
						} else {
							idx = idx == 0 ? -1 : content.LastIndexOf( text, idx - 1 );
						}
					}
					if (idx == -1) {
						break;
					}
					// A whole-word hit is rejected if the character on either side is a letter or
					// digit; the text edges count as boundaries.
					if (!matchWholeWordOnly || ((idx == 0 || !Char.IsLetterOrDigit(content[idx - 1])) && (idx + text.Length == content.Length || !Char.IsLetterOrDigit(content[idx + text.Length])))) {
						found = true;
						break;
					}
				}

				if (found) {
					Viewer.Select(idx, text.Length);
				} else if (firstRun && Viewer.SelectionLength > 0) {
					idx = -1;
				} else {
					break;
				}
				firstRun = false;
			} while (!found);

			return found;
		}
		
		public override void HandleKey(KeyEventArgs e) {
			if ( e.Key == Key.F3 ) {
				if ( findText == null ) {
					System.Media.SystemSounds.Exclamation.Play();
					return;
				}
				// Only Shift alone reverses the direction.
				if ( !FindText(findText, findMatchCase, findMatchWholeWordOnly, e.KeyboardDevice.Modifiers != ModifierKeys.Shift) ) {
					System.Media.SystemSounds.Exclamation.Play();
				}
			}
		}

	}
}
