/*
 * Renders a headset button that opens a dropdown for choosing the SIP microphone and speaker,
 * switching echo reduction on or off, and resetting the SIP connection. Choices are kept in
 * SecureStorage under three keys. OnInitializedAsync reads them back and pushes them to
 * ISipService, so they take effect before the dropdown is ever opened. Opening the dropdown runs
 * LoadDevices, which fetches both device lists from the service and repairs the selected indices.
 * Each click handler then updates its field, the service and storage, in that order. The render
 * tree is written by hand, so the state fields reach the markup only through BuildRenderTree.
 */
using CallCenter.Windows.Models;
using CallCenter.Windows.Services;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace CallCenter.Windows.Components;

public class AudioSettings : ComponentBase
{
    /// <summary>
    /// Added to every element and also written literally inside the AddMarkupContent strings, so a
    /// new value has to be changed in both places or the markup strings stop matching the scoped
    /// styles.
    /// </summary>
    private const string ScopeAttribute = "b-ho7nlbrcyf";

    /// <summary>
    /// Used only by ResetSip; the call passes a relative path, so it depends on the client having a
    /// base address.
    /// </summary>
    [Inject] private HttpClient Http { get; set; } = null!;
    [Inject] private SecureStorage Storage { get; set; } = null!;
    [Inject] private ISipService SipService { get; set; } = null!;

    /// <summary>
    /// isOpen gates both the backdrop and the dropdown, isLoading swaps the device lists for a
    /// spinner, and isResetting disables the reset button and swaps its icon.
    /// </summary>
    private bool isOpen;
    private bool isLoading;
    private bool isResetting;

    private List<AudioDeviceInfo> microphones = [];
    private List<AudioDeviceInfo> speakers = [];
    /// <summary>
    /// -1 means no device chosen; OnInitializedAsync and LoadDevices treat any value of 0 or more
    /// as a real device index.
    /// </summary>
    private int selectedMicIndex = -1;
    private int selectedSpeakerIndex = -1;
    /// <summary>
    /// Stays true when nothing is stored or the stored text does not parse as a bool.
    /// </summary>
    private bool echoGuardEnabled = true;

