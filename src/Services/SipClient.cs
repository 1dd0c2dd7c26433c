using CallCenter.Shared.DTOs;

namespace CallCenter.Windows.Services;

/// <summary>
/// One SIP line of the agent: its flow to the server, its registration and its client
/// transactions (digest authentication on 401/407, retransmission over UDP, ACK of a failed
/// INVITE). Requests from the server go to the handler given at connect.
/// </summary>
internal sealed class SipClient : IAsyncDisposable
{
    private static readonly TimeSpan TransactionTimeout = TimeSpan.FromSeconds(32);

    private readonly SipConnectionInfoDto _info;
    private readonly Func<SipClient, SipMessage, Task> _onRequest;
    private readonly Dictionary<string, Transaction> _transactions = new();
    private readonly string _registerCallId = SipMessage.NewTag() + "@callcenter";
    private readonly CancellationTokenSource _refreshStop = new();
    private SipTransport _transport = null!;
    private int _registerCSeq;

    private sealed record Transaction(SipMessage Request, TaskCompletionSource<SipMessage> Final, Func<SipMessage, Task>? OnProvisional)
    {
        public bool Responded { get; set; }
    }

    private SipClient(SipConnectionInfoDto info, Func<SipClient, SipMessage, Task> onRequest)
    {
        _info = info;
        _onRequest = onRequest;
    }

    public static async Task<SipClient> ConnectAsync(SipConnectionInfoDto info, string? stunServer, string? trustedCertificate,
        Func<SipClient, SipMessage, Task> onRequest)
    {
        var client = new SipClient(info, onRequest);
        client._transport = await SipTransport.ConnectAsync(info, stunServer, trustedCertificate, client.OnMessageAsync);
        return client;
    }

    public string Domain => string.IsNullOrEmpty(_info.Domain) ? _info.Server : _info.Domain;

    /// <summary>The line's address of record, e.g. "sip:1001@domain".</summary>
    public string AddressOfRecord => $"sip:{_info.AuthUsername}@{Domain}";

    /// <summary>The From value of this line's requests, without tag.</summary>
    public string FromHeader => string.IsNullOrEmpty(_info.DisplayName)
        ? $"<{AddressOfRecord}>"
        : $"\"{_info.DisplayName}\" <{AddressOfRecord}>";

    public string Contact =>
        $"<sip:{_info.AuthUsername}@{_transport.LocalEndPoint};transport={_transport.Name.ToLowerInvariant()}>";

    /// <summary>The address the SIP socket is bound to, for the calls' RTP sockets.</summary>
    public System.Net.IPAddress BindAddress => _transport.BoundAddress;

    /// <summary>A request URI on the server's domain for a number or a full SIP URI.</summary>
    public string UriFor(string target) =>
        target.StartsWith("sip:", StringComparison.OrdinalIgnoreCase) ? target : $"sip:{target}@{Domain}";

    /// <summary>REGISTERs this line for expires seconds (0 removes the binding); returns the final response.</summary>
    public Task<SipMessage> RegisterAsync(int expires)
    {
        var request = SipMessage.Request("REGISTER", $"sip:{Domain}");
        request["From"] = FromHeader + ";tag=" + SipMessage.NewTag();
        request["To"] = $"<{AddressOfRecord}>";
        request["Call-ID"] = _registerCallId;
        request["CSeq"] = $"{Interlocked.Increment(ref _registerCSeq)} REGISTER";
        request["Contact"] = Contact;
        request["Expires"] = expires.ToString();
        return SendRequestAsync(request);
    }

