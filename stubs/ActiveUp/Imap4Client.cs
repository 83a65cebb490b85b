// Stand-in for the ActiveUp mail library's IMAP client (ActiveUp.Net.Mail, not served by NuGet
// here): only the members KomBASRegister calls. The mailbox is read from a local folder named by
// the appSettings key "ActiveUpMailFolder": <folder>/<host>/<mailbox>/<uid>/ holds one message,
// each file in it being one attachment (uid: the folder name, a number). Without the setting,
// Connect fails as an unreachable server would; the mail server itself is a host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;

namespace ActiveUp.Net.Mail
{
	public class Imap4Client
	{
		private string hostFolder;

		private bool loggedIn;

		public void Connect(string host)
		{
			string root = ConfigurationManager.AppSettings["ActiveUpMailFolder"];
			if (string.IsNullOrEmpty(root) || !Directory.Exists(Path.Combine(root, host)))
				throw new IOException("IMAP server " + host + " not reachable");
			hostFolder = Path.Combine(root, host);
		}

		public string Login(string username, string password)
		{
			if (hostFolder == null)
				throw new InvalidOperationException("Not connected");
			if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
				throw new IOException("Login failed");
			loggedIn = true;
			return "OK";
		}

		public Mailbox SelectMailbox(string mailboxName)
		{
			if (!loggedIn)
				throw new InvalidOperationException("Not logged in");
			string folder = Path.Combine(hostFolder, mailboxName);
			if (!Directory.Exists(folder))
				throw new IOException("Mailbox " + mailboxName + " does not exist");
			return new Mailbox(folder);
		}
	}

	public class Mailbox
	{
		private readonly string folder;

		internal Mailbox(string folder)
		{
			this.folder = folder;
			Fetch = new Fetch(this);
		}

		public Fetch Fetch { get; }

		public int MessageCount => MessageFolders().Count;

		/// <summary>
		/// Messages in uid order; the message number (1-based) is the position in this list.
		/// </summary>
		internal List<string> MessageFolders()
		{
			return Directory.GetDirectories(folder)
				.Where(d => int.TryParse(Path.GetFileName(d), out _))
				.OrderBy(d => int.Parse(Path.GetFileName(d)))
				.ToList();
		}

		public void UidDeleteMessage(int uid, bool expunge)
		{
			string message = MessageFolders().FirstOrDefault(d => int.Parse(Path.GetFileName(d)) == uid);
			if (message == null)
				throw new IOException("No message with uid " + uid);
			Directory.Delete(message, true);
		}
	}

	public class Fetch
	{
		private readonly Mailbox mailbox;

		internal Fetch(Mailbox mailbox)
		{
			this.mailbox = mailbox;
		}

		public Message MessageObject(int messageOrdinal)
		{
			return new Message(MessageFolder(messageOrdinal));
		}

		public int Uid(int messageOrdinal)
		{
			return int.Parse(Path.GetFileName(MessageFolder(messageOrdinal)));
		}

		private string MessageFolder(int messageOrdinal)
		{
			List<string> messages = mailbox.MessageFolders();
			if (messageOrdinal < 1 || messageOrdinal > messages.Count)
				throw new IOException("No message " + messageOrdinal);
			return messages[messageOrdinal - 1];
		}
	}

	public class Message
	{
		internal Message(string folder)
		{
			Attachments = new AttachmentCollection(Directory.GetFiles(folder).OrderBy(f => f).Select(f => new MimePart(f)));
		}

		public AttachmentCollection Attachments { get; }
	}

	public class AttachmentCollection : IEnumerable
	{
		private readonly List<MimePart> parts;

		internal AttachmentCollection(IEnumerable<MimePart> parts)
		{
			this.parts = parts.ToList();
		}

		public int Count => parts.Count;

		public IEnumerator GetEnumerator()
		{
			return parts.GetEnumerator();
		}
	}

	public class MimePart
	{
		private readonly string path;

		internal MimePart(string path)
		{
			this.path = path;
		}

		public string Filename => Path.GetFileName(path);

		public string StoreToFile(string destinationPath)
		{
			File.Copy(path, destinationPath, true);
			return destinationPath;
		}
	}
}
