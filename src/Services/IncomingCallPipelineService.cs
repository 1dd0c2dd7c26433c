using System.Net.Http.Json;
using CallCenter.Shared.DTOs;

namespace CallCenter.Windows.Services;

/// <summary>Takes an incoming SIP call through ring, IVR and transfer.</summary>
public class IncomingCallPipelineService
{
    private readonly HttpClient _http;
    private readonly ISipService _sip;

    public IncomingCallPipelineService(HttpClient http, ISipService sip)
    {
        _http = http;
        _sip = sip;
    }

    public event Func<string, string, Task>? OnShowIncomingCallPopup;
    public event Func<int?, string, string, Task>? OnIvrRouteSelected;
    public event Func<Task>? OnIvrFallback;

    public bool IsIvrActive { get; private set; }

    /// <summary>
    /// Without IVR (or when its settings cannot be read) the popup shows at once. With IVR the call
    /// rings for the delay and is answered; this returns with IsIvrActive set while the caller's
    /// digit is awaited: a known digit raises OnIvrRouteSelected, none in time or an unknown one
    /// OnIvrFallback, the caller hanging up neither.
    /// </summary>
    public async Task HandleIncomingCallAsync(string callerUri, string callerDisplay)
    {
        IvrSettingsDto? settings;
        try
        {
            settings = await _http.GetFromJsonAsync<IvrSettingsDto>("api/ivr/my");
        }
        catch (HttpRequestException)
        {
            settings = null;
        }
        if (settings is not { IsEnabled: true })
        {
            if (OnShowIncomingCallPopup is { } show) await show(callerUri, callerDisplay);
            return;
        }

        await Task.Delay(TimeSpan.FromSeconds(settings.DelaySeconds));
        var choice = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Func<string, Task> onDigit = digit =>
        {
            choice.TrySetResult(digit);
            return Task.CompletedTask;
        };
        Func<Task> onEnded = () =>
        {
            choice.TrySetResult(null);
            return Task.CompletedTask;
        };
        _sip.OnDtmfReceived += onDigit;
        _sip.OnCallEnded += onEnded;

        // Nothing is answered when the caller hung up while it rang.
        await _sip.AnswerCallAsync();
        if (!_sip.IsInCall) choice.TrySetResult(null);
        IsIvrActive = !choice.Task.IsCompleted;

        _ = Task.Run(async () =>
        {
            var chosen = await Task.WhenAny(choice.Task, Task.Delay(TimeSpan.FromSeconds(settings.DtmfTimeoutSeconds))) == choice.Task;
            _sip.OnDtmfReceived -= onDigit;
            _sip.OnCallEnded -= onEnded;
            IsIvrActive = false;
            if (chosen && choice.Task.Result is null) return;

            var option = chosen ? settings.Options.FirstOrDefault(o => o.Digit == choice.Task.Result) : null;
            if (option is not null && OnIvrRouteSelected is { } route)
                await route(option.QueueId, option.Extension ?? "", option.HoldMusicPath ?? "");
            else if (option is null && OnIvrFallback is { } fallback)
                await fallback();
        });
    }
}
