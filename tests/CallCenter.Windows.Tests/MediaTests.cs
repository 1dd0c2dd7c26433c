/*
 * Checks the media side of SipService. Audio device and volume choices must persist through
 * SecureStorage, and the codec, SRTP, STUN and ringtone settings come from the SipSettings page.
 * The file also covers encrypted call recording. Most tests act through rendered components and
 * then read the concrete service, storage or the server-side call in State. A choice only counts
 * as kept when a newly rendered component or the next call shows it. SrtpContext is also tested on
 * its own, and StartStunResponder runs a small UDP STUN server on loopback for the settings test.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Bunit;
using CallCenter.Windows.Components;
using CallCenter.Windows.Pages;
using CallCenter.Windows.Services;
using Microsoft.Extensions.DependencyInjection;
using NAudio.Wave;

namespace CallCenter.Windows.Tests;

/// <summary>The media side of the SIP service: devices, volumes, codecs, SRTP, STUN, ringtone and recording.</summary>
public class MediaTests : SipTestBase
{
    private SecureStorage Storage => Services.GetRequiredService<SecureStorage>();
    /// <summary>
    /// Cast to the concrete SipService to reach Devices and Ringtone.
    /// </summary>
    private SipService Service => (SipService)Sip;

    [Fact]
    public async Task Audio_menu_lists_devices_keeps_the_choices_and_sip_reset_registers_again()
    {
        await RegisterAsync();
        var menu = Render<AudioSettings>();
        // Acts inside the renderer: the menu re-renders when its saved choices have loaded.
        await menu.InvokeAsync(() => menu.Find(".btn-audio-settings").ClickAsync(new()));
        // The four .audio-device entries appear only after the menu has loaded its devices and
        // saved choices.
        menu.WaitForAssertion(() => Assert.Equal(4, menu.FindAll(".audio-device").Count));

        await menu.InvokeAsync(() => menu.FindAll(".audio-device")[1].ClickAsync(new()));
        await menu.InvokeAsync(() => menu.Find(".audio-switch input").ChangeAsync(new() { Value = false }));
        // Picking the second entry stores "1" under audio_input_device, and turning the switch off
        // stores "False" under audio_echo_guard.
        Assert.Equal(("1", "False"), (await Storage.GetAsync("audio_input_device"), await Storage.GetAsync("audio_echo_guard")));
        menu.WaitForAssertion(() => Assert.Contains("selected", menu.FindAll(".audio-device")[1].ClassName));

        await Sip.SetAudioInputDeviceAsync(0);
        // After the direct switch to device 0, a newly rendered menu reapplies the stored choice,
        // so Devices reads (1, 0) again.
        Render<AudioSettings>().WaitForAssertion(() => Assert.Equal((1, 0), Service.Devices));

        await menu.InvokeAsync(() => menu.Find(".audio-reset-section button").ClickAsync(new()));
        Assert.True(Sip.IsRegistered);
        lock (State.Lock) Assert.Null(State.SipLines[0].AssignedUserId);
    }

    [Fact]
    public async Task Dialer_sliders_change_and_keep_the_volumes()
    {
        await SignInAsync("operator", "Operator1!");
        var page = Render<Dialer>();
        await page.InvokeAsync(() => page.FindAll("input[type=range]")[0].InputAsync(new() { Value = "40" }));
        await page.InvokeAsync(() => page.FindAll("input[type=range]")[1].InputAsync(new() { Value = "70" }));
        // Slider values are percentages: 40 becomes 0.4 and 70 becomes 0.7.
        Assert.Equal((0.4f, 0.7f), (Sip.MicrophoneVolume, Sip.SpeakerVolume));

        Sip.SetMicrophoneVolume(1);
        Sip.SetSpeakerVolume(1);
        var again = Render<Dialer>();
        // The volumes were set to 1 directly, so 0.4 and 0.7 can only come back from the stored
        // values when a new Dialer renders.
        again.WaitForAssertion(() => Assert.Equal((0.4f, 0.7f), (Sip.MicrophoneVolume, Sip.SpeakerVolume)));
    }

    [Fact]
    public async Task Sip_settings_apply_codecs_srtp_stun_and_ringtone_to_the_next_calls()
    {
        await SignInAsync("operator", "Operator1!");
        var ringtone = Path.Combine(DataHome, "zil.wav");
        // 800 zero samples at 8000 Hz, 16-bit mono, make a silent ringtone of 0.1 seconds.
        using (var writer = new WaveFileWriter(ringtone, new WaveFormat(8000, 16, 1))) writer.WriteSamples(new short[800], 0, 800);
        using var stun = StartStunResponder();
        var page = Render<SipSettings>();
        page.WaitForElement("#codec_PCMU");

        await page.InvokeAsync(() => page.Find("#codec_PCMU").ChangeAsync(new() { Value = false }));
        await page.InvokeAsync(() => page.Find("#srtpSwitch").ChangeAsync(new() { Value = true }));
        await page.InvokeAsync(() => page.Find("input[placeholder^='stun']").ChangeAsync(new() { Value = $"127.0.0.1:{((IPEndPoint)stun.LocalEndPoint!).Port}" }));
        await page.InvokeAsync(() => page.Find("input[placeholder$='ringtone.wav']").ChangeAsync(new() { Value = ringtone }));
        // Every primary button is clicked, so each settings section is saved.
        foreach (var button in page.FindAll("button.btn-primary")) await button.ClickAsync(new());

        await RegisterAsync();
        lock (State.Lock) Assert.StartsWith("sip:1001@127.0.0.2:", State.SipRegistrations.Single().Contact);
        Assert.True(await Sip.MakeCallAsync("05321112233"));
        // With PCMU off the call takes PCMA, and SRTP is on.
        Assert.Equal(("PCMA", true), (LastCall()!.Codec, LastCall()!.Srtp));
        await Sip.HangupAsync();

        await RingAsync();
        await WaitUntilAsync(() => Service.Ringtone.Playing == ringtone);
        await Sip.AnswerCallAsync();
        // The ringtone played the chosen file while ringing and stops once the call is answered.
        Assert.Null(Service.Ringtone.Playing);
    }

    [Fact]
    public async Task Sip_settings_refuse_saving_no_codec()
    {
        await SignInAsync("operator", "Operator1!");
        var warnings = new List<string>();
        Services.GetRequiredService<ToastService>().OnShow += m => warnings.Add(m.Message);
        var page = Render<SipSettings>();
        page.WaitForElement("#codec_PCMU");
        foreach (var codec in Sip.GetAvailableCodecs()) await page.Find($"#codec_{codec.Name}").ChangeAsync(new() { Value = false });
        await page.InvokeAsync(() => page.Find("button.btn-primary").ClickAsync(new()));

        // Saving is refused with exactly this one warning, and every codec stays enabled in the
        // service.
        Assert.Equal(["En az bir codec secili olmali"], warnings);
        Assert.All(Sip.GetAvailableCodecs(), c => Assert.True(c.IsEnabled));
    }

    /// <summary>G.722 first and SRTP on: the stand-in answers G.722 with the same key, so the recording is 16 kHz and holds the echo.</summary>
    [Fact]
    public async Task Recording_of_an_encrypted_g722_call_is_an_enc_file_holding_both_directions()
    {
        await RegisterAsync();
        Sip.SetEncryptionKey("test-encryption-key");
        Sip.SetEnabledCodecs(["G722", "PCMU"]);
        Sip.SetSrtp(true);
        Sip.SetMicrophoneVolume(0.5f);
        Assert.True(await Sip.MakeCallAsync("05321112233"));

        // LastRecordingPath first names a WAV, and 700 ms of call audio is captured before
        // stopping.
        await Sip.StartRecordingAsync(null, Guid.NewGuid(), "05321112233");
        var wavPath = Sip.LastRecordingPath!;
        await Task.Delay(700);
        Assert.True(await Sip.StopRecordingAsync());

        // Stopping replaces the WAV with a file of the same name ending in ".enc" and deletes the
        // WAV.
        Assert.Equal((Path.ChangeExtension(wavPath, ".enc"), false), (Sip.LastRecordingPath, File.Exists(wavPath)));
        var data = await File.ReadAllBytesAsync(Sip.LastRecordingPath!);
        using var aes = Aes.Create();
        // As read here, bytes 0–15 are the PBKDF2 salt, bytes 16–31 the AES-CBC IV and the rest
        // the ciphertext. The 32-byte key comes from PBKDF2-SHA256 with
        // CallRecorder.KeyDerivationRounds.
        aes.Key = Rfc2898DeriveBytes.Pbkdf2("test-encryption-key", data[..16], CallRecorder.KeyDerivationRounds, HashAlgorithmName.SHA256, 32);
        using var reader = new WaveFileReader(new MemoryStream(aes.DecryptCbc(data[32..], data[16..32])));
        var samples = new short[reader.Length / 2];
        reader.ReadExactly(System.Runtime.InteropServices.MemoryMarshal.AsBytes(samples.AsSpan()));

        Assert.Equal((16000, 2), (reader.WaveFormat.SampleRate, reader.WaveFormat.Channels));
        // Samples are interleaved, so even indexes are the first channel and odd indexes the
        // second. A peak in range in each channel shows audio in both directions.
        Assert.InRange(samples.Where((_, i) => i % 2 == 0).Max(s => (int)s), 3500, 4500);
        Assert.InRange(samples.Where((_, i) => i % 2 == 1).Max(s => (int)s), 3000, 5000);
    }

    [Fact]
    public void Srtp_protects_unprotects_and_refuses_a_tampered_packet_or_another_key()
    {
        var key = SrtpContext.NewInlineKey();
        // A 12-byte RTP header and a 5-byte payload, with the sequence number at its 16-bit
        // maximum of 65535.
        var rtp = new RtpPacket { PayloadType = 0, SequenceNumber = 65535, Timestamp = 160, Ssrc = 42, Payload = [1, 2, 3, 4, 5] }.ToBytes();

        var srtp = new SrtpContext(key).Protect(rtp);
        // Protecting adds 10 bytes and changes payload bytes 12–16. A fresh context with the same
        // key restores the exact packet.
        Assert.Equal(rtp.Length + 10, srtp.Length);
        Assert.NotEqual(rtp[12..], srtp[12..17]);
        Assert.Equal(rtp, new SrtpContext(key).Unprotect(srtp));

        // Unprotect returns null under another key, and also after one bit of the second payload
        // byte is flipped.
        Assert.Null(new SrtpContext(SrtpContext.NewInlineKey()).Unprotect(srtp));
        srtp[13] ^= 1;
        Assert.Null(new SrtpContext(key).Unprotect(srtp));
    }

    /// <summary>A STUN server that reports every client at 127.0.0.2 (RFC 5389 XOR-MAPPED-ADDRESS), so its use shows.</summary>
    private static Socket StartStunResponder()
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Port 0 lets the OS pick a free loopback port, which the caller reads from LocalEndPoint.
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        _ = Task.Run(async () =>
        {
            var buffer = new byte[512];
            while (true)
            {
                var request = await socket.ReceiveFromAsync(buffer, new IPEndPoint(IPAddress.Any, 0));
                // A 20-byte STUN header plus one 12-byte attribute makes 32 bytes.
                var response = new byte[32];
                // 0x0101 is a Binding success response, and 12 is the length of the attributes
                // after the header.
                BinaryPrimitives.WriteUInt16BigEndian(response, 0x0101);
                BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(2), 12);
                // Echoes the magic cookie and 12-byte transaction ID from request bytes 4–19, so
                // the client can match the reply.
                buffer.AsSpan(4, 16).CopyTo(response.AsSpan(4));
                // Attribute type 0x0020 is XOR-MAPPED-ADDRESS with an 8-byte value, and byte 25
                // set to 1 marks IPv4.
                BinaryPrimitives.WriteUInt32BigEndian(response.AsSpan(20), 0x0020_0008);
                response[25] = 1;
                // The port is XORed with the top half of the magic cookie 0x2112A442, and the
                // address with the whole cookie.
                BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(26), (ushort)(((IPEndPoint)request.RemoteEndPoint).Port ^ 0x2112));
                BinaryPrimitives.WriteUInt32BigEndian(response.AsSpan(28), 0x7F000002 ^ 0x2112A442);
                await socket.SendToAsync(response, request.RemoteEndPoint);
            }
        });
        return socket;
    }
}
