/*
 * Builds text for outgoing mails: plain share and invite bodies, each addressed to a recipient and
 * signed by the sender. It also builds a conference-call block. Its dial-in number and passcode
 * come from the catalog's properties, but ConfInfo's defaults are used instead when
 * use_lorrano_conf is set or either stored value is missing or empty.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.Office.Interop.Outlook;

using LorraNo;
using LorraNo.Common;
using LorraNo.Helpers;
using LorraNo.Catalog;

namespace LorraNo.Shared
{
    public class ConfInfo
    {
        /// <summary>
        /// These defaults are placeholder text; they are what formatConferenceInfo falls back to.
        /// </summary>
        public String dialNumber = "##Add your conference dialin number here##";
        public String passCode = "##Add your conference participant passcode here##";

        public Boolean invalid()
        {
            // A field counts as missing only when it is null or empty, so whitespace-only text
            // still passes.
            return dialNumber == null || passCode == null || dialNumber.Length == 0 || passCode.Length == 0;
        }
    }

    class MailGenerator
    {
        public const String INVITATION_SUBJECT = "Request to share calendar availability via LorraNo";
        /// <summary>
        /// {0} takes the sharer's name; SHARE_TO_SUBJECT_TAIL is the same wording without it.
        /// </summary>
        public const String SHARE_TO_SUBJECT = "Good news - {0} is sharing availability with you via LorraNo";
        public const String SHARE_TO_SUBJECT_TAIL = "is sharing availability with you via LorraNo";
        public const String NEW_LINE = "\r\n";
        /// <summary>
        /// {0} receives the dial-in number and {1} the passcode, with lines separated by CRLF like
        /// NEW_LINE.
        /// </summary>
        public const String CONF_INFO =
            "\r\n\r\n**********************************************************\r\nFollow these steps to join the conference:\r\n1. At the specified time, dial {0}.\r\n2. When prompted, enter your Participant Code {1}, then press #.\r\n\r\nConference call scheduled by LorraNo, www.lorrano.example\r\n**********************************************************";
        public static String formatShareMailBody(String sender, String recipient)
        {
            // 200 is only the starting capacity and the builder grows as needed. A null recipient
            // or sender appends nothing, giving "Dear ," or an empty signature.
            var buffer = new System.Text.StringBuilder(200);
            buffer.Append("Dear ");
            buffer.Append(recipient);
            buffer.Append(",");
            buffer.Append(NEW_LINE);
            buffer.Append(NEW_LINE);
            buffer.Append("I have shared my Google Calendar availability with you via LorraNo.");
            buffer.Append(NEW_LINE);
            buffer.Append(NEW_LINE);
            buffer.Append("LorraNo lets you share your availability and search your emails easily. \r\n\r\n" +
                    "If you have not installed LorraNo, ");
            buffer.Append("get started at www.lorrano.example.");
            buffer.Append(NEW_LINE);
            buffer.Append(NEW_LINE);
            buffer.Append("Thanks.");
            buffer.Append(NEW_LINE);
            buffer.Append(NEW_LINE);
            buffer.Append(sender);

            return buffer.ToString();
        }
        public static String formatInviteMailBody(String sender, String recipient)
        {
            var buffer = new System.Text.StringBuilder(200);
            buffer.Append("Dear ");
            buffer.Append(recipient);
            buffer.Append(",");
            buffer.Append(NEW_LINE);
            buffer.Append(NEW_LINE);
            buffer.Append("I'd like to invite you to share your calendar availability via LorraNo.");
            buffer.Append(NEW_LINE);
            buffer.Append(NEW_LINE);
            buffer.Append("LorraNo lets you share your availability and search your emails easily. \r\n\r\n" +
                    "If you have not installed LorraNo, ");
            buffer.Append("Get started at www.lorrano.example.");
            buffer.Append(NEW_LINE);
            buffer.Append(NEW_LINE);
            buffer.Append("Thanks.");
            buffer.Append(NEW_LINE);
            buffer.Append(NEW_LINE);
            buffer.Append(sender);

            return buffer.ToString();
        }

        /// <summary>
        /// Each call returns a fresh ConfInfo holding the placeholder defaults.
        /// </summary>
        public static ConfInfo getLorraNoConfInfo()
        {
            return new ConfInfo();
        }

        public static String formatConferenceInfo()
        {
            ConfInfo confInfo = new ConfInfo();

            bool use_lorrano_conf = false;
            // Both properties are read inside one catalog, which the using block disposes before
            // the text is formatted.
            using (DBCatalog catalog = CatalogFactory.catalog())
            {
                use_lorrano_conf = Property.getBoolPropertyNoLock(catalog, "use_lorrano_conf");
                if (!use_lorrano_conf)
                {
                    // Whatever these return, a null or empty value is caught by invalid() below.
                    confInfo.dialNumber = Property.getStringPropertyNoLock(catalog, "dialin_number");
                    confInfo.passCode = Property.getStringPropertyNoLock(catalog, "conf_passcode");
                }
            }

            // For example, if use_lorrano_conf is false and dialin_number is set but conf_passcode
            // is empty, invalid() is true. Both fields then revert to the defaults together,
            // rather than pairing one stored value with one default.
            if (use_lorrano_conf || confInfo.invalid())
            {
                confInfo = getLorraNoConfInfo();
            }

            return String.Format(CONF_INFO, confInfo.dialNumber , confInfo.passCode);
        }
    }
}
