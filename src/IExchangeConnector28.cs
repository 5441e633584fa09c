/*
 * Declares the COM dispatch interface and the two structs that COM callers fill in and pass by
 * reference to ExchangeConnector28. Strings marshal as BSTRs and lists as SAFEARRAYs of strings,
 * and each method has a fixed DispId for late-bound callers.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Exchange.WebServices.Data;


namespace ExchangeConnector28
{
    [ComVisible(true),
     Guid("DF491AE8-644E-4A2D-A83E-4C36991BD18D"),
     InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]

    public interface IExchangeConnector28
    {

        /// <summary>
        /// Late-bound clients call methods by DispId, so renumbering or reusing one breaks existing
        /// callers even when the names stay the same.
        /// </summary>
        [DispId(1)]
        [Description("Pass the email address and password, to retrieve the exchange server's service end point.")]
        string GetExchangeServiceEndPoint(
            string epusername,
            string eppassword);
            
        [DispId(2)]
        [Description("Pass the email struct byref to send the email, with copy in Sent folder.")]
        void SendEmail(ref tExchangeConnectorEmail myEmail); 

        /// <summary>
        /// Reflects only the most recent call on this instance, since each operation resets it to
        /// "OK" first.
        /// </summary>
        [DispId(3)]
        [Description("Returns 'OK' or error message.")]
        string SentStatus();

        /// <summary>
        /// Returns the same status text that SentStatus gives after it.
        /// </summary>
        [DispId(4)]
        [Description("Pass the meeting struct byref to send a meeting request.")]
        string CreateMeeting(ref tExchangeConnectorMeeting myMeeting);

        [DispId(5)]
        [Description("Pass the email struct byref to send the email, without placing a copy in sent (no trace).")]
        void SendEmailNoCopyToSent(ref tExchangeConnectorEmail myEmail);

        [DispId(6)]
        [Description("Pass the email struct byref to be saved in Drafts folder only.")]
        void SaveEmailToDrafts(ref tExchangeConnectorEmail myEmail);


    }

    /// <summary>
    /// LayoutKind.Sequential fixes the marshaled layout, so adding, removing or reordering fields
    /// changes what existing COM callers must pass.
    /// </summary>
    [ComVisible(true),
     Guid("970F5EDB-8943-49D9-A7E4-5A94250FF254"),
     StructLayout(LayoutKind.Sequential,
     CharSet = System.Runtime.InteropServices.CharSet.Unicode)]

    public struct tExchangeConnectorEmail
    {
        [MarshalAs(UnmanagedType.BStr)]
        public string username;
        [MarshalAs(UnmanagedType.BStr)]
        public string password;
        /// <summary>
        /// An empty value or the Exchange Online EWS URL selects OAuth with impersonation; any
        /// other value is used as the EWS URL with these credentials.
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string serviceEndpoint;
        [MarshalAs(UnmanagedType.BStr)]
        public string replyTo;
        /// <summary>
        /// Any of the three recipient arrays may be null, and is then skipped.
        /// </summary>
        [MarshalAs(UnmanagedType.SafeArray)]
        public string[] recipients;
        [MarshalAs(UnmanagedType.SafeArray)]
        public string[] recipientsCC;
        [MarshalAs(UnmanagedType.SafeArray)]
        public string[] recipientsBCC;
        [MarshalAs(UnmanagedType.BStr)]
        public string subject;
        [MarshalAs(UnmanagedType.BStr)]
        public string body;
        /// <summary>
        /// Local file paths read when the message is built; each file gets a three-digit ContentId
        /// in order.
        /// </summary>
        [MarshalAs(UnmanagedType.SafeArray)]
        public string[] attachmentFiles;
    }

    [ComVisible(true),
     Guid("A6758838-4971-46B5-A181-3359A5F7E4F2"),
     StructLayout(LayoutKind.Sequential,
     CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public struct tExchangeConnectorMeeting
    {
        [MarshalAs(UnmanagedType.BStr)]
        public string username;
        [MarshalAs(UnmanagedType.BStr)]
        public string password;
        [MarshalAs(UnmanagedType.BStr)]
        public string serviceEndpoint;
        [MarshalAs(UnmanagedType.SafeArray)]
        public string[] requiredAttendees;
        [MarshalAs(UnmanagedType.SafeArray)]
        public string[] optionalAttendees;
        [MarshalAs(UnmanagedType.BStr)]
        public string subject;
        [MarshalAs(UnmanagedType.BStr)]
        public string location;
        /// <summary>
        /// The start and end parts are combined into DateTime values, and the hours and minutes are
        /// ignored when isAllDayEvent is set.
        /// </summary>
        [MarshalAs(UnmanagedType.I4)]
        public int startYear;
        [MarshalAs(UnmanagedType.I4)]
        public int startMonth;
        [MarshalAs(UnmanagedType.I4)]
        public int startDay;
        [MarshalAs(UnmanagedType.I4)]
        public int startHour;
        [MarshalAs(UnmanagedType.I4)]
        public int startMinute;
        [MarshalAs(UnmanagedType.I4)]
        public int endYear;
        [MarshalAs(UnmanagedType.I4)]
        public int endMonth;
        [MarshalAs(UnmanagedType.I4)]
        public int endDay;
        [MarshalAs(UnmanagedType.I4)]
        public int endHour;
        [MarshalAs(UnmanagedType.I4)]
        public int endMinute;
        [MarshalAs(UnmanagedType.BStr)]
        public string body;
        [MarshalAs(UnmanagedType.SafeArray)]
        public string[] attachmentFiles;
        /// <summary>
        /// Marshaled as a 4-byte Win32 BOOL, where any nonzero value is true.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool isAllDayEvent;
    }
}
