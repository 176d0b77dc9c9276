namespace EndpointPilot;

internal static class BackgroundTask
{
    /// <summary>Observes a fire-and-forget task, logging anomalous completion, cancellation,
    /// or an exception. Use only where UI correctness doesn't depend on the returned task.</summary>
    public static void Forget(this Task task, string context) => _ = ObserveAsync(task, context);

    /// <summary>True for exceptions that are an expected part of connection/socket churn
    /// (cancellation, transport resets, object disposal) and must not be logged.</summary>
    public static bool IsExpected(Exception exception) =>
        exception is OperationCanceledException or IOException or ObjectDisposedException;

    /// <summary>Logs an unexpected exception raised by a background operation.</summary>
    public static void LogUnexpected(string context, Exception exception) =>
        System.Diagnostics.Trace.TraceError($"[{context}] {exception}");

    private static async Task ObserveAsync(Task task, string context)
    {
        // Awaiting observes the task's exception. Cancellation, IOException and
        // ObjectDisposedException are dropped silently, and anything else is traced. The
        // continuation does not return to the UI thread.
        try { await task.ConfigureAwait(false); }
        catch (Exception exception) when (!IsExpected(exception)) { LogUnexpected(context, exception); }
        catch (Exception) { }
    }
}
