/*
 * Holds a named machine-wide mutex on a dedicated background thread until disposed, so only one
 * process captures packets at a time. The constructor blocks until that thread either owns the
 * mutex or records a failure, which it rethrows.
 */
using System;
using System.Threading;

namespace ArusLimit;

/// <summary>Holds the machine-wide capture mutex on a dedicated thread until disposed.</summary>
internal sealed class CaptureLease : IDisposable
{
    private readonly Thread worker;
    private Exception error;
    private readonly ManualResetEventSlim ready = new();
    private readonly ManualResetEventSlim stop = new();

    public CaptureLease()
    {
        worker = new Thread(Hold) { IsBackground = true, Name = "ArusLimit capture lease" };
        worker.Start();
        ready.Wait();
        if(error != null)
        {
            Dispose();
            throw new InvalidOperationException(error.Message, error);
        }
    }

    private void Hold()
    {
        try
        {
            using var mutex = new Mutex(false, "Global\\ArusLimit.Capture.v1");
            bool acquired;
            try
            {
                // A zero timeout fails at once if another process holds the mutex.
                acquired = mutex.WaitOne(0);
            }
            catch(AbandonedMutexException)
            {
                // An abandoned mutex still passes ownership to this thread.
                acquired = true;
            }
            if(!acquired)
                throw new InvalidOperationException("ArusLimit capture is already active in another process or service.");
            try
            {
                ready.Set();
                stop.Wait();
            }
            finally
            {
                // The mutex must be released by the thread that owns it, so release happens here.
                mutex.ReleaseMutex();
            }
        }
        catch(Exception exception)
        {
            error = exception;
            ready.Set();
        }
    }

    public void Dispose()
    {
        stop.Set();
        // Joining before disposing the events ensures the release finishes first.
        worker.Join();
        ready.Dispose();
        stop.Dispose();
    }
}
