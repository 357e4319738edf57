/*
 * Strips read-receipt requests from interpersonal messages in two passes over the transport
 * pipeline. When a message is submitted, the agent looks for a request in the
 * Disposition-Notification-To address, then the Return-Receipt-To header, then the TNEF
 * properties, and records a hit as an X-RRR header on the root MIME part. When the same message is
 * categorized, that header is taken off again. If it was present and the single recipient passes
 * the filter set in the registry (all recipients, an in-corporation accepted domain, or Active
 * Directory group membership), the known receipt headers and the TNEF flag are removed and a fixed
 * tag is prefixed to the subject. The header is the only state passed between the two events; the
 * server kept by the constructor serves the domain check.
 */
using System;
using System.DirectoryServices;
using System.IO;
using System.Text;
using Microsoft.Exchange.Data;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Mime.Decoding;
using Microsoft.Exchange.Data.Common;
using Microsoft.Exchange.Data.ContentTypes;
using Microsoft.Exchange.Data.ContentTypes.Tnef;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Win32;

public class SRoutingAgent : RoutingAgent
{
    /// <summary>
    /// Kept for the accepted-domain lookup in the Internal filter mode; the submit handler does not
    /// use it.
    /// </summary>
    private SmtpServer server;

    public SRoutingAgent(SmtpServer server)
    {
        this.server = server;
        // The submit handler must see a message before the categorize handler does, since the
        // X-RRR marker it adds is what the categorize handler reads.
        base.OnSubmittedMessage += new SubmittedMessageEventHandler(this.SRoutingAgent_OnSubmittedMessage);
        base.OnCategorizedMessage += new CategorizedMessageEventHandler(this.SRoutingAgent_OnCategorizedMessage);
    }

    /// <summary>
    /// Decides whether the message asks for a read receipt and marks it. Each lookup sits in its
    /// own try, so a failure counts as not found and the next source is tried; non-interpersonal
    /// messages and items whose message cannot be read pass through untouched.
    /// </summary>
    private void SRoutingAgent_OnSubmittedMessage(SubmittedMessageEventSource source, QueuedMessageEventArgs e)
    {
        MailItem mailItem = null;
        try
        {
            mailItem = e.MailItem;
        }
        catch
        { };

        // An exception while reading the item or its message leaves the variable null, and the
        // handler then ends without changing anything.
        if (mailItem != null)
        {
            EmailMessage message = null;
            try
            {
                message = mailItem.Message;
            }
            catch
            { };

            if (message != null && message.IsInterpersonalMessage)
            {
                HeaderList headers = message.MimeDocument.RootPart.Headers;

                // Remove custom header if exists
                try
                {
                    // Any X-RRR already on the message is dropped first, so a header arriving with
                    // the message cannot trigger the categorize step; only a marker added below
                    // survives.
                    headers.RemoveAll("X-RRR");
                }
                catch
                { };

                // Have read receipt requested?
                // MAPI to MAPI, SMTP to MAPI and SMTP to SMTP
                bool READ_RECEIPT_FOUND = false;

                // Try to find SMTP A-D-R (MAPI to SMTP)
                string strDispositionTo = "";
                try
                {
                    // If the address or its SMTP form is missing, the chained call throws and the
                    // string stays empty, which means no request from this source.
                    strDispositionTo = message.DispositionNotificationTo.SmtpAddress.ToString();
                }
                catch
                { };

                // The three sources are tried in order and the first that yields a value wins; the
                // later ones are not read.
                if (strDispositionTo != "")
                {
                    READ_RECEIPT_FOUND = true;
                }
                else
                {
                    // Disposition-Notification-To not found in this message
                    // Try to find "Return-Receipt-To" header (SMTP to SMTP)
                    strDispositionTo = "";
                    try
                    {
                        // A missing header makes the chained call throw and keeps the empty
                        // string; a header whose trimmed value is blank also counts as absent.
                        strDispositionTo = headers.FindFirst("Return-Receipt-To").Value.Trim();
                    }
                    catch
                    { };

                    if (strDispositionTo != "")
                    {
                        READ_RECEIPT_FOUND = true;
                    }
                    else
                    {
                        // Try to find TNEF read receipt request (MAPI to SMTP / SMTP to SMTP)
                        MimePart tnefPart = null;
                        try
                        {
                            tnefPart = message.TnefPart;
                        }
                        catch
                        { };

                        // A message without a TNEF part has no third source, so the flag stays
                        // false.
                        if (tnefPart != null)
                        {
                            // The TNEF part is read only when neither header was found; a body
                            // that cannot be read counts as no request.
                            try
                            {
                                READ_RECEIPT_FOUND = FindReadReceiptTNEF(tnefPart);
                            }
                            catch
                            { };
                        }
                    }
                }

                // Insert custom header if required
                if (READ_RECEIPT_FOUND)
                {
                    // The value is fixed at "true"; the categorize handler only checks that the
                    // value is non-empty.
                    Header hdrRRR = Header.Create("X-RRR");
                    hdrRRR.Value = "true";
                    headers.AppendChild(hdrRRR);
                }
            }
        }
    }

