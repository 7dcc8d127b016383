// Stand-in for the Norvinix training-server client. The server is one XML data file, named by the
// server argument, holding its account, its version and the recipient groups with their recipients.
// Every call reads the file and every change writes it back, so other clients see the same server.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;
using NorvinixServices.Model;

namespace NorvinixServices
{
	public class NorvinixClient
	{
		private readonly string server;

		public NorvinixClient(string server, TraceSource traceSource)
		{
			this.server = server;
		}

		public void Login(string login, string password)
		{
			XElement root = XDocument.Load(server).Root;
			if ((string)root.Attribute("Login") != login || (string)root.Attribute("Password") != password)
			{
				throw new UnauthorizedAccessException("Login to '" + server + "' as '" + login + "' failed.");
			}
		}

		public string GetVersion()
		{
			return (string)XDocument.Load(server).Root.Attribute("Version") ?? string.Empty;
		}

		public List<RecipientGroup> EnumRecipientsGroups()
		{
			return XDocument.Load(server).Root.Elements("Group").Select(e => new RecipientGroup
			{
				Id = (int)e.Attribute("Id"),
				Name = (string)e.Attribute("Name"),
				IsUsbAttack = (bool)e.Attribute("IsUsbAttack")
			}).ToList();
		}

		public void AddRecipientGroup(string name, bool isUsbAttack)
		{
			Change(root => root.Add(new XElement("Group", new XAttribute("Id", NextId(root)), new XAttribute("Name", name), new XAttribute("IsUsbAttack", isUsbAttack))));
		}

		public void DeleteRecipientGroup(RecipientGroup group)
		{
			// Ids are unique across groups and recipients, so this takes the group and its recipients.
			Change(root => root.Elements().Where(e => (int)e.Attribute("Id") == group.Id || (int?)e.Attribute("GroupId") == group.Id).Remove());
		}

		public List<Recipient> EnumRecipients(RecipientGroup group)
		{
			return XDocument.Load(server).Root.Elements("Recipient").Where(e => (int)e.Attribute("GroupId") == group.Id).Select(e => new Recipient
			{
				Id = (int)e.Attribute("Id"),
				GroupId = group.Id,
				Name = (string)e.Attribute("Name"),
				Email = (string)e.Attribute("Email"),
				Phone = (string)e.Attribute("Phone"),
				Comment = (string)e.Attribute("Comment"),
				ObjectGuid = (string)e.Attribute("ObjectGuid")
			}).ToList();
		}

		public void AddRecipient(RecipientGroup group, string name, string email, string phone, object notStored4, object notStored5, object notStored6, string comment, object notStored8, string objectGuid)
		{
			Change(root =>
			{
				XElement element = new XElement("Recipient", new XAttribute("Id", NextId(root)), new XAttribute("GroupId", group.Id));
				Write(element, name, email, phone, comment, objectGuid);
				root.Add(element);
			});
		}

		public void DeleteRecipient(Recipient recipient)
		{
			Change(root => Find(root, recipient).Remove());
		}

		public void ModifyRecipient(Recipient recipient)
		{
			Change(root => Write(Find(root, recipient), recipient.Name, recipient.Email, recipient.Phone, recipient.Comment, recipient.ObjectGuid));
		}

		private void Change(Action<XElement> change)
		{
			XDocument document = XDocument.Load(server);
			change(document.Root);
			document.Save(server);
		}

		private static int NextId(XElement root)
		{
			return root.Elements().Select(e => (int)e.Attribute("Id")).DefaultIfEmpty(0).Max() + 1;
		}

		private static XElement Find(XElement root, Recipient recipient)
		{
			return root.Elements("Recipient").Single(e => (int)e.Attribute("Id") == recipient.Id);
		}

		private static void Write(XElement element, string name, string email, string phone, string comment, string objectGuid)
		{
			// A null value removes the attribute.
			element.SetAttributeValue("Name", name);
			element.SetAttributeValue("Email", email);
			element.SetAttributeValue("Phone", phone);
			element.SetAttributeValue("Comment", comment);
			element.SetAttributeValue("ObjectGuid", objectGuid);
		}
	}
}
