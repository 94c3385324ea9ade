/*
 * Builds one in-memory navigation tree: Initialize loads XML/Navigation.xml from the current
 * working directory into a static document, then, for each Platform element under Platforms, loads
 * the file named by its id attribute and passes that file's root to Utils.DOM.AppendCopy along
 * with the Platform element. The lookup methods all query that same static document, so they
 * depend on Initialize having succeeded first.
 */
using System.IO;
using System.Xml;

namespace Pantheon
{
	class Navigation
	{
		static XmlDocument doc = new XmlDocument();

		public static bool Initialize()
		{
			// Combine the existing nodes from the different files.
			try
			{
				doc.Load(Directory.GetCurrentDirectory() + "/XML/Navigation.xml");
				Utils.DOM.RemoveComments(doc); // Not allowed at the top-level.
			}
			catch (System.Exception e)
			{
				Utils.Text.MessageBox(0, e.Message.ToString(), "Error", 0);
				return false;
			}
			XmlElement platforms = Utils.DOM.GetElement(doc.DocumentElement, "Platforms");
			// The index walks the Platform children until GetChild returns null for the next
			// position.
			for (int i = 0; Utils.DOM.GetChild(platforms, "Platform", i) != null; i++)
			{
				XmlElement platform = Utils.DOM.GetChild(platforms, "Platform", i);
				string id = Utils.DOM.GetAttributeValue(platform, "id");
				try
				{
					XmlDocument xml = new XmlDocument();
					xml.Load(Directory.GetCurrentDirectory() + "/XML/" + id + ".xml");
					Utils.DOM.RemoveComments(xml); // Not allowed at the top-level.
					// Combine both documents.
					Utils.DOM.AppendCopy(platform, xml.DocumentElement);
				}
				catch (System.Exception e)
				{
					Utils.Text.MessageBox(0, e.Message.ToString(), "Error", 0);
					// Stops at the first failing platform file; platforms merged before it stay in
					// the document.
					return false;
				}
			}
			return true;
		}

		public static XmlElement GetSection(string name)
		{
			return Utils.DOM.GetChild(doc.DocumentElement, name);
		}

		public static XmlElement GetPlatform(string name)
		{
			return Utils.DOM.GetElement(doc.DocumentElement, "Platforms/Platform[@id=\"" + name + "\"]");
		}

		public static XmlElement GetTitle(string platform, string name)
		{
			XmlElement p = GetPlatform(platform);
			if (p == null)
				return null;
			// A null platform short-circuits here; otherwise it selects the Title whose Name child
			// equals name.
			return Utils.DOM.GetElement(p, "Software/Title[Name=\"" + name + "\"]");
		}
	}
}