    /// <summary>
    /// Acts only on messages the submit handler marked. It removes the marker and, for a single
    /// recipient that passes the configured filter, removes the receipt requests and tags the
    /// subject; unmarked messages are left unchanged.
    /// </summary>
    private void SRoutingAgent_OnCategorizedMessage(CategorizedMessageEventSource source, QueuedMessageEventArgs e)
    {
        MailItem mailItem = null;
        try
        {
            mailItem = e.MailItem;
        }
        catch
        { };

        if (mailItem != null)
        {
            EmailMessage message = null;
            try
            {
                message = mailItem.Message;
            }
            catch
            { };

            // Only interpersonal messages are processed, the same test the submit handler uses
            // before it adds the marker.
            if (message != null && message.IsInterpersonalMessage)
            {
                HeaderList headers = message.MimeDocument.RootPart.Headers;

                // Read custom header
                string X_RRR = "";
                try
                {
                    // An absent header throws inside the try and leaves X_RRR empty, so unmarked
                    // messages skip everything below.
                    X_RRR = headers.FindFirst("X-RRR").Value.Trim();
                }
                catch
                { };

                if (X_RRR != "")
                {
                    // Remove custom header
                    try
                    {
                        // The marker is removed before any filtering, so it is gone after this
                        // stage even when the message is not otherwise changed.
                        headers.RemoveAll("X-RRR");
                    }
                    catch
                    { };

                    // Is only one recipient etc.?
                    int recCount = mailItem.Recipients.Count;
                    // Messages with zero or several recipients keep their receipt requests.
                    if (recCount == 1)
                    {
                        // Get mode
                        // mode -> All / Internal / Group members -> GroupDN
                        string sMode = "Group members";
                        string[] sVals;
                        try
                        {
                            // "\n" is the separator ReadReg places between multi-string entries;
                            // only the first entry is used as the mode.
                            sVals = ReadReg("Mode").Split("\n".ToCharArray());
                            // When the registry value is missing, ReadReg returns "", so sVals[0]
                            // is "" and the final else branch handles it just as Group members;
                            // the initial default only holds if ReadReg throws.
                            sMode = sVals[0];
                        }
                        catch
                        { };

                        // Filter according to mode
                        bool bFilterOk = false;
                        // Mode names are compared ignoring case, so "all" or "INTERNAL" also
                        // match; any other text, including an empty one, selects group filtering.
                        if (sMode.Equals("All", StringComparison.CurrentCultureIgnoreCase))
                        {
                            // For all
                            bFilterOk = true;
                        }
                        else if (sMode.Equals("Internal", StringComparison.CurrentCultureIgnoreCase))
                        {
                            // = Internal
                            // Only if recipient's domain is in the corporation
                            bool bSendDomainInCorporation = false;
                            try
                            {
                                // Uses the domain part of the one recipient's address; any
                                // exception from the lookup leaves the flag false, so the message
                                // is not changed.
                                bSendDomainInCorporation = server.AcceptedDomains.Find(mailItem.Recipients[0].Address.DomainPart).IsInCorporation;
                            }
                            catch
                            { };

                            if (bSendDomainInCorporation)
                            {
                                bFilterOk = true;
                            }
                        }
                        else
                        {
                            // Group members
                            // Active Directory MemberOf & DN
                            string sGroupDNs = "";
                            try
                            {
                                // GroupDN holds one or more distinguished names, joined with "\n"
                                // by ReadReg and split back into an array below.
                                sGroupDNs = ReadReg("GroupDN");
                            }
                            catch
                            { };

                            string sMail = "";
                            try
                            {
                                sMail = mailItem.Recipients[0].Address.ToString();
                            }
                            catch
                            { };

                            // Without configured groups or a readable recipient address the filter
                            // fails, so nothing is removed.
                            if (sGroupDNs != "" && sMail != "")
                            {
                                string[] arrGDNs = sGroupDNs.Split("\n".ToCharArray());
                                try
                                {
                                    // A directory error counts as not a member.
                                    bFilterOk = MemberOfGroupsAddr(sMail, arrGDNs);
                                }
                                catch
                                { };
                            }
                        }

                        // If filtering is Ok, then place in new subject + delete read receipt headers
                        if (bFilterOk)
                        {
                            // Find possible SMTP A-D-R (MAPI to SMTP)
                            string strDispositionTo = "";
                            try
                            {
                                // Read before anything is removed, because the property is cleared
                                // below only when this value is non-empty.
                                strDispositionTo = message.DispositionNotificationTo.SmtpAddress.ToString();
                            }
                            catch
                            { };

                            // Find possible "Receipt-Requested-To"
                            AddressHeader ahReceiptRequestedTo = null;
                            try
                            {
                                // FindFirst returns one header per name, so at most one header of
                                // each name is removed; a header that fails the cast to
                                // AddressHeader leaves the variable null and stays on the message.
                                ahReceiptRequestedTo = (AddressHeader)headers.FindFirst("Receipt-Requested-To");
                            }
                            catch
                            { };

                            // Find possible "Return-Receipt-To"
                            AddressHeader ahReturnReceiptTo = null;
                            try
                            {
                                ahReturnReceiptTo = (AddressHeader)headers.FindFirst("Return-Receipt-To");
                            }
                            catch
                            { };

                            // Find possible "Disposition-Notification-To"
                            AddressHeader ahDispositionTo = null;
                            try
                            {
                                ahDispositionTo = (AddressHeader)headers.FindFirst("Disposition-Notification-To");
                            }
                            catch
                            { };

                            // Find possible "X-Confirm-Reading-To"
                            AddressHeader ahConfirmReadingTo = null;
                            try
                            {
                                ahConfirmReadingTo = (AddressHeader)headers.FindFirst("X-Confirm-Reading-To");
                            }
                            catch
                            { };

                            // Find possible TNEF part in MIME document (MAPI to SMTP / SMTP to SMTP)
                            MimePart tnefPart = null;
                            try
                            {
                                tnefPart = message.TnefPart;
                            }
                            catch
                            { };

                            // Delete TNEF read receipt request
                            if (tnefPart != null)
                            {
                                try
                                {
                                    // The TNEF flag is cleared before the MIME headers; a failure
                                    // while rewriting is swallowed and the header removals still
                                    // run.
                                    RemoveReadReceiptTNEF(tnefPart);
                                }
                                catch
                                { };
                            }

                            // Remove "MAPI to SMTP" A-D-R
                            if (strDispositionTo != "")
                            {
                                try
                                {
                                    // Clearing the property drops the SMTP address request found
                                    // by the first lookup above.
                                    message.DispositionNotificationTo = null;
                                }
                                catch
                                { };
                            }

                            // Remove "Receipt-Requested-To"
                            if (ahReceiptRequestedTo != null)
                            {
                                try
                                {
                                    headers.RemoveChild(ahReceiptRequestedTo);
                                }
                                catch
                                { };
                            }

                            // Remove "Return-Receipt-To"
                            if (ahReturnReceiptTo != null)
                            {
                                try
                                {
                                    headers.RemoveChild(ahReturnReceiptTo);
                                }
                                catch
                                { };
                            }

                            // Remove "Disposition-Notification-To"
                            if (ahDispositionTo != null)
                            {
                                try
                                {
                                    headers.RemoveChild(ahDispositionTo);
                                }
                                catch
                                { };
                            }

                            // Remove "X-Confirm-Reading-To"
                            if (ahConfirmReadingTo != null)
                            {
                                try
                                {
                                    headers.RemoveChild(ahConfirmReadingTo);
                                }
                                catch
                                { };
                            }

                            // Add new subject
                            message.Subject = "[RRR 2007 DEMO]" + message.Subject;
                        }
                        // END - If filtering is Ok
                    }
                    // END - Is only one recipient etc.?
                }
                // END - Read custom header
            }
        }
    }

