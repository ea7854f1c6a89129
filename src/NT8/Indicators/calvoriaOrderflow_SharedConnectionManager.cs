/*
 * Shares one order-flow client among all indicators that use the same API key and the same
 * trimmed, upper-cased ticker. Register adds an indicator to its entry and starts a client unless
 * one is running or starting. Unregister disposes the client once the last subscriber leaves.
 * Client events come back through DispatchMessage, which passes each message to the subscribers
 * whose ticker matches, and through ScheduleReconnect, which replaces a failed client after a
 * wait. Negotiations for one entry are spaced at least MinNegotiateInterval apart, and Clients and
 * the subscriber lists change only under SyncRoot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NinjaTrader.NinjaScript.Indicators
{
    internal static class SharedConnectionManager
    {
        /// <summary>
        /// Keyed as "apiKey|TICKER", so key k with ticker " es_spx " maps to "k|ES_SPX".
        /// </summary>
        private static readonly Dictionary<string, ManagedClient> Clients = new Dictionary<string, ManagedClient>();
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Serves both as the minimum gap between negotiations for one entry and as the wait before
        /// a reconnect.
        /// </summary>
        private static readonly TimeSpan MinNegotiateInterval = TimeSpan.FromSeconds(30);

        private sealed class ManagedClient
        {
            public CalvoRiaOrderflowClient Client;
            public CancellationTokenSource Cancellation;
            /// <summary>
            /// True from the creation of a client until StartAsync finishes or fails, and during a
            /// reconnect's dispose step, so that EnsureStarted never starts a second client.
            /// </summary>
            public bool IsStarting = false;
            /// <summary>
            /// Set while a reconnect task is pending, so an Error followed by a Disconnected from
            /// the same failure schedules a single reconnect.
            /// </summary>
            public bool IsReconnectScheduled = false;
            public readonly List<calvoriaOrderflow> Subscribers = new List<calvoriaOrderflow>();
            /// <summary>
            /// MinValue lets the first start skip the throttle.
            /// </summary>
            public DateTime LastNegotiateTime = DateTime.MinValue;
        }

        public static void Register(calvoriaOrderflow indicator)
        {
            string key = indicator.APIKey;
            string ticker = indicator.ticker ?? string.Empty;
            
            // The placeholder value from the indicator's defaults is treated as no key.
            if (string.IsNullOrWhiteSpace(key) || key == "Insert Key Here")
            {
                indicator.Print("[calvoria ERROR] Order-flow registration failed because the API key is not valid.");
                return;
            }
            
            string clientKey = key + "|" + ticker.Trim().ToUpperInvariant();

            lock (SyncRoot)
            {
                ManagedClient managedClient;
                if (!Clients.TryGetValue(clientKey, out managedClient))
                {
                    managedClient = new ManagedClient();
                    Clients[clientKey] = managedClient;
                }

                // Calling Register again for the same indicator does not add it twice.
                if (!managedClient.Subscribers.Contains(indicator))
                    managedClient.Subscribers.Add(indicator);

                // Called while SyncRoot is held; EnsureStarted relies on its caller holding the
                // lock.
                EnsureStarted(managedClient, clientKey, key, indicator);
            }
        }

        public static void Unregister(calvoriaOrderflow indicator)
        {
            // This key must match the one built in Register; an indicator that Register rejected
            // finds no entry here and returns.
            string clientKey = indicator.APIKey + "|" + (indicator.ticker ?? string.Empty).Trim().ToUpperInvariant();
            CalvoRiaOrderflowClient clientToDispose = null;
            CancellationTokenSource cancellationToDispose = null;

            lock (SyncRoot)
            {
                ManagedClient managedClient;
                if (!Clients.TryGetValue(clientKey, out managedClient))
                    return;

                managedClient.Subscribers.Remove(indicator);

                // Only the departure of the last subscriber tears the client down. The entry is
                // removed first, so a pending reconnect or delayed start sees that it is gone and
                // stops.
                if (managedClient.Subscribers.Count == 0)
                {
                    Clients.Remove(clientKey);
                    clientToDispose = managedClient.Client;
                    cancellationToDispose = managedClient.Cancellation;
                    managedClient.Client = null;
                    managedClient.Cancellation = null;
                    managedClient.IsStarting = false;
                    managedClient.IsReconnectScheduled = false;
                }
            }

            // Disposal happens outside the lock because disposing a client can block for up to two
            // seconds while the socket closes.
            DisposeClient(clientToDispose, cancellationToDispose);
        }

        private static void EnsureStarted(ManagedClient managedClient, string clientKey, string apiKey, calvoriaOrderflow indicator)
        {
            // Every caller holds SyncRoot. A running or starting client makes this call do
            // nothing, which also absorbs repeated delayed retries.
            if (managedClient.Client != null || managedClient.IsStarting)
                return;

            TimeSpan elapsed = DateTime.UtcNow - managedClient.LastNegotiateTime;
            // If the last negotiation was 10 s ago, the start waits 20 s. It then retries only if
            // the same entry is still registered and this indicator is still a subscriber.
            if (elapsed < MinNegotiateInterval)
            {
                var delay = MinNegotiateInterval - elapsed;
                Task.Run(async () => 
                {
                    await Task.Delay(delay).ConfigureAwait(false);
                    lock (SyncRoot)
                    {
                        ManagedClient currentManaged;
                        if (Clients.TryGetValue(clientKey, out currentManaged) && 
                            object.ReferenceEquals(currentManaged, managedClient) &&
                            currentManaged.Subscribers.Contains(indicator))
                        {
                            EnsureStarted(currentManaged, clientKey, apiKey, indicator);
                        }
                    }
                });
                return;
            }

            managedClient.IsStarting = true;
            managedClient.LastNegotiateTime = DateTime.UtcNow;
            managedClient.Client = new CalvoRiaOrderflowClient();
            managedClient.Cancellation = new CancellationTokenSource();
            CalvoRiaOrderflowClient client = managedClient.Client;
            CancellationToken token = managedClient.Cancellation.Token;

            // The handlers capture the entry rather than the client, so they reach whichever
            // subscribers the entry holds at the time of the event.
            client.Disconnected += (sender, args) => ScheduleReconnect(managedClient, clientKey, apiKey);
            client.Log += (sender, message) => UpdateAllSubscribers(managedClient, message);
            client.Error += (sender, exception) =>
            {
                UpdateAllSubscribers(managedClient, "Error: " + exception.Message);
                ScheduleReconnect(managedClient, clientKey, apiKey);
            };
            client.OrderflowReceived += (sender, args) => DispatchMessage(managedClient, args);

            Task.Run(async () =>
            {
                try
                {
                    // StartAsync receives the registering indicator's ticker untrimmed; the client
                    // trims and upper-cases it itself when it joins the group.
                    await client.StartAsync(apiKey, "NinjaTrader/8", indicator.ticker, token).ConfigureAwait(false);
                    managedClient.IsStarting = false;
                }
                catch (Exception exception)
                {
                    // A failed start clears IsStarting and schedules a reconnect, so negotiation
                    // is retried after MinNegotiateInterval.
                    managedClient.IsStarting = false;
                    UpdateAllSubscribers(managedClient, "Error: " + exception.Message);
                    ScheduleReconnect(managedClient, clientKey, apiKey);
                }
            });
        }

        private static void DispatchMessage(ManagedClient managedClient, OrderflowReceivedEventArgs args)
        {
            lock (SyncRoot)
            {
                // OnDataReceived runs while SyncRoot is held and then takes the indicator's
                // _dataLock, so the locks are always taken in that order. Subscribers whose ticker
                // differs from the message's Ticker, ignoring case, are skipped.
                foreach (var sub in managedClient.Subscribers)
                {
                    if (string.Equals(sub.ticker, args.Message.Ticker, StringComparison.OrdinalIgnoreCase))
                    {
                        sub.OnDataReceived(args.Message);
                    }
                }
            }
        }

        private static void ScheduleReconnect(ManagedClient managedClient, string clientKey, string apiKey)
        {
            lock (SyncRoot)
            {
                ManagedClient currentManaged;
                // Does nothing for entries that were removed, replaced or emptied, or that already
                // have a reconnect pending.
                if (!Clients.TryGetValue(clientKey, out currentManaged) || 
                    !object.ReferenceEquals(currentManaged, managedClient) || 
                    currentManaged.Subscribers.Count == 0 ||
                    managedClient.IsReconnectScheduled)
                    return;

                managedClient.IsReconnectScheduled = true;
            }

            Task.Run(async () =>
            {
                // The full wait also puts the restart below past EnsureStarted's throttle, since
                // the last negotiation happened before this reconnect was scheduled.
                await Task.Delay(MinNegotiateInterval).ConfigureAwait(false);
                
                CalvoRiaOrderflowClient clientToDispose;
                CancellationTokenSource cancellationToDispose;

                lock (SyncRoot)
                {
                    ManagedClient currentManaged;
                    if (!Clients.TryGetValue(clientKey, out currentManaged) || 
                        !object.ReferenceEquals(currentManaged, managedClient) ||
                        currentManaged.Subscribers.Count == 0)
                    {
                        managedClient.IsReconnectScheduled = false;
                        return;
                    }

                    // The old client is detached and IsStarting is set, so a Register that runs at
                    // the same time cannot start a new client while the old one is being disposed
                    // outside the lock.
                    clientToDispose = currentManaged.Client;
                    cancellationToDispose = currentManaged.Cancellation;
                    currentManaged.Client = null;
                    currentManaged.Cancellation = null;
                    currentManaged.IsStarting = true;
                }

                // Disposal cancels the old token first, so the old receive loop ends without
                // raising Disconnected again.
                DisposeClient(clientToDispose, cancellationToDispose);

                lock (SyncRoot)
                {
                    ManagedClient currentManaged;
                    if (!Clients.TryGetValue(clientKey, out currentManaged) || 
                        !object.ReferenceEquals(currentManaged, managedClient) ||
                        currentManaged.Subscribers.Count == 0)
                    {
                        managedClient.IsReconnectScheduled = false;
                        managedClient.IsStarting = false;
                        return;
                    }

                    currentManaged.IsStarting = false;
                    currentManaged.IsReconnectScheduled = false;
                    // Restarts with the first remaining subscriber, whose ticker is passed to
                    // StartAsync.
                    EnsureStarted(currentManaged, clientKey, apiKey, currentManaged.Subscribers[0]);
                }
            });
        }

        private static void DisposeClient(CalvoRiaOrderflowClient client, CancellationTokenSource cancellation)
        {
            // Cancelling first stops any StartAsync or receive loop still using the token before
            // the client is disposed.
            if (cancellation != null)
            {
                try { cancellation.Cancel(); } catch (ObjectDisposedException) { }
            }
            
            if (client != null)
                client.Dispose();
            
            if (cancellation != null)
                cancellation.Dispose();
        }

        private static void UpdateAllSubscribers(ManagedClient managedClient, string status)
        {
            calvoriaOrderflow[] subscribers;
            lock (SyncRoot)
            {
                // Copies the list under the lock and notifies outside it, so printing never holds
                // SyncRoot.
                subscribers = managedClient.Subscribers.ToArray();
            }
            
            foreach (calvoriaOrderflow sub in subscribers)
            {
                sub.UpdateStatus(status);
            }
        }
    }
}
