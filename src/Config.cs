/*
 * Reads and writes settings kept in one XML document, found by a section path and a key name under
 * the root element. Load or LoadFromResource must run first to fill the shared document. Every
 * read, write and count then runs an XPath query relative to the root, and GetNode turns a missing
 * document, root or node into ConfigException. Writes change only the in-memory document until
 * Save writes it to a path.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Windows.Forms;

namespace PMC
{
	public class Config
	{
		// Members
		protected string sFilename;
		protected XmlDocument xmlDoc;

		// Constructor
		public Config()
		{
			// The default name is the executable path with ".xml" appended, so "pmc.exe" becomes
			// "pmc.exe.xml".
			sFilename = Application.ExecutablePath + ".xml";
		}

		public Config(string Filename)
		{
			sFilename = Filename;
		}

		// Filename
		public string Filename
		{
			get { return sFilename; }
			set { sFilename = value; }
		}

		// Load/Save Configfile
		public virtual void Load()
		{
			xmlDoc = new XmlDocument();
			// With no resolver, external resources referenced by the XML are not fetched during
			// loading.
			xmlDoc.XmlResolver = null;
			try
			{
				xmlDoc.Load(sFilename);
			}
			catch(Exception e)
			{
				throw new ConfigException("Error while loading config file.", e);
			}
		}

		public virtual void LoadFromResource(string ResourceName)
		{
			// An unknown resource name gives a null stream, and the failed load of it is reported
			// as ConfigException.
			Stream s = this.GetType().Module.Assembly.GetManifestResourceStream(ResourceName);

			xmlDoc = new XmlDocument();
			xmlDoc.XmlResolver = null;
			try
			{
				xmlDoc.Load(s);
			}
			catch(Exception e)
			{
				throw new ConfigException("Error while loading config file.", e);
			}
			finally
			{
				// The stream may be null when the resource was not found.
				if(s != null)
				{
					s.Close();
				}
			}
		}

		public virtual void Save(string Filename)
		{
			try
			{
				// The document is written beside the old file first, so the old file is replaced
				// only once the save has succeeded.
				xmlDoc.Save(Filename + ".tmp");
				if(File.Exists(Filename))
				{
					File.Delete(Filename);
				}
				// The old file is deleted first because File.Move fails when the target already
				// exists.
				File.Move(Filename + ".tmp", Filename);
			}
			catch(Exception e)
			{
				throw new ConfigException("Error while saving config file.", e);
			}
		}

		// Read/Write entrys
		public virtual string ReadValue(string Section, string Key)
		{
			XmlNode node = GetNode(Section + "/" + Key);
			// InnerText joins the text of all descendants of the key node.
			return node.InnerText;
		}

		public virtual string ReadAttributeValue(string Section, string Key, string Attribute)
		{
			XmlNode node = GetNode(Section + "/" + Key);
			// A missing attribute makes the indexer return null, so this throws
			// NullReferenceException rather than ConfigException.
			return node.Attributes[Attribute].Value;
		}

		public virtual void WriteValue(string Section, string Key, string Value)
		{
			XmlNode node = GetNode(Section + "/" + Key);
			// Setting InnerText replaces every child node of the key with a single text node.
			node.InnerText = Value;
		}

		public virtual void WriteAttributeValue(string Section, string Key, string Attribute, string Value)
		{
			XmlNode node = GetNode(Section + "/" + Key);
			node.Attributes[Attribute].Value = Value;
		}

		// Number of Entrys
		public virtual int NumberOfKeys(string Section)
		{
			if(xmlDoc == null)
			{
				throw new ConfigException("No config file loaded.");
			}

			XmlElement root = xmlDoc.DocumentElement;
			if(root == null)
			{
				throw new ConfigException("Config file root node not found.");
			}
			// This counts the nodes matched by the section path itself, not its children, so three
			// sibling "Entry" elements under the root give 3 for "Entry".
			XmlNodeList nodes = root.SelectNodes(Section);

			return nodes.Count;
		}

		public virtual String[] Keys(string Section)
		{
			if(xmlDoc == null)
			{
				throw new ConfigException("No config file loaded.");
			}

			XmlElement root = xmlDoc.DocumentElement;
			if(root == null)
			{
				throw new ConfigException("Config file root node not found.");
			}
			// Throws NullReferenceException, not ConfigException, when the section is missing.
			// Only the child elements are keys; text and comment nodes are skipped.
			XmlNodeList nodes = root.SelectSingleNode(Section).SelectNodes("*");
			String[] Keys = new String[nodes.Count];

			for(int i=0; i < nodes.Count; i++)
			{
				Keys[i] = nodes.Item(i).Name;
			}

			return Keys;
		}

		private XmlNode GetNode(string XPath)
		{
			if(xmlDoc == null)
			{
				throw new ConfigException("No config file loaded.");
			}

			XmlElement root = xmlDoc.DocumentElement;
			if(root == null)
			{
				throw new ConfigException("Config file root node not found.");
			}
			// When several nodes match the path, only the first one in document order is returned.
			XmlNode node = root.SelectSingleNode(XPath);
			if(node == null)
			{
				throw new ConfigException("Requested section/key combination not found in config file: " + XPath);
			}
			
			return node;
		}
	}

	[Serializable()] 
	public class ConfigException : ApplicationException 
	{
  
		//Constructors
		public ConfigException() {}
  
		public ConfigException(string Message) : 
						base(Message) {}

		public ConfigException(string Message,
			Exception InnerException) : 
			base(Message, InnerException) {}

	}
}
