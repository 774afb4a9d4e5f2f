/*
 * Copies contact data between Outlook ContactItem objects and Google Contacts entries, and from
 * the catalog Contact type to a Google entry. Going to Google, it maps the name, up to three
 * e-mails, four phone kinds and two addresses, tagging each as work or home. Going back to
 * Outlook, it fills Email1 from the primary e-mail and Email2 and Email3 from the next non-primary
 * ones. Phones and addresses are sorted by their Primary flag and Rel value. getPrimaryEmail falls
 * back to the first non-empty e-mail, marks it primary and can push that change through a
 * GContactClient.
 */
using System;

using LorraNo.Helpers;
using LorraNo.Common;

using Microsoft.Office.Interop.Outlook;
using Google.Contacts;
using Google.GData.Extensions;

using Google.GData.Client;


namespace LorraNo.GData
{
    public class ContactConverter
    {
        /// <summary>
        /// Appends to the entry's existing collections rather than replacing them. entry.Name is
        /// set before the Email1 check, so an invalid primary e-mail leaves the entry with only its
        /// name changed when the exception is thrown.
        /// </summary>
        public static void olContact2GContact(Microsoft.Office.Interop.Outlook.ContactItem item, Contact entry)
        {
            Google.GData.Extensions.Name name = new Google.GData.Extensions.Name();
            name.FullName = item.FirstName + " " + item.LastName;
            name.GivenName = item.FirstName;
            name.FamilyName = item.LastName;
            entry.Name = name;
            bool primaryExists = false;
            if (item.Email1Address == null || !Utils.isValidEmail(item.Email1Address))
            {
                throw new System.Exception("Invalid primary email");
            }
            EMail pemail = new EMail(item.Email1Address);
            pemail.Primary = true;
            pemail.Rel = isWorkMail(item.Email1Address) ? ContactsRelationships.IsWork : ContactsRelationships.IsHome;

            entry.Emails.Add(pemail);
            primaryExists = true;

            if (item.Email2Address != null && Utils.isValidEmail(item.Email2Address))
            {
                EMail sEmail = new EMail(item.Email2Address);
                sEmail.Rel = isWorkMail(item.Email2Address) ? ContactsRelationships.IsWork : ContactsRelationships.IsHome;
                // primaryExists is already true here because a missing or invalid Email1 throws
                // first, so Email2 and Email3 are always added as non-primary.
                sEmail.Primary = !primaryExists;
                entry.Emails.Add(sEmail);
                primaryExists = true;
            }

            if (item.Email3Address != null && Utils.isValidEmail(item.Email3Address))
            {
                EMail tEmail = new EMail(item.Email3Address);
                tEmail.Rel = isWorkMail(item.Email3Address) ? ContactsRelationships.IsWork : ContactsRelationships.IsHome;
                tEmail.Primary = !primaryExists;
                entry.Emails.Add(tEmail);
            }


            // Only the primary telephone number is flagged Primary; the other three phone kinds
            // are added as non-primary with their own Rel.
            if (item.PrimaryTelephoneNumber != null && item.PrimaryTelephoneNumber.Length > 0)
            {
                PhoneNumber pnumber = new PhoneNumber(item.PrimaryTelephoneNumber);
                pnumber.Primary = true;
                pnumber.Rel = ContactsRelationships.IsMain;
                entry.Phonenumbers.Add(pnumber);
            }

            if (item.MobileTelephoneNumber != null && item.MobileTelephoneNumber.Length > 0)
            {
                PhoneNumber pmnumber = new PhoneNumber(item.MobileTelephoneNumber);
                pmnumber.Primary = false;
                pmnumber.Rel = ContactsRelationships.IsMobile;
                entry.Phonenumbers.Add(pmnumber);
            }

            if (item.BusinessTelephoneNumber != null && item.BusinessTelephoneNumber.Length > 0)
            {
                PhoneNumber pnbnumber = new PhoneNumber(item.BusinessTelephoneNumber);
                pnbnumber.Primary = false;
                pnbnumber.Rel = ContactsRelationships.IsWork;
                entry.Phonenumbers.Add(pnbnumber);
             }

            if (item.HomeTelephoneNumber != null && item.HomeTelephoneNumber.Length > 0)
            {
                PhoneNumber phnumber = new PhoneNumber(item.HomeTelephoneNumber);
                phnumber.Primary = false;
                phnumber.Rel = ContactsRelationships.IsHome;
                entry.Phonenumbers.Add(phnumber);
             }

            // Street receives the whole BusinessAddress text, while postcode, city and country are
            // copied from their separate fields. The home address is the one marked primary.
            if (item.BusinessAddress != null && item.BusinessAddress.Length > 0)
            {
                StructuredPostalAddress workAdr = new StructuredPostalAddress();
                workAdr.Street = item.BusinessAddress;
                workAdr.Primary = false;
                workAdr.Rel = ContactsRelationships.IsWork;
                workAdr.Postcode = item.BusinessAddressPostalCode ;
                workAdr.City = item.BusinessAddressCity;
                workAdr.Country = item.BusinessAddressCountry;
                entry.PostalAddresses.Add(workAdr);
            }

            if (item.HomeAddress != null && item.HomeAddress.Length > 0)
            {
                StructuredPostalAddress homeAdr = new StructuredPostalAddress();
                homeAdr.Street = item.HomeAddress;
                homeAdr.Primary = true;
                homeAdr.Rel = ContactsRelationships.IsHome;
                homeAdr.Postcode = item.HomeAddressPostalCode;
                homeAdr.City = item.HomeAddressCity;
                homeAdr.Country = item.HomeAddressCountry;

                entry.PostalAddresses.Add(homeAdr);
             }
        }