    /// <summary>
    /// Sequence numbers are fixed per source position, not counted at run time, so each pass of the
    /// device loops reuses the same numbers; Blazor's diffing depends on this, so an added element
    /// needs its own new number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dropdown");
        builder.AddAttribute(2, ScopeAttribute);

        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "class", "btn btn-link text-muted btn-audio-settings");
        builder.AddAttribute(5, "title", "Ses Ayarlari");
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDropdown));
        // Stops the button click from bubbling to handlers on enclosing elements.
        builder.AddEventStopPropagationAttribute(7, "onclick", true);
        builder.AddAttribute(8, ScopeAttribute);
        builder.AddMarkupContent(9, "<i class=\"bi bi-headset\" b-ho7nlbrcyf></i>");
        builder.CloseElement();

        if (isOpen)
        {
            // A click anywhere on this backdrop outside the dropdown closes it without reloading
            // the devices.
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "audio-backdrop");
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDropdown));
            builder.AddAttribute(13, ScopeAttribute);
            builder.CloseElement();
            builder.AddMarkupContent(14, "\n        ");

            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "audio-dropdown");
            builder.AddAttribute(17, ScopeAttribute);
            builder.AddMarkupContent(18, "<div class=\"audio-dropdown-header\" b-ho7nlbrcyf><i class=\"bi bi-headset me-1\" b-ho7nlbrcyf></i> Ses Ayarlari\n            </div>");

            if (isLoading)
            {
                builder.AddMarkupContent(19, "<div class=\"text-center p-2\" b-ho7nlbrcyf><div class=\"spinner-border spinner-border-sm\" role=\"status\" b-ho7nlbrcyf></div></div>");
            }
            else
            {
                // Each list gets a section only when it has entries; when both lists are empty,
                // the notice further down is shown instead.
                if (microphones.Any())
                {
                    builder.OpenElement(20, "div");
                    builder.AddAttribute(21, "class", "audio-section");
                    builder.AddAttribute(22, ScopeAttribute);
                    builder.AddMarkupContent(23, "<label class=\"audio-label\" b-ho7nlbrcyf><i class=\"bi bi-mic-fill me-1\" b-ho7nlbrcyf></i>Mikrofon\n                        </label>");

                    foreach (var mic in microphones)
                    {
                        // The match is on DeviceIndex from the service, not on the position in the
                        // list.
                        bool isSelected = mic.DeviceIndex == selectedMicIndex;
                        builder.OpenElement(24, "div");
                        builder.AddAttribute(25, "class", "audio-device " + (isSelected ? "selected" : ""));
                        // The lambda captures the foreach variable, which is fresh on each pass,
                        // so every row selects its own device.
                        builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectMic(mic.DeviceIndex)));
                        builder.AddAttribute(27, ScopeAttribute);
                        builder.OpenElement(28, "i");
                        builder.AddAttribute(29, "class", "bi " + (isSelected ? "bi-check-circle-fill text-success" : "bi-circle"));
                        builder.AddAttribute(30, ScopeAttribute);
                        builder.CloseElement();
                        builder.AddMarkupContent(31, "\n                                ");
                        builder.OpenElement(32, "span");
                        builder.AddAttribute(33, ScopeAttribute);
                        builder.AddContent(34, mic.DeviceName);
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }

                if (speakers.Any())
                {
                    builder.OpenElement(35, "div");
                    builder.AddAttribute(36, "class", "audio-section");
                    builder.AddAttribute(37, ScopeAttribute);
                    builder.AddMarkupContent(38, "<label class=\"audio-label\" b-ho7nlbrcyf><i class=\"bi bi-speaker-fill me-1\" b-ho7nlbrcyf></i>Hoparlor\n                        </label>");

                    foreach (var speaker in speakers)
                    {
                        bool isSelected = speaker.DeviceIndex == selectedSpeakerIndex;
                        builder.OpenElement(39, "div");
                        builder.AddAttribute(40, "class", "audio-device " + (isSelected ? "selected" : ""));
                        builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectSpeaker(speaker.DeviceIndex)));
                        builder.AddAttribute(42, ScopeAttribute);
                        builder.OpenElement(43, "i");
                        builder.AddAttribute(44, "class", "bi " + (isSelected ? "bi-check-circle-fill text-success" : "bi-circle"));
                        builder.AddAttribute(45, ScopeAttribute);
                        builder.CloseElement();
                        builder.AddMarkupContent(46, "\n                                ");
                        builder.OpenElement(47, "span");
                        builder.AddAttribute(48, ScopeAttribute);
                        builder.AddContent(49, speaker.DeviceName);
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }

                if (!microphones.Any() && !speakers.Any())
                {
                    builder.AddMarkupContent(50, "<div class=\"text-muted small p-2 text-center\" b-ho7nlbrcyf>\n                        Ses cihazi bulunamadi\n                    </div>");
                }

                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "class", "audio-section");
                builder.AddAttribute(53, ScopeAttribute);
                builder.OpenElement(54, "div");
                builder.AddAttribute(55, "class", "form-check form-switch audio-switch");
                builder.AddAttribute(56, ScopeAttribute);
                builder.OpenElement(57, "input");
                builder.AddAttribute(58, "class", "form-check-input");
                builder.AddAttribute(59, "type", "checkbox");
                builder.AddAttribute(60, "id", "echoGuardSwitch");
                // One-way binding: only ToggleEchoGuard writes the new state back to the field.
                builder.AddAttribute(61, "checked", echoGuardEnabled);
                builder.AddAttribute(62, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleEchoGuard));
                builder.AddAttribute(63, ScopeAttribute);
                builder.CloseElement();
                builder.AddMarkupContent(64, "\n                        ");
                builder.AddMarkupContent(65, "<label class=\"form-check-label\" for=\"echoGuardSwitch\" b-ho7nlbrcyf>\n                            Yanki azaltma\n                        </label>");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(66, "div");
                builder.AddAttribute(67, "class", "audio-section audio-reset-section");
                builder.AddAttribute(68, ScopeAttribute);
                builder.OpenElement(69, "button");
                builder.AddAttribute(70, "class", "btn btn-outline-danger btn-sm w-100");
                builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetSip));
                // Disabling the button during a reset blocks a second click while the first one is
                // still running.
                builder.AddAttribute(72, "disabled", isResetting);
                builder.AddAttribute(73, ScopeAttribute);
                if (isResetting)
                    builder.AddMarkupContent(74, "<span class=\"spinner-border spinner-border-sm me-1\" b-ho7nlbrcyf></span>");
                else
                    builder.AddMarkupContent(75, "<i class=\"bi bi-arrow-counterclockwise me-1\" b-ho7nlbrcyf></i>");
                builder.AddMarkupContent(76, "                        SIP Sifirla\n                    ");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Missing keys and text that does not parse leave the field defaults of -1 and true in
        // place.
        var savedMic = await Storage.GetAsync("audio_input_device");
        var savedSpeaker = await Storage.GetAsync("audio_output_device");
        var savedEcho = await Storage.GetAsync("audio_echo_guard");

        if (savedMic != null && int.TryParse(savedMic, out int micIndex))
            selectedMicIndex = micIndex;
        if (savedSpeaker != null && int.TryParse(savedSpeaker, out int speakerIndex))
            selectedSpeakerIndex = speakerIndex;
        if (savedEcho != null && bool.TryParse(savedEcho, out bool echo))
            echoGuardEnabled = echo;

        // Saved devices are applied here so they are used for calls even if the dropdown is never
        // opened.
        if (selectedMicIndex >= 0)
            await SipService.SetAudioInputDeviceAsync(selectedMicIndex);
        if (selectedSpeakerIndex >= 0)
            await SipService.SetAudioOutputDeviceAsync(selectedSpeakerIndex);

        // Always sent, so the service gets true when nothing has been stored.
        SipService.SetEchoGuard(echoGuardEnabled);
    }

    private async Task ToggleDropdown()
    {
        // Each opening reloads the device lists so newly attached devices show up; closing does
        // not reload.
        isOpen = !isOpen;
        if (isOpen)
            await LoadDevices();
    }

    private void CloseDropdown() => isOpen = false;

    private async Task LoadDevices()
    {
        // StateHasChanged is needed here so the spinner renders before the awaits finish; the
        // render after the handler returns shows the loaded lists.
        isLoading = true;
        StateHasChanged();

        microphones = await SipService.GetAudioInputDevicesAsync();
        speakers = await SipService.GetAudioOutputDevicesAsync();

        // A saved index that the service no longer reports falls back to the first device. For
        // example, a saved mic 3 with devices 0 and 1 listed becomes 0. With an empty list it
        // stays 3. Only the field changes here; neither the service nor storage hears of the
        // fallback until the user clicks a device.
        if (selectedMicIndex >= 0 && !microphones.Any(m => m.DeviceIndex == selectedMicIndex) && microphones.Any())
            selectedMicIndex = microphones.First().DeviceIndex;
        if (selectedSpeakerIndex >= 0 && !speakers.Any(s => s.DeviceIndex == selectedSpeakerIndex) && speakers.Any())
            selectedSpeakerIndex = speakers.First().DeviceIndex;

        // When nothing was chosen at all, the first listed device is shown as selected.
        if (selectedMicIndex == -1 && microphones.Any())
            selectedMicIndex = microphones.First().DeviceIndex;
        if (selectedSpeakerIndex == -1 && speakers.Any())
            selectedSpeakerIndex = speakers.First().DeviceIndex;

        isLoading = false;
    }

    private async Task SelectMic(int deviceIndex)
    {
        // The field is set first so the next render marks the row. Storage is written only after
        // the service call returns, so a device the service throws on is not saved.
        selectedMicIndex = deviceIndex;
        await SipService.SetAudioInputDeviceAsync(deviceIndex);
        await Storage.SetAsync("audio_input_device", deviceIndex.ToString());
    }

    private async Task SelectSpeaker(int deviceIndex)
    {
        selectedSpeakerIndex = deviceIndex;
        await SipService.SetAudioOutputDeviceAsync(deviceIndex);
        await Storage.SetAsync("audio_output_device", deviceIndex.ToString());
    }

    private async Task ToggleEchoGuard(ChangeEventArgs e)
    {
        // A null value is treated as on.
        echoGuardEnabled = (bool)(e.Value ?? true);
        SipService.SetEchoGuard(echoGuardEnabled);
        await Storage.SetAsync("audio_echo_guard", echoGuardEnabled.ToString());
    }

    private async Task ResetSip()
    {
        // The render is forced here because this handler does not return until the reset finishes,
        // and without it the spinner and disabled state would never show.
        isResetting = true;
        StateHasChanged();
        try
        {

            // The POST carries no body.
            try { await Http.PostAsync("api/sipaccounts/my/release", null); }
            catch { /* temizlikte hata olsa bile reset devam etsin */ }


            // Exceptions from the reset are not caught and leave the handler, but the finally
            // block still clears isResetting and re-renders.
            await SipService.ResetConnectionAsync();
        }
        finally
        {
            isResetting = false;
            StateHasChanged();
        }
    }
}