    /// <summary>
    /// Only the first MapiProperties attribute is examined, and the loop stops after it whether or
    /// not the property was seen; the property counts as a request only when it is true.
    /// </summary>
    private bool FindReadReceiptTNEF(MimePart tnefPart)
    {
        // Also stays false when reading the properties throws, since that catch ends the property
        // loop and the attribute loop still breaks.
        bool READ_RECEIPT_FOUND = false;

        // Instantiate the TNEF reader; both are closed however reading ends, and a throw goes on
        // to the caller.
        using (Stream tnefContentStream = tnefPart.GetContentReadStream())
        using (TnefReader tnefReader = new TnefReader(tnefContentStream))
        {
            // Parse the body properties
            while (tnefReader.ReadNextAttribute())
            {
                if (tnefReader.AttributeTag == TnefAttributeTag.MapiProperties)
                {
                    try
                    {
                        // Examine each property
                        TnefPropertyReader propertyReader = tnefReader.PropertyReader;
                        while (propertyReader.ReadNextProperty())
                        {
                            // Read receipt requested?
                            if (propertyReader.PropertyTag == TnefPropertyTag.ReadReceiptRequested)
                            {
                                READ_RECEIPT_FOUND = propertyReader.ReadValueAsBool();
                                // Stops at the first match; the break after the catch then ends
                                // attribute reading as well.
                                break;
                            }
                        }
                    }
                    catch
                    { };

                    break;
                }
            }
        }

        return READ_RECEIPT_FOUND;
    }

