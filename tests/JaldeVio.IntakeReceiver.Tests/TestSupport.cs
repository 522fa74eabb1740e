/*
 * Shared helpers for the tests: the headless Avalonia app used by [AvaloniaFact], fresh profile
 * directories, an in-process server on loopback, raw HTTP calls that act as a sender or read a
 * receiver's delivery queue, and a polling wait for state that changes asynchronously.
 */
using System.Net.Http.Headers;
using Avalonia;
using Avalonia.Headless;
using FileviaStandIn;
using JaldeVio.IntakeReceiver.Core.Models;
using Microsoft.AspNetCore.Builder;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(JaldeVio.IntakeReceiver.Tests.TestSupport))]

namespace JaldeVio.IntakeReceiver.Tests;

internal static class TestSupport
{
    /// <summary>
    /// The assembly-level AvaloniaTestApplication attribute makes the headless runner call this to
    /// build the app.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// Each call creates a new uniquely named temp directory, so tests never share settings or
    /// keys.
    /// </summary>
    public static string NewProfile() => Directory.CreateTempSubdirectory("intake-receiver-test").FullName;

    /// <summary>
    /// The Filevia stand-in, in process on a free loopback port.
    /// </summary>
    public static async Task<(WebApplication StandIn, ApiOptions Api)> StartStandInAsync(string tokens)
    {
        // Port 0 lets the OS choose a free port; the actual address is only known from Urls after
        // StartAsync.
        var standIn = FileviaServer.Build(["--urls", "http://127.0.0.1:0", "--tokens", tokens, "--Logging:LogLevel:Default", "Warning"]);
        await standIn.StartAsync();
        // The trailing slash makes relative paths such as "intake-receivers/..." append to the
        // base address instead of replacing its last segment.
        return (standIn, new ApiOptions { BaseAddress = new Uri(standIn.Urls.First() + "/") });
    }

    public static async Task SendAsync(HttpClient http, ApiOptions api, string receiverId, string fileName, byte[] content)
    {
        using var response = await http.PostAsync(new Uri(api.BaseAddress, $"intake-receivers/{receiverId}/send?fileName={fileName}"), new ByteArrayContent(content));
        response.EnsureSuccessStatusCode();
    }

    public static async Task<string> QueueAsync(HttpClient http, ApiOptions api, ReceiverAppSettings settings)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(api.BaseAddress, $"intake-receivers/{settings.IntakeReceiverId}/deliveries"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.IntakeReceiverDeviceToken);
        using var response = await http.SendAsync(request);
        // The body is returned without checking the status code.
        return await response.Content.ReadAsStringAsync();
    }

    public static async Task WaitUntilAsync(Func<bool> condition)
    {
        // Polls every 50 ms for at most 300 tries, about 15 seconds, then asserts so a timeout
        // fails the test.
        for (var i = 0; i < 300 && !condition(); i++)
        {
            await Task.Delay(50);
        }

        Assert.True(condition());
    }
}
