using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using Dranotra.FENRAZO.AdminCenter.Infrastructure;
using Xunit;

namespace Dranotra.FENRAZO.AdminCenter.Tests;

public class JobStreamTests
{
    /// <summary>
    /// The Database page follows the provisioning job's event stream: only the server's completion
    /// event counts as done, and a stream that closes before it is a failure.
    /// </summary>
    [Fact]
    public async Task StreamJobProgress_IsCompletedOnlyOnTheCompletionEvent()
    {
        const string progress = "data: {\"percent\":40,\"message\":\"Copia dati\"}\n\n";
        var percents = new List<int>();

        var completed = await ClientServing(progress + "data: {\"percent\":100,\"message\":\"Fine\",\"isCompleted\":true}\n\n")
            .StreamJobProgressAsync("W00042", "op1", (percent, _) => percents.Add(percent));
        var interrupted = await ClientServing(progress)
            .StreamJobProgressAsync("W00042", "op2", (percent, _) => percents.Add(percent));

        Assert.Equal((true, null), completed);
        Assert.False(interrupted.IsCompleted);
        Assert.False(string.IsNullOrEmpty(interrupted.ErrorMessage));
        Assert.Equal([40, 100, 40], percents);
    }

    /// <summary>
    /// The client's constructor reads its mTLS certificate from LocalMachine\My, which Linux lacks,
    /// so the test sets its HttpClient, over a handler that serves the given event stream.
    /// </summary>
    private static DranotraFENRAZOClient ClientServing(string events)
    {
        var client = (DranotraFENRAZOClient)RuntimeHelpers.GetUninitializedObject(typeof(DranotraFENRAZOClient));
        typeof(DranotraFENRAZOClient).GetField("httpClient", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .SetValue(client, new HttpClient(new EventStreamHandler(events)) { BaseAddress = new Uri("https://localhost/") });
        return client;
    }

    private sealed class EventStreamHandler(string events) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent(events, Encoding.UTF8, "text/event-stream") });
    }
}