    /// <summary>
    /// Rewrites the part's TNEF content attribute by attribute, copying everything except the
    /// read-receipt property and then writing that property as false. A failure opening the reader
    /// or writer is swallowed and the method ends without rewriting.
    /// </summary>
    private void RemoveReadReceiptTNEF(MimePart tnefPart)
    {
        // Create TNEF reader & writer
        TnefReader tnefReader = null;
        try
        {
            tnefReader = new TnefReader(tnefPart.GetContentReadStream());
        }
        catch
        { };

        if (tnefReader != null)
        {
            TnefWriter tnefWriter = null;
            try
            {
                // The writer writes into the part's own content with the part's transfer encoding
                // and the reader's attachment key, so the new content is encoded as the old one
                // was; it is given code page 0 and the NoStandardAttributes flag.
                tnefWriter =
                    new TnefWriter(
                    tnefPart.GetContentWriteStream(
                    tnefPart.ContentTransferEncoding),
                    tnefReader.AttachmentKey,
                    0,
                    TnefWriterFlags.NoStandardAttributes);
            }
            catch
            { };

            try
            {
                if (tnefWriter != null)
                {
                    // Parse attributes
                    while (tnefReader.ReadNextAttribute())
                    {
                        // Each MapiProperties attribute is written back at message level, whatever
                        // level it was read at.
                        if (tnefReader.AttributeTag == TnefAttributeTag.MapiProperties)
                        {
                            // Write out message properties without read receipt request; a
                            // failure ends the copy before the writer is closed, so the part keeps
                            // its content.
                            tnefWriter.StartAttribute(TnefAttributeTag.MapiProperties, TnefAttributeLevel.Message);
                            TnefPropertyReader propertyReader = tnefReader.PropertyReader;
                            while (propertyReader.ReadNextProperty())
                            {
                                // The source's flag is not copied, so the false value below is
                                // the only one.
                                if (propertyReader.PropertyTag != TnefPropertyTag.ReadReceiptRequested)
                                {
                                    tnefWriter.WriteProperty(propertyReader);
                                }
                            }
                            // Written after the copied properties, once for each MapiProperties
                            // attribute.
                            tnefWriter.WriteProperty(TnefPropertyTag.ReadReceiptRequested, false);
                        }
                        else
                        {
                            // Write out attribute
                            tnefWriter.WriteAttribute(tnefReader);
                        }
                    }

                    // Close TNEF writer
                    tnefWriter.Close();
                }
            }
            finally
            {
                // Close TNEF reader
                tnefReader.Close();
            }
        }
    }

    /// <summary>
    /// Finds the directory object holding the address in the global catalog and returns true when
    /// any of its MemberOf values equals one of the given DNs. It returns false when no object
    /// matches or none of its groups are listed.
    /// </summary>
    private bool MemberOfGroupsAddr(string email, string[] sDGDNs)
    {
        bool bRet = false;

        // Get global catalog host name; each entry and the searcher are disposed however the
        // lookup ends, and a throw goes on to the caller.
        using (DirectoryEntry entryRootDSE = new DirectoryEntry("GC://rootdse"))
        {
            // The root DSE's dnshostname names a global catalog server, and the search then binds
            // to that host so it covers the whole forest.
            string strGCHostName = entryRootDSE.Invoke("GET", new object[] { "dnshostname" }).ToString();
            string strADpath = @"GC://" + strGCHostName;

            using (DirectoryEntry entrySearchRoot = new DirectoryEntry(strADpath))
            {
                using (DirectorySearcher dsSearch = new DirectorySearcher(entrySearchRoot))
                {
                    dsSearch.Filter = "(proxyAddresses=*smtp:" + EscapeLdapFilter(email) + ")";
                    SearchResult result = dsSearch.FindOne();
                    if (result != null)
                    {
                        using (DirectoryEntry deObj = result.GetDirectoryEntry())
                        {
                            foreach (string strDG in deObj.Properties["MemberOf"])
                            {
                                foreach (string strDGDN in sDGDNs)
                                {
                                    // Whole-DN comparison ignoring case: "CN=Staff,DC=x" matches
                                    // "cn=staff,dc=x" but not a longer DN that merely starts with
                                    // it.
                                    if (string.Compare(strDG, strDGDN, true) == 0)
                                    {
                                        bRet = true;
                                        break;
                                    }
                                }

                                // Ends the outer loop too once a match is found.
                                if (bRet)
                                {
                                    break;
                                }
                            }

                            deObj.Close();
                        }
                    }
                }
            }
        }

        return bRet;
    }

