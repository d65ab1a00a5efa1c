/*
 * Replaces the loaded queue with the saved queue of another owner. The old persistence is flushed
 * and disposed first, and the snapshot file is then read on a worker thread. After each await, the
 * load stops if the window is closing or if authEpoch or queueLoadGeneration has moved on, so a
 * superseded load leaves newer state alone. The finally block lets only the current generation end
 * loading, refresh the actions and post a reflush of the report outbox.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed partial class Window : Form
{
    async Task LoadQueueAsync(string owner, int epoch, int generation)
    {
        try
        {
            var previous = persistence;
            if (previous != null)
            {
                previous.Request();
                await previous.FlushAsync();
                // If the load became stale during the flush, the old persistence is left
                // undisposed for the newer load to handle.
                if (closing || epoch != authEpoch || generation != queueLoadGeneration) return;
                previous.Dispose();
                // Clears the field only if no other persistence was installed meanwhile.
                if (ReferenceEquals(persistence, previous)) persistence = null;
            }
            if (closing || epoch != authEpoch || generation != queueLoadGeneration) return;
            queueOwner = owner;
            queue.Clear();
            reportOutbox.Clear();
            var snapshot = await Task.Run(() => DesktopQueueStore.Load(LocalPath("queue-" + owner + ".json")));
            if (closing || epoch != authEpoch || generation != queueLoadGeneration) return;
            queue.AddRange(snapshot.Jobs);
            foreach (Dictionary<string, object> report in snapshot.Reports)
                reportOutbox.Add(Cloud.Text(report, "receipt_id"), Convert.ToInt64(report["bytes"]));
            persistence = new QueuePersistence(LocalPath("queue-" + owner + ".json"), CaptureQueue);
            visibleQueueVersion = -1;
            RenderJobs();
        }
        catch (Exception error)
        {
            // Errors from a stale load are ignored, so they never mark a newer load as failed.
            if (!closing && epoch == authEpoch && generation == queueLoadGeneration)
            {
                queueLoadFailed = true;
                SetStatus(error.Message, true);
            }
        }
        finally
        {
            // A late-finishing stale load must not clear queueLoading while a newer load is still
            // running.
            if (generation == queueLoadGeneration)
            {
                queueLoading = false;
                if (!closing)
                {
                    Actions();
                    TryPromptLogin();
                    if (!queueLoadFailed && epoch == authEpoch && !locked)
                        Post(async () =>
                        {
                            // The posted callback runs later, so the epoch is checked again before
                            // the outbox is sent.
                            if (epoch != authEpoch) return;
                            await ReflushReportOutboxAsync(token, epoch);
                        });
                }
            }
        }
    }
}
