using System;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace UsageWidget {
    /// <summary>
    /// One service card (codex, eleven, openai, claude, gemini, cursor, higgsfield,
    /// higgsfield-api): the last reading and its state, the card's parts, and its refresh
    /// schedule. Setting Busy raises Started when a read begins and Changed when it ends.
    /// </summary>
    internal sealed class ProviderView {
        bool busy;

        public ProviderView(string id) {
            Id = id;
        }

        public string Id { get; set; }
        public UsageSnapshot Snapshot { get; set; }
        public DateTimeOffset? LastSuccess { get; set; }
        public string Error { get; set; }
        public ConnectionIssue Issue { get; set; }
        /// <summary>"api", "cli", "code" or "manual"; empty means the service's default.</summary>
        public string Source { get; set; }
        /// <summary>True while an automatic (timer) read runs; cleared by the reader when it ends.</summary>
        public bool BackgroundRefresh { get; set; }
        public bool AwaitingInitialRead { get; set; }
        public ProviderReceiptState ReceiptState { get; set; }
        public string ReceiptMessage { get; set; }
        public DateTimeOffset? ReceiptObservedAt { get; set; }
        public RefreshSchedule RefreshSchedule { get; } = new RefreshSchedule();

        public TextBlock Badge { get; set; }
        public TextBlock Summary { get; set; }
        public TextBlock Time { get; set; }
        public StackPanel Body { get; set; }
        public Path Chevron { get; set; }
        public Button FoldButton { get; set; }

        public event EventHandler<ProviderViewChangedEventArgs> Changed;
        public event EventHandler<ProviderViewStartedEventArgs> Started;

        public bool Busy {
            get { return busy; }
            set {
                if (busy == value) return;
                busy = value;
                if (value) {
                    var started = Started;
                    if (started != null) started(this, new ProviderViewStartedEventArgs(!BackgroundRefresh));
                } else {
                    var changed = Changed;
                    if (changed != null) changed(this, new ProviderViewChangedEventArgs());
                }
            }
        }
    }

    internal sealed class ProviderViewChangedEventArgs : EventArgs {
    }

    internal sealed class ProviderViewStartedEventArgs : EventArgs {
        public ProviderViewStartedEventArgs(bool manual) { Manual = manual; }
        /// <summary>False for a read started by the refresh timer.</summary>
        public bool Manual { get; private set; }
    }
}
