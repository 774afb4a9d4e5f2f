// Stands in for Outlook's ContactItem interface: only the members LorraNo calls.
using System;

namespace Microsoft.Office.Interop.Outlook
{
	/// <summary>
	/// Outlook's address properties can all be read and written; here BusinessAddress and
	/// HomeAddress lack setters, the State and Street ones getters.
	/// </summary>
	public interface ContactItem
	{
		string BusinessAddress { get; }
		string BusinessAddressCity { get; set; }
		string BusinessAddressCountry { get; set; }
		string BusinessAddressPostalCode { get; set; }
		string BusinessAddressState { set; }
		string BusinessAddressStreet { set; }
		string BusinessTelephoneNumber { get; set; }
		DateTime CreationTime { get; }
		string Email1Address { get; set; }
		string Email2Address { get; set; }
		string Email3Address { get; set; }
		string FirstName { get; set; }
		string HomeAddress { get; }
		string HomeAddressCity { get; set; }
		string HomeAddressCountry { get; set; }
		string HomeAddressPostalCode { get; set; }
		string HomeAddressState { set; }
		string HomeAddressStreet { set; }
		string HomeTelephoneNumber { get; set; }
		string LastName { get; set; }
		string MobileTelephoneNumber { get; set; }
		string PrimaryTelephoneNumber { get; set; }
	}
}
