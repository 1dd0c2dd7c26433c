using CallCenter.Windows.Models;

namespace CallCenter.Windows.Services;

/// <summary>One line of the SIP client: a call and its dialog (RFC 3261 section 12) with its media.</summary>
internal sealed class SipCall
{
    public SipCall(int lineIndex, bool isIncoming, SipMessage invite, string localHeader, string remoteHeader, RtpSession media)
    {
        LineIndex = lineIndex;
        IsIncoming = isIncoming;
        Invite = invite;
        LocalHeader = localHeader;
        RemoteHeader = remoteHeader;
        Media = media;
        RemoteParty = SipMessage.UserOf(SipMessage.UriOf(remoteHeader)) is { Length: > 0 } user ? user : SipMessage.UriOf(remoteHeader);
        RemoteTarget = isIncoming ? SipMessage.UriOf(invite["Contact"]) : invite.RequestUri!;
        LocalCSeq = isIncoming ? 0 : invite.CSeq;
    }

    public int LineIndex { get; }
    public bool IsIncoming { get; }
    public LineState State { get; set; }
    public string RemoteParty { get; }
    public string CallId => Invite.CallId;
    public string LocalTag { get; } = SipMessage.NewTag();
    public string? RemoteTag { get; set; }

    /// <summary>The INVITE that opened the call: sent (for CANCEL) or received (for its answers).</summary>
    public SipMessage Invite { get; }

    /// <summary>This side's From/To value without tag.</summary>
    public string LocalHeader { get; }

    /// <summary>The far side's From/To value without tag.</summary>
    public string RemoteHeader { get; }

    /// <summary>Where in-dialog requests go: the far end's Contact.</summary>
    public string RemoteTarget { get; set; }

    public int LocalCSeq { get; set; }
    public RtpSession Media { get; }

    /// <summary>This side's SRTP key of the running media, or null for plain RTP.</summary>
    public string? SendKey { get; set; }

    /// <summary>A 2xx answered the INVITE.</summary>
    public bool IsAnswered { get; set; }

    /// <summary>CANCEL was sent for the outgoing INVITE.</summary>
    public bool IsCancelled { get; set; }

    /// <summary>A request within this dialog.</summary>
    public SipMessage CreateRequest(string method, string contact)
    {
        var request = SipMessage.Request(method, RemoteTarget);
        request["From"] = $"{LocalHeader};tag={LocalTag}";
        request["To"] = RemoteTag is null ? RemoteHeader : $"{RemoteHeader};tag={RemoteTag}";
        request["Call-ID"] = CallId;
        request["CSeq"] = $"{++LocalCSeq} {method}";
        request["Contact"] = contact;
        return request;
    }

    /// <summary>A response to a request of this dialog, with this side's tag in To.</summary>
    public SipMessage CreateResponse(SipMessage request, int code, string reason, string contact)
    {
        var response = request.CreateResponse(code, reason);
        if (SipMessage.Param(response["To"], "tag") is null) response["To"] += ";tag=" + LocalTag;
        response["Contact"] = contact;
        return response;
    }

    public LineInfo ToLineInfo() => new() { Index = LineIndex, State = State, RemoteParty = RemoteParty };
}