    private bool MemberOfGroups(string email, string[] sDGs)
    {
        bool bRet = false;

        // Get global catalog host name
        DirectoryEntry entryRootDSE = new DirectoryEntry("GC://rootdse");
        if (entryRootDSE != null)
        {
            string strGCHostName = entryRootDSE.Invoke("GET", new object[] { "dnshostname" }).ToString();
            string strADpath = @"GC://" + strGCHostName;

            DirectoryEntry entrySearchRoot = new DirectoryEntry(strADpath);
            if (entrySearchRoot != null)
            {
                DirectorySearcher dsSearch = new DirectorySearcher(entrySearchRoot);
                if (dsSearch != null)
                {
                    dsSearch.Filter = "(|(mail=" + EscapeLdapFilter(email) + ")(targetAddress=SMTP:" + EscapeLdapFilter(email) + "))";
                    SearchResult result = dsSearch.FindOne();
                    if (result != null)
                    {
                        DirectoryEntry deObj = result.GetDirectoryEntry();
                        if (deObj != null)
                        {
                            foreach (string strDG in deObj.Properties["MemberOf"])
                            {
                                foreach (string strGIn in sDGs)
                                {
                                    if (strDG.StartsWith("CN=" + strGIn, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        bRet = true;
                                        break;
                                    }
                                }

                                if (bRet)
                                {
                                    break;
                                }
                            }

                            deObj.Close();
                        }
                    }

                    dsSearch.Dispose();
                }

                entrySearchRoot.Dispose();
            }

            entryRootDSE.Dispose();
        }

        return bRet;
    }

    /// <summary>
    /// Escapes the characters that carry meaning in an LDAP search filter as a backslash and two
    /// hex digits, so an address cannot change the filter's structure; "a*(b)" becomes
    /// "a\2a\28b\29". Null is returned as null, which string concatenation then treats as empty.
    /// </summary>
    private static string EscapeLdapFilter(string value)
    {
        if (value == null)
        {
            return value;
        }

        StringBuilder sb = new StringBuilder();
        foreach (char ch in value)
        {
            switch (ch)
            {
                // Every character is handled in one pass over the input, so escapes added for
                // later characters are never escaped again.
                case '\\': sb.Append("\\5c"); break;
                case '*': sb.Append("\\2a"); break;
                case '(': sb.Append("\\28"); break;
                case ')': sb.Append("\\29"); break;
                case '\0': sb.Append("\\00"); break;
                default: sb.Append(ch); break;
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Reads a multi-string value, with the name upper-cased, under HKLM\SOFTWARE\GarnoVo\RRR and
    /// joins its entries with "\n"; a missing key, missing value or wrong type yields "".
    /// </summary>
    private string ReadReg(string valueName)
    {
        // Opened read-only; a missing key returns "" before the try, so there is nothing to close.
        RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\GarnoVo\RRR");
        if (rk == null)
        {
            return "";
        }

        try
        {
            // The name is upper-cased, so "Mode" reads the value MODE. A missing value gives null,
            // which throws in the loop, and a value that is not a multi-string fails the cast;
            // both fall to the catch.
            string[] Dvs = (string[])rk.GetValue(valueName.ToUpper());
            string vl = "";
            int vc = 0;

            foreach (string str in Dvs)
            {
                vl = vl + str;
                // GetUpperBound(0) is the last index, so separators go between entries only:
                // ["A","B","C"] gives "A\nB\nC", and an empty array gives "".
                if (vc < Dvs.GetUpperBound(0))
                {
                    vl = vl + "\n";
                }
                vc++;
            }

            return vl;
        }
        catch
        {
            return "";
        }
        finally
        {
            // Runs after either return, so the key is closed on success and on failure.
            rk.Close();
        }
    }
}