        public static bool isWorkMail(string email)
        {
            return !email.EndsWith("@gmail.com") && !email.EndsWith("@hotmail.com") && !email.EndsWith("@yahoo.com");
        }

        /// <summary>
        /// Sets only the name and a single primary e-mail. c.email is neither validated nor
        /// null-checked before use.
        /// </summary>
        public static void Contact2GContact(LorraNo.Catalog.Contact c, Contact entry)
        {
            Google.GData.Extensions.Name name = new Google.GData.Extensions.Name();
            name.FullName = c.getName();
            name.GivenName = c.fname;
            name.FamilyName = c.lname;
            entry.Name = name;
            EMail pemail = new EMail(c.email);
            pemail.Primary = true;
            if (isWorkMail(c.email))
            {
                pemail.Rel = ContactsRelationships.IsWork;
            }
            else
            {
                pemail.Rel = ContactsRelationships.IsHome;
            }
            entry.Emails.Add(pemail);
        }

        /// <summary>
        /// Skips primary e-mails. The first non-primary one goes to Email2 and the second to
        /// Email3; any further ones are ignored, and existing Outlook values are left as they are
        /// when fewer are present.
        /// </summary>
        private static void convertEmails(Contact entry, Microsoft.Office.Interop.Outlook.ContactItem item)
        {

            int count = 0;
            foreach (EMail email in entry.Emails)
            {
                if (!email.Primary)
                {
                    ++count;
                    if (count == 1)
                    {
                        item.Email2Address = email.Address;
                    }
                    else if (count == 2)
                    {
                        item.Email3Address = email.Address;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Only home and work addresses are copied; other Rel values are ignored, and when two
        /// addresses share a Rel the later one wins. Region maps to the Outlook state field.
        /// </summary>
        private static void convertAddresses(Contact entry, Microsoft.Office.Interop.Outlook.ContactItem item)
        {
            foreach (StructuredPostalAddress address in entry.PostalAddresses)
            {
                if (address.Rel == ContactsRelationships.IsHome)
                {
                    item.HomeAddressStreet = address.Street;
                    item.HomeAddressCity = address.City;
                    item.HomeAddressState = address.Region;
                    item.HomeAddressCountry = address.Country;
                    item.HomeAddressPostalCode = address.Postcode;
                }
                else if (address.Rel == ContactsRelationships.IsWork)
                {
                    item.BusinessAddressStreet = address.Street;
                    item.BusinessAddressCity = address.City;
                    item.BusinessAddressState = address.Region;
                    item.BusinessAddressCountry = address.Country;
                    item.BusinessAddressPostalCode = address.Postcode;
                }
            }
        }

        /// <summary>
        /// The Primary flag is tested before Rel, so a primary mobile number fills
        /// PrimaryTelephoneNumber and not MobileTelephoneNumber. Later numbers of the same kind
        /// overwrite earlier ones.
        /// </summary>
        private static void convertPhones(Contact entry, Microsoft.Office.Interop.Outlook.ContactItem item)
        {
            foreach (PhoneNumber pnumber in entry.Phonenumbers)
            {
                if (pnumber.Primary)
                {
                    item.PrimaryTelephoneNumber = pnumber.Value;
                }
                else if (pnumber.Rel == ContactsRelationships.IsHome)
                {
                    item.HomeTelephoneNumber = pnumber.Value;
                }
                else if (pnumber.Rel == ContactsRelationships.IsWork)
                {

                    item.BusinessTelephoneNumber = pnumber.Value;
                }
                else if (pnumber.Rel == ContactsRelationships.IsMobile)
                {
                    item.MobileTelephoneNumber = pnumber.Value;
                }
            }
         }

        public static void GContact2OlContact(Contact entry, Microsoft.Office.Interop.Outlook.ContactItem item)
        {
            item.FirstName = entry.Name.GivenName;
            item.LastName = entry.Name.FamilyName;
            // This must run before convertEmails: with no client, the fallback marks the chosen
            // e-mail Primary on the entry, which keeps convertEmails from copying it into Email2
            // as well.
            EMail pemail = getPrimaryEmail(entry, null);
            if (pemail != null)
            {
                item.Email1Address = pemail.Address;
            }
            convertEmails(entry, item);
            convertPhones(entry, item);
            convertAddresses(entry, item);
        }

        /// <summary>
        /// Returns the entry's PrimaryEmail when it has a non-empty address. Otherwise it takes the
        /// first e-mail with a non-empty address and sets its Primary flag on the local entry. With
        /// a client, it returns that e-mail only if updateContact succeeds and null if it fails,
        /// and the flag stays set either way. It returns null when no e-mail has an address.
        /// </summary>
        public static EMail getPrimaryEmail(Contact entry, GContactClient gclient)
        {

            if (entry.PrimaryEmail != null && entry.PrimaryEmail.Address.Length > 0)
            {
                return entry.PrimaryEmail;
            }
            else
            {
                foreach (EMail e in entry.Emails)
                {
                    if (e.Address != null && e.Address.Length > 0)
                    {
                        e.Primary = true;
                        if (gclient == null)
                        {
                            return e;
                        }
                        if (gclient.updateContact(entry))
                        {
                            return e;
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
            }
            return null;
        }
    }
}
