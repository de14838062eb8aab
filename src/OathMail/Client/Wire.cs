/*
 * Request and reply types for the service calls; DataContractJsonSerializer maps each [DataMember]
 * to a JSON member of the same name. Every operation sends one OMRequest and fills only the fields
 * it uses. Every reply derives from OMResponse, so its error code and text can be checked the same
 * way before the operation's own members are read.
 */
using System;
using System.Runtime.Serialization;

// The messages between OMPClient and the OathMail service: JSON (DataContractJsonSerializer) over
// HTTP POST to ServerUrl + operation name. This file is compiled into the service stand-in too.
namespace OathMail.Client
{
    /// <summary>
    /// DataContractJsonSerializer writes enums as their numeric values, so reordering or inserting
    /// members changes what the other side reads. NoError is 0, which is the value of an Error that
    /// was never set.
    /// </summary>
    public enum VerifyKeyResponseError
    {
        NoError,
        OutOfInvites,
        FormatError,
        NotRegistered,
        AccessDenied,
        ServerUnavailable
    }

    /// <summary>
    /// Like the other enums here, this is sent as a number, so the order of the members fixes each
    /// wire value.
    /// </summary>
    public enum SenderRatingEnum
    {
        Trusted,
        Untrusted,
        NEUTRAL,
        UNKNOWN
    }

    public enum AuthenticateSenderEnum
    {
        NoAction,
        Move2Spam
    }

    /// <summary>One request shape for every operation; each uses the fields it needs.</summary>
    [DataContract]
    public class OMRequest
    {
        [DataMember] public string Email;
        [DataMember] public string AccessToken;
        [DataMember] public string AccessSecret;
        [DataMember] public string Sender;
        [DataMember] public string Recipient;
        [DataMember] public string User;
        [DataMember] public string AuthKey;
        [DataMember] public string TrackingId;
        [DataMember] public string Timestamp;
        [DataMember] public string Subject;
        [DataMember] public string Ip;
        [DataMember] public string MessageId;
        [DataMember] public string Platform;
        [DataMember] public bool MoreQueued;
    }

    [DataContract]
    public class OMResponse
    {
        [DataMember] public VerifyKeyResponseError Error { get; set; }
        [DataMember] public string ErrorText { get; set; }
    }

    [DataContract]
    public class VerifyKeyResponse : OMResponse
    {
        /// <summary>
        /// DataContractJsonSerializer creates instances without running constructors, so these
        /// defaults hold only for objects made with new.
        /// </summary>
        public VerifyKeyResponse()
        {
            SenderRating = SenderRatingEnum.UNKNOWN;
            Country = "xx";
        }

        [DataMember] public bool Authenticated { get; set; }
        [DataMember] public bool Trusted { get; set; }
        [DataMember] public SenderRatingEnum SenderRating { get; set; }
        [DataMember] public string Country { get; set; }

        /// <summary>
        /// Gives only the rating name, for example "NEUTRAL", and leaves out Authenticated, Trusted
        /// and Country.
        /// </summary>
        public override string ToString()
        {
            return SenderRating.ToString();
        }
    }

    [DataContract]
    public class GetInviteResponse : OMResponse
    {
        [DataMember] public string InviteText { get; set; }
        [DataMember] public int Remaining { get; set; }
    }

    [DataContract]
    public class BlackListSenderResponse : OMResponse { }

    [DataContract]
    public class WhiteListSenderResponse : OMResponse { }

    /// <summary>Auth keys, notice texts and keys.</summary>
    [DataContract]
    public class TextResponse : OMResponse
    {
        [DataMember] public string Text { get; set; }
    }

    [DataContract]
    public class ClientInfoResponse : OMResponse
    {
        [DataMember] public string LatestVersion { get; set; }
        /// <summary>Download address without scheme.</summary>
        [DataMember] public string Url { get; set; }

        public bool IsNewer(string currentVersion)
        {
            Version latest, current;
            return Parse(LatestVersion, out latest) && Parse(currentVersion, out current) && latest > current;
        }

        private static bool Parse(string s, out Version v)
        {
            if (!Version.TryParse((s ?? "").Trim(), out v)) return false;
            v = new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
            return true;
        }
    }
}

namespace OathMail.Client.Storage
{
    [DataContract]
    public class MessageRecipientResponse : OathMail.Client.OMResponse { }
}
