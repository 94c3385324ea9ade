/*
 * Base class for the pages: paging arithmetic over allTitles with 50 titles per page, plus virtual
 * hooks for title, activation, entering, download and keys. Subclasses override the hooks; by
 * default they do nothing or return empty strings.
 */
using System.Windows;
using System.Windows.Input;
using Pantheon.Utils;

namespace Pantheon.Pages
{
	public class Page : System.Windows.Controls.Page
	{
		public const int TITLES_PER_PAGE = 50;
		/// <summary>
		/// page is zero-based, allTitles is the total, and loadTitles and loadedTitles track
		/// loading of the current page.
		/// </summary>
		public int page, allTitles, loadTitles, loadedTitles;

		public Page()
		{
		}

		public bool IsActive()
		{
			return Application.MainFrame.IsActive && Application.MainFrame.GetActivePage() == this;
		}

		public bool HasManyPages()
		{
			return AllPages() > 20;
		}

		public bool HasPage(int index)
		{
			// Example: with 120 titles the last page index is 2, so HasPage(2) is true and
			// HasPage(3) is false.
			return (allTitles - 1) / TITLES_PER_PAGE >= index;
		}

		public int AllPages()
		{
			// Ceiling division: 100 titles give 2 pages and 101 give 3; 0 titles give 1, because
			// -1 / 50 truncates to 0.
			return ((allTitles - 1) / TITLES_PER_PAGE) + 1;
		}

		public int FirstPageInNavigationBar()
		{
			// Picks a window of 8 page numbers with the current page fourth. Page 10 of 30 starts
			// at 7, page 28 of 30 is shifted back to 22, and fewer than 8 pages start at 0.
			int firstPage = page - 3;
			if (firstPage < 0)
			{
				firstPage = 0;
			}
			if (firstPage + 8 > AllPages())
			{
				firstPage = AllPages() - 8;
			}
			if (firstPage < 0)
			{
				firstPage = 0;
			}
			return firstPage;
		}

		public virtual bool IsFavorable()
		{
			return false;
		}

		public virtual string GetTitle()
		{
			return "";
		}

		public virtual string GetTitleName(int index)
		{
			return "";
		}

		public virtual void Activated()
		{
		}

		public virtual void Deactivated()
		{
		}

		public virtual void Entered()
		{
		}

		public virtual void Exited()
		{
		}

		public virtual void Closed()
		{
		}

		public virtual void Download()
		{
		}

		public virtual void HandleKey(KeyEventArgs e)
		{
		}
	}
}
