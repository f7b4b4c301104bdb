/*
 * Refreshes the Higgsfield usage reading through the CLI's web connection. Settings and the
 * reading owner are captured before the await and compared again afterwards. A result or error is
 * applied only if the service is still active for that owner, still web-connected, has no setup
 * operation running, and still holds the same settings object, so a stale read is dropped. A
 * changed workspace id is saved, cancellation is silent, and the finally block always clears the
 * busy flags.
 */
using System;
using System.Windows;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows.Controls;
using Orientation = System.Windows.Controls.Orientation;

namespace UsageWidget {
    public partial class WidgetWindow : LocalizedWindow {
        async Task RefreshHiggsfieldAsync() {
            // Demo mode, an inactive service, a missing web connection or a running setup
            // operation all stop the refresh before Busy is set. This also keeps a refresh from
            // overlapping a login or check.
            if (demo || !IsServiceActive("higgsfield") ||
                !higgsfieldSettings.WebConnected || higgsfieldOperation != null) return;
            // The object is captured by reference so ReferenceEquals after the await can tell
            // whether settings were replaced while the CLI was running.
            var settings = higgsfieldSettings;
            var serviceOwner = ServiceReadingOwner;
            // Busy is rendered before the await so the view shows progress during the read.
            higgsfieldView.Busy = true;
            RenderHiggsfield();
            try {
                var verified = await higgsfield.ReadWebConnectionAsync(
                    settings.CliPath,
                    settings.WorkspaceId,
                    higgsfieldLifetime.Token);
                // A return here still passes through finally, so Busy is cleared even when the
                // result is thrown away.
                if (!CanApplyServiceReading("higgsfield", serviceOwner) ||
                    !higgsfieldSettings.WebConnected || higgsfieldOperation != null ||
                    !ReferenceEquals(settings, higgsfieldSettings)) return;
                // Null counts as empty and case is ignored, so saved null versus verified "" saves
                // nothing. Only a real difference saves a copy carrying the verified id.
                if (!string.Equals(settings.WorkspaceId ?? "", verified.WorkspaceId ?? "", StringComparison.OrdinalIgnoreCase)) {
                    var saved = CopyHiggsfieldSettings();
                    saved.WorkspaceId = verified.WorkspaceId;
                    SaveHiggsfieldSettings(saved);
                }
                higgsfieldView.Snapshot = verified.Snapshot;
                higgsfieldView.LastSuccess = DateTimeOffset.Now;
                higgsfieldView.Error = null;
                higgsfieldView.Issue = null;
                RefreshSucceeded(higgsfieldView);
                ObserveUsage(higgsfieldView, "cli");
            } catch (OperationCanceledException) {
            } catch (Exception ex) {
                // These are the same guards as on success, so a failure from a stale read cannot
                // overwrite newer state.
                if (CanApplyServiceReading("higgsfield", serviceOwner) &&
                    higgsfieldSettings.WebConnected && higgsfieldOperation == null &&
                    ReferenceEquals(settings, higgsfieldSettings)) {
                    RefreshFailed(higgsfieldView, ex);
                    higgsfieldView.Error = Friendly(ex);
                }
            } finally {
                higgsfieldView.Busy = false;
                higgsfieldView.BackgroundRefresh = false;
                // The view is not re-rendered while the window is exiting.
                if (!exiting) {
                    RenderHiggsfield();
                    UpdateServiceVisibility();
                }
            }
        }
    }
}