    /// <summary>Registers again before each expiry until disposed; reports a failed refresh.</summary>
    public void StartRefresh(SipMessage registered, Func<string, Task> onFailure)
    {
        var expires = int.TryParse(SipMessage.Param(registered["Contact"], "expires") ?? registered["Expires"], out var e) ? e : _info.ExpirySeconds;
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    await Task.Delay(TimeSpan.FromSeconds(Math.Max(expires * 0.8, 1)), _refreshStop.Token);
                    var response = await RegisterAsync(_info.ExpirySeconds);
                    if (response.StatusCode != 200)
                    {
                        await onFailure(response.Status);
                        return;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    /// <summary>
    /// Sends a request as a new client transaction and returns its final response. A 401 or 407 is
    /// answered once with credentials (the request's CSeq goes up). No answer within 32 seconds
    /// gives a 408.
    /// </summary>
    public async Task<SipMessage> SendRequestAsync(SipMessage request, Func<SipMessage, Task>? onProvisional = null)
    {
        var response = await SendOnceAsync(request, onProvisional);
        if (response.StatusCode is 401 or 407 && !string.IsNullOrEmpty(_info.Password))
        {
            var challenge = response[response.StatusCode == 401 ? "WWW-Authenticate" : "Proxy-Authenticate"];
            if (challenge is not null)
            {
                request[response.StatusCode == 401 ? "Authorization" : "Proxy-Authorization"] =
                    SipDigest.Authorize(challenge, _info.AuthUsername, _info.Password, request.Method!, request.RequestUri!);
                request["CSeq"] = $"{request.CSeq + 1} {request.Method}";
                response = await SendOnceAsync(request, onProvisional);
            }
        }
        return response;
    }

    private async Task<SipMessage> SendOnceAsync(SipMessage request, Func<SipMessage, Task>? onProvisional)
    {
        var branch = request.Method == "CANCEL" ? SipMessage.Param(request["Via"], "branch")! : SipMessage.NewBranch();
        request["Via"] = $"SIP/2.0/{_transport.Name} {_transport.LocalEndPoint};branch={branch};rport";
        request["Max-Forwards"] ??= "70";
        var key = branch + request.Method;
        var transaction = new Transaction(request, new TaskCompletionSource<SipMessage>(TaskCreationOptions.RunContinuationsAsynchronously), onProvisional);
        lock (_transactions) _transactions[key] = transaction;
        try
        {
            await _transport.SendAsync(request);
            if (_transport.Name == "UDP") _ = RetransmitAsync(request, transaction);
            var timeout = Task.Delay(TransactionTimeout);
            while (await Task.WhenAny(transaction.Final.Task, timeout) == timeout)
            {
                // An INVITE that got a provisional answer waits for its final one as long as it rings.
                if (request.Method != "INVITE" || !transaction.Responded)
                    return request.CreateResponse(408, "Request Timeout");
                timeout = Task.Delay(TransactionTimeout);
            }
            var response = await transaction.Final.Task;
            if (request.Method == "INVITE" && response.StatusCode >= 300)
            {
                await _transport.SendAsync(request.CreateErrorAck(response));
            }
            return response;
        }
        finally
        {
            lock (_transactions) _transactions.Remove(key);
        }
    }

    /// <summary>Over UDP a request is sent again at 0.5, 1, 2, 4... seconds until anything answers it.</summary>
    private async Task RetransmitAsync(SipMessage request, Transaction transaction)
    {
        for (var interval = 500; interval <= 4000 && !transaction.Final.Task.IsCompleted; interval *= 2)
        {
            await Task.Delay(interval);
            if (transaction.Responded || transaction.Final.Task.IsCompleted) return;
            try { await _transport.SendAsync(request); }
            catch (ObjectDisposedException) { return; }
        }
    }

    /// <summary>Sends a response or an ACK, which are no client transactions.</summary>
    public Task SendAsync(SipMessage message)
    {
        if (message.IsRequest) message["Via"] = $"SIP/2.0/{_transport.Name} {_transport.LocalEndPoint};branch={SipMessage.NewBranch()};rport";
        return _transport.SendAsync(message);
    }

    private async Task OnMessageAsync(SipMessage message)
    {
        if (message.IsRequest)
        {
            await _onRequest(this, message);
            return;
        }

        Transaction? transaction;
        lock (_transactions)
            _transactions.TryGetValue(SipMessage.Param(message["Via"], "branch") + message.CSeqMethod, out transaction);
        if (transaction is null) return;
        transaction.Responded = true;
        if (message.StatusCode < 200)
        {
            if (transaction.OnProvisional is not null) await transaction.OnProvisional(message);
        }
        else
        {
            transaction.Final.TrySetResult(message);
        }
    }

    public async ValueTask DisposeAsync()
    {
        _refreshStop.Cancel();
        await _transport.DisposeAsync();
        lock (_transactions)
            foreach (var transaction in _transactions.Values)
                transaction.Final.TrySetResult(transaction.Request.CreateResponse(503, "Service Unavailable"));
    }
}
