using System.Windows.Forms;
using JalteTix.AgentCore;

namespace JalteTix.Agent.Backend.Windows;

/// <summary>
/// İşleri verilen denetimin UI iş parçacığında çalıştırır (pano, imleç).
/// </summary>
public sealed class WinFormsUiScheduler(Control control) : IUiThreadScheduler
{
    /// <summary>
    /// UI iş parçacığında çalıştırır; zaten oradaysa hemen çalıştırır. İptal, iş başlamadan
    /// önce geçerlidir.
    /// </summary>
    public Task<T> ScheduleAsync<T>(Func<T> action, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
            return Task.FromCanceled<T>(cancellationToken);

        if (!control.InvokeRequired)
        {
            try
            {
                return Task.FromResult(action());
            }
            catch (Exception ex)
            {
                return Task.FromException<T>(ex);
            }
        }

        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var registration = cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken));
        try
        {
            control.BeginInvoke(new Action(() =>
            {
                registration.Dispose();
                // Cancelled while queued: the action is skipped.
                if (tcs.Task.IsCompleted)
                    return;
                try
                {
                    tcs.TrySetResult(action());
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            }));
        }
        catch (Exception ex)
        {
            // Handle gone or disposed: nothing will run the action.
            registration.Dispose();
            tcs.TrySetException(ex);
        }

        return tcs.Task;
    }

    /// <summary>UI iş parçacığında eşzamanlı çalıştırır; zaten oradaysa hemen çalıştırır.</summary>
    public void Invoke(Action action)
    {
        if (control.InvokeRequired)
            control.Invoke(action);
        else
            action();
    }
}
