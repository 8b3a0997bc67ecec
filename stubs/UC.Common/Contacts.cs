// Stand-in for the host's framework (UC.Common): contacts.
namespace UC.Common.Contacts
{
	public enum InternalContactType
	{
		Regular,
		Device
	}

	public class ContactInfo
	{
		public ContactInfo(string name, string number, string id)
		{
			Name = name;
			Number = number;
			Id = id;
		}

		public string Name { get; }
		public string Number { get; }
		public string Id { get; }
		public InternalContactInfo InternalInfo { get; set; }

		public class InternalContactInfo
		{
			public InternalContactType Type { get; set; }
			public string Email { get; set; }
			public string Department { get; set; }
			public string Ddi { get; set; }
		}
	}

	/// <summary>
	/// A contact; one made from a ContactInfo with internal info is an InternalContact.
	/// </summary>
	public class Contact
	{
		protected Contact(ContactInfo info)
		{
			Info = info;
		}

		public ContactInfo Info { get; }
		public string Name => Info.Name;
		public string Number => Info.Number;

		public static Contact Create(ContactInfo info) => info.InternalInfo == null ? new Contact(info) : new InternalContact(info);
	}

	public class InternalContact : Contact
	{
		internal InternalContact(ContactInfo info) : base(info) { }

		public InternalContactType Type => Info.InternalInfo.Type;
	}
}
