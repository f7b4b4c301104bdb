// Older copies of window members and handlers, moved here unchanged. Each one has a current
// copy that the build uses (named in its comment); this file is left out of the build.
namespace UsageWidget {
    public partial class WidgetWindow : LocalizedWindow {
        // WidgetWindow.cs (line 36): HasServiceConnectionWork; the built copy is in WidgetWindow.ServiceConnections.cs
	private bool HasServiceConnectionWork {
		// True while any connection-related work is in flight: a refresh, a Claude connection
		// step, a pending login, a live Codex login or Higgsfield read (their cancellation sources
		// are non-null only while running), or any queued entry in serviceConnectionWork.
		get { return refreshing || claudeConnectionBusy || loginPending || codexLoginOperation != null || higgsfieldOperation != null || serviceConnectionWork.Count > 0; }
	}

        // WidgetWindow.cs (line 102): CheckForUpdateAsync (UpdateInstaller, UpdateSecrets, LogRedaction); the built copy is in WidgetWindow.Maintenance.cs (AutoUpdateClient)
	async Task CheckForUpdateAsync(bool manual) {
		// Re-entry guard: a second check while one runs returns at once. The flag is cleared only
		// in the finally block, so every exit below, including the early returns, releases it.
		if (updateBusy) return;
		updateBusy = true;
		// The message depends on whether the user asked for the check; an automatic check shows a
		// quieter wording.
		SetUpdateStatus(manual ? "GitHub Releases에서 업데이트를 확인하는 중입니다." : "업데이트를 자동 확인하는 중입니다.");
		try {
			// A beta token held in plain settings is first protected, then the plain copy is
			// cleared. If protection throws, the setting is blanked and the exception is rethrown,
			// so it skips the release lookup and lands in the outer catch as a check failure.
			if (!string.IsNullOrWhiteSpace(settings.UpdateBetaToken)) try { await UpdateSecrets.ProtectBetaAsync(settings.UpdateBetaToken); UpdateSecrets.ClearBeta(); } catch (Exception) { settings.UpdateBetaToken = ""; throw; }
			// A null result means no newer release for the configured channel. That case sets the
			// up-to-date message and returns; the finally block still runs.
			var release = await UpdateInstaller.CheckAsync(settings.UpdateChannel);
			if (release == null) { SetUpdateStatus("현재 버전이 최신 버전입니다."); return; }
			try {
				// The download shares updateLifetime's token. Cancelling that token during
				// shutdown surfaces here as OperationCanceledException and is caught below without
				// discarding the staged files.
				preparedUpdate = await UpdateInstaller.DownloadAndVerifyAsync(release, updateLifetime.Token);
				// Validation runs before preparedUpdate is used. If it throws, the generic catch
				// cancels the staging and nulls preparedUpdate, so an unvalidated package is never
				// kept for a later apply.
				AutoUpdateInstaller.ValidateStaged(preparedUpdate);
				if (settings.AutoUpdateEnabled) {
					// When a restart is not allowed now, the update is recorded for later instead
					// of applied. UpdateCanRestart receives the manual flag, so a user-started
					// check can be treated differently from an automatic one.
					if (!UpdateCanRestart(manual)) {
						// The attempt id joins the process id and the current UTC time in
						// round-trip ("O") format with a colon, for example process 4120 gives
						// "4120:" followed by that timestamp. Version and hashes come from the
						// verified package, and WaitingForSafeRestart marks the record as deferred
						// rather than failed.
						AutoUpdateAttempt.Save(new AutoUpdateAttempt { AttemptId = Process.GetCurrentProcess().Id + ":" + DateTimeOffset.UtcNow.ToString("O"), Version = preparedUpdate.ReleaseVersion, ArchiveSha256 = preparedUpdate.ArchiveSha256, ReleaseIdentitySha256 = preparedUpdate.ReleaseIdentitySha256, TargetDirectory = AppDomain.CurrentDomain.BaseDirectory, WaitingForSafeRestart = true });
						SetUpdateStatus("확인된 업데이트가 안전한 시점에 자동으로 적용됩니다.");
						return;
					}
					// With auto-update on and a restart allowed, the prepared package is applied
					// at once. On success the apply callback closes the window and shuts the
					// application down.
					await ApplyPreparedUpdateAsync(manual);
					return;
				}
				// Without auto-update the package stays staged and only the status changes. The
				// status is skipped if shutdown has already cancelled the lifetime.
				if (!updateLifetime.IsCancellationRequested) SetUpdateStatus(PreparedUpdateStatus());
			} catch (OperationCanceledException) {
				// Cancellation keeps preparedUpdate and the staged files; the message says the
				// completed package is verified again after restart.
				SetUpdateStatus("업데이트 준비를 중단했습니다. 완성된 신뢰 박스는 재시작 후 검증합니다.");
			} catch (Exception exception) {
				// Best-effort cleanup of staged files. A failure during cleanup is swallowed so
				// the original error is still the one reported.
				if (preparedUpdate != null) { try { AutoUpdateInstaller.CancelStaged(preparedUpdate); } catch { } }
				preparedUpdate = null;
				// Exception text passes through LogRedaction before display, so the message shown
				// is the redacted form, not the raw one.
				SetUpdateStatus("업데이트 준비 실패: " + LogRedaction.Message(exception.Message));
			}
		} catch (Exception exception) {
			// Reached when the beta token step or CheckAsync throws. Errors from download and
			// apply are handled by the inner catches and never get here.
			SetUpdateStatus("업데이트 확인 실패: " + LogRedaction.Message(exception.Message));
		} finally {
			updateBusy = false;
			// Re-applies the last status text once updateBusy is false, so the final display is
			// produced with the busy flag cleared.
			SetUpdateStatus(updateStatus);
		}
	}

        // WidgetWindow.cs (line 162): ApplyPreparedUpdateAsync; the built copy is in WidgetWindow.Maintenance.cs
	async Task ApplyPreparedUpdateAsync(bool manual) {
		// An existing attempt record that is not waiting for a safe restart means an earlier apply
		// has not yet been confirmed. Throwing here stops the same version from being applied
		// again in a loop.
		if (updateAttempt != null && !updateAttempt.WaitingForSafeRestart) throw new InvalidOperationException("이전 업데이트 시도 결과가 아직 확인되지 않았습니다. 같은 버전을 반복 적용하지 않습니다.");
		// The installer receives the current process id and a shutdown callback. The callback
		// cancels updateLifetime before Close and Shutdown so in-flight update work stops before
		// the window goes away.
		await AutoUpdateInstaller.ApplyAsync(preparedUpdate, Process.GetCurrentProcess().Id, delegate { updateLifetime.Cancel(); Close(); System.Windows.Application.Current.Shutdown(); });
	}

        // WidgetWindow.cs (line 171): ReadClaude (ClaudeQuotaReading); the built copy is RefreshClaudeAsync in WidgetWindow.Maintenance.cs
			async Task ReadClaude() {
		// A read during a running refresh is dropped rather than queued.
		if (refreshing) return;
		// Without a Claude configuration no read is attempted. The view is marked as having no
		// data, and the render token is bumped so the card redraws.
		if (!claudeConfigured) {
			claudeView.NoData = true;
			// Bumping RenderToken is how a redraw is requested. unchecked lets the counter wrap at
			// its maximum instead of throwing.
			claudeView.RenderToken = unchecked(claudeView.RenderToken + 1);
			return;
		}
		// Starts as an empty reading, so the code after the try still has a value to inspect if
		// the read throws.
		var reading = new ClaudeQuotaReading { Snapshot = null, Error = null };
		TimeSpan? refreshedDelay = null;
		try {
			// With RefreshAllOnLogin set, the read first waits up to 5 seconds for a catch-up. The
			// wait is skipped when a suppressed attempt happened within the last 5 seconds.
			// ConfigureAwait(true) resumes on the UI thread, which the view updates below need.
			if (settings.RefreshAllOnLogin && !claudeQuota.RecentAttemptWasSuppressed(DateTimeOffset.UtcNow, TimeSpan.FromSeconds(5))) {
				await claudeQuota.AwaitCatchUpAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(true);
			}
			reading = await claudeQuota.ReadWithClaudeCodeAsync(DateTimeOffset.UtcNow);
			// The delay is kept outside the reading so the next refresh can be scheduled after
			// Refresh has applied the result.
			refreshedDelay = reading.RefreshDelay;
		} catch (Exception exception) {
			AppendError(exception);
			// A failed read becomes an error reading. SuppressedUntil is carried along so the
			// suppression notice can still be shown with the error.
			reading = new ClaudeQuotaReading { Snapshot = null, Error = exception, SuppressionNoticeUntil = claudeQuota.SuppressedUntil };
		}
		var gate = claudeQuota.SuppressedUntil;
		// The event gate only moves forward. A later suppression time extends it, and an earlier
		// one never shortens it; for example a gate of 10:05 replaces 10:03, but 10:01 leaves
		// 10:03 in place.
		if (gate > claudeView.EventGateUntil) claudeView.EventGateUntil = gate;
		claudeQueryError = reading.Error;
		claudeQueryRejectsReceipt = reading.RejectsReceipt;
		// The card is marked unavailable with the session-log label only when limits were missing
		// and no error occurred; any other outcome clears the unavailable state.
		SetClaudeUnavailable(reading.MissingLimits && reading.Error == null ? "Claude 세션 기록" : null);
		if (claudeUnavailableJournal != null) {
			// A local-log fallback gate is sent to that fallback coordinator when the
			// observation is recorded; do not copy it into the primary Claude gate.
		} else if (reading.SuppressionNoticeUntil != null) {
			// The empty-source notice window is set only when no local-log fallback journal is
			// active, as the comment above explains.
			claudeView.SourceEmptyNoticeUntil = reading.SuppressionNoticeUntil.Value;
		}
		// A single timestamp taken after the read is shared by every field set inside the
		// delegate, so the success time and the gate start from the same instant.
		DateTimeOffset readingTime = DateTimeOffset.UtcNow;
		// Apply under Refresh's suspension so an in-flight catch-up cannot first join this read and then merge a stale result over it.
		await Refresh(() => {
			// Branch order sets precedence: a query error wins over a snapshot, a snapshot over an
			// unchanged gate, and only a read with none of these and no unavailable source is
			// recorded as an empty success.
			claudeView.DataSourceUnavailable = false;
			// The error is read from the claudeQueryError field rather than the local reading. It
			// was assigned above, before the suspended apply, so both refer to the same result.
			if (claudeQueryError != null) ApplyClaudeQueryError();
			else if (reading.Snapshot != null) claudeView.ApplyClaude(reading.Snapshot);
			else if (reading.UnchangedGate != null) claudeView.ReadingGateUntil = reading.UnchangedGate.Value;
			else if (claudeUnavailableSource == null) {
				// Reached only for a read with no error, no snapshot and no unchanged gate: the
				// read succeeded but found no data.
				claudeView.SuccessfulReadAt = readingTime;
				// A notice window set earlier is kept if this reading carries one, and cleared
				// otherwise.
				if (reading.SuppressionNoticeUntil == null) claudeView.SourceEmptyNoticeUntil = null;
				// A refresh delay opens a gate from the reading time; for example a 30-second
				// delay read at 10:00:00 gates until 10:00:30. With no delay, the gate is cleared
				// only if suppression has already ended, so an active suppression keeps its gate.
				if (reading.RefreshDelay != null) claudeView.EventGateUntil = readingTime + reading.RefreshDelay.Value;
				else if (claudeQuota.SuppressedUntil <= readingTime) claudeView.EventGateUntil = null;
				// NoData is set together with a fresh success time, so the card shows a successful
				// read with nothing to display rather than an error.
				claudeView.NoData = true;
			}
			// Bumped on every branch, including error and unchanged-gate results, so the card
			// always redraws after a manual read.
			claudeView.RenderToken = unchecked(claudeView.RenderToken + 1);
		}, manualClaudeRead: true);
		// The next refresh is scheduled only when the read itself returned a delay. An exception
		// path leaves refreshedDelay null, so a failed read does not reschedule here.
		if (refreshedDelay != null) SetNextRefresh(DateTimeOffset.UtcNow + refreshedDelay.Value);
	}

        // WidgetWindow.CompactBar.cs (line 91): fragment of BuildCompactBar: the compact refresh button's own click handler; the built handler is OnCompactRefreshClick in WidgetWindow.Maintenance.cs
            compactRefreshButton = ToolButton("\uE72C", "새로고침", async delegate {
                // The compact bar's refresh button passes false to StartRefreshAsync and awaits it
                // inside the async click delegate.
                await StartRefreshAsync(false);
            });

        // WidgetWindow.DashboardTimeline.cs (line 82): BuildDashboardPreferencesControls (DashboardFavoriteProviderIds, DashboardMetricPreferences); the built copy is DashboardPreferenceEditor in WidgetWindow.DialogStates.cs
        private FrameworkElement BuildDashboardPreferencesControls(ProviderView view)
        {
            // The returned card wraps this panel. With a null view the empty panel is returned
            // as-is, without a card.
            var panel = new StackPanel();
            if (view == null) return panel;
            var id = view.Id;
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            // The click action here is empty on purpose: the real toggle is attached near the end,
            // once the feedback text block it reports to exists.
            var favorite = ManagementAction("☆ 즐겨찾기", delegate { }, false);
            favorite.Margin = new Thickness(0d, 0d, 16d, 0d);
            favorite.VerticalAlignment = VerticalAlignment.Bottom;
            favorite.MinWidth = 108d;
            favorite.MinHeight = 38d;
            favorite.FontSize = 14d;
            favorite.Padding = new Thickness(12d, 8d, 12d, 8d);
            AutomationProperties.SetAutomationId(favorite, "favorite:" + id);
            // Sets the initial favorite text and state from the saved favorites before the button
            // is shown.
            UpdateDashboardFavoriteButton(favorite, id);
            row.Children.Add(favorite);
            var controls = new StackPanel();
            Grid.SetColumn(controls, 1);
            row.Children.Add(controls);
            controls.Children.Add(DashboardText("개요에 표시할 한도", 13d, "#647070", FontWeights.Normal, new Thickness(0d, 0d, 0d, 8d)));
            var combo = new LocalizedComboBox { FontSize = 14d, MinHeight = 38d, HorizontalAlignment = HorizontalAlignment.Stretch, IsTextSearchEnabled = true, MaxDropDownHeight = 280d };
            combo.Style = (Style)Resources[typeof(ComboBox)];
            combo.ItemContainerStyle = (Style)Resources[typeof(ComboBoxItem)];
            // The combo is stored in a field and the pending flag is reset, so state shared with
            // other handlers always refers to the most recently built editor.
            dashboardPreferenceMetric = combo;
            dashboardPreferenceRefreshPending = false;
            AutomationProperties.SetAutomationId(combo, "metric:" + id);
            AutomationProperties.SetName(combo, L.Text("개요에 표시할 한도") + " · " + L.Text(UsageServiceName(id)));
            AutomationProperties.SetHelpText(combo, L.Text("Alt+아래쪽 방향키로 목록을 열고 방향키로 선택하세요. 선택한 한도를 확인할 수 없으면 다른 잔량을 표시합니다."));
            combo.ToolTip = L.Text("자동 선택은 확인 가능한 한도 중 잔여 비율이 가장 낮은 항목을 표시합니다.");
            // The empty-string Tag marks the automatic choice. The selection handler below removes
            // the saved preference when it sees this tag.
            var automatic = new LocalizedComboBoxItem { Content = "자동 · 낮은 잔량 우선", Tag = string.Empty };
            combo.Items.Add(automatic);
            // Null rows are dropped up front, so later label lookups never meet a null entry; a
            // missing snapshot or row list yields an empty list.
            var rows = view.Snapshot == null || view.Snapshot.Rows == null ? new List<UsageRow>() : view.Snapshot.Rows.Where(value => value != null).ToList();
            foreach (var group in rows.Where(value => SettingsStore.ValidDashboardMetricLabel(value.Label)).GroupBy(value => value.Label, StringComparer.Ordinal))
            {
                // A label that appears on more than one row is left out, because a saved
                // preference holding only the label could not tell the rows apart. Rows labelled
                // a, a and b offer only b.
                if (group.Count() != 1) continue;
                var label = group.Key;
                // Labels from manually entered data outside demo mode go in a plain ComboBoxItem
                // so they are shown exactly as typed; every other label goes in a localized item.
                var item = demo || UsageFreshness.Source(view) != "manual" ? (ComboBoxItem)new LocalizedComboBoxItem { Content = label, Tag = label } : new ComboBoxItem { Content = label, Tag = label };
                combo.Items.Add(item);
            }
            var preferred = DashboardPreferredMetric(id);
            // A preferred label with no matching item leaves selected null, which the next block
            // handles.
            var selected = preferred == null ? automatic : combo.Items.OfType<ComboBoxItem>().FirstOrDefault(value => Equals(value.Tag, preferred));
            if (selected == null)
            {
                // The fallback item's text is translated only when the data is not manual; a
                // manual label is shown as entered, like the list items above.
                var text = !demo && UsageFreshness.Source(view) == "manual" ? preferred : L.Text(preferred);
                // A disabled placeholder keeps the saved choice selected when its row is not
                // present, so building the editor never silently changes the preference.
                var hidden = new ComboBoxItem { Content = text + " · " + L.Text("현재 확인 불가"), Tag = preferred, IsEnabled = false };
                selected = hidden;
                combo.Items.Add(selected);
            }
            combo.SelectedItem = selected;
            controls.Children.Add(combo);
            panel.Children.Add(row);
            var feedbackGrid = new Grid { Margin = new Thickness(0d, 12d, 0d, 0d) };
            feedbackGrid.ColumnDefinitions.Add(new ColumnDefinition());
            feedbackGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            feedbackGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            feedbackGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var preview = DashboardText(DashboardPreferencePreview(view), 13d, "#647070", FontWeights.Normal, null);
            // Marks the preview as raw text for the localization helper, since it already holds a
            // built, possibly localized sentence.
            UiL.Raw(preview);
            preview.TextWrapping = TextWrapping.Wrap;
            preview.TextTrimming = TextTrimming.None;
            // The tooltip repeats the full preview so wrapped text can still be read in one place.
            preview.ToolTip = preview.Text;
            AutomationProperties.SetAutomationId(preview, "preference-preview:" + id);
            feedbackGrid.Children.Add(preview);
            var feedback = DashboardText("", 13d, "#475256", FontWeights.Normal, null);
            UiL.Raw(feedback);
            AutomationProperties.SetAutomationId(feedback, "preference-feedback:" + id);
            // Polite live setting lets screen readers announce save results without interrupting.
            AutomationProperties.SetLiveSetting(feedback, AutomationLiveSetting.Polite);
            // Fills the feedback block with whatever message is already stored for this provider
            // id, so a rebuilt editor keeps showing the last result.
            ShowDashboardPreferenceFeedback(id, feedback);
            feedbackGrid.Children.Add(feedback);
            var pending = preferred == null ? new List<UsageRow>() : rows.Where(value => !demo && UsageFreshness.Source(view) == "manual" && value != null && value.Label == preferred).ToList();
            if (preferred != null && (pending.Count != 1 || !DashboardAssessment.IsUsableRow(view, pending[0], DateTimeOffset.Now)))
            {
                var notice = new DockPanel { Margin = new Thickness(0d, 12d, 0d, 0d), LastChildFill = true };
                // Offers a one-click return to automatic selection by removing this provider's
                // metric preference through the same save path as the combo box.
                var autoButton = ManagementAction("자동 선택으로 변경", delegate { SaveDashboardPreferenceChange(id, delegate { settings.DashboardMetricPreferences.Remove(id); }, feedback); }, false);
                autoButton.Margin = new Thickness(16d, 0d, 0d, 0d);
                autoButton.Padding = new Thickness(10d, 7d, 10d, 7d);
                autoButton.FontSize = 13d;
                AutomationProperties.SetAutomationId(autoButton, "preference-auto:" + id);
                // Docking the button right first lets the message text take the remaining width,
                // since LastChildFill is true.
                DockPanel.SetDock(autoButton, Dock.Right);
                notice.Children.Add(autoButton);
                notice.Children.Add(DashboardText("선택한 한도 확인 대기 · 선택은 유지됩니다.", 13d, "#647070", FontWeights.Normal, null));
                panel.Children.Add(notice);
            }
            panel.Children.Add(feedbackGrid);
            favorite.Click += delegate
            {
                // Remove returns false when the id was not a favorite; the id is then inserted at
                // the front, so the one call toggles it in either direction and newly added
                // favorites come first.
                SaveDashboardPreferenceChange(id, delegate { if (!settings.DashboardFavoriteProviderIds.Remove(id)) settings.DashboardFavoriteProviderIds.Insert(0, id); }, feedback);
            };
            var restoring = false;
            ComboBoxItem previous = selected;
            combo.SelectionChanged += delegate
            {
                // Set while the handler itself restores the previous item, so that restoration
                // does not trigger a second save.
                if (restoring) return;
                var candidate = combo.SelectedItem as ComboBoxItem;
                if (candidate == null) return;
                // The save helper returns whether the change was stored. On success the candidate
                // becomes the restore point; on failure the combo goes back to the last item that
                // did save, keeping the display in line with the settings.
                if (SaveDashboardPreferenceChange(id, delegate { if (Equals(candidate.Tag, string.Empty)) settings.DashboardMetricPreferences.Remove(id); else settings.DashboardMetricPreferences[id] = (string)candidate.Tag; }, feedback)) previous = candidate;
                else { restoring = true; combo.SelectedItem = previous; restoring = false; }
            };
            // Closing the drop-down is handled by a shared method, not by this editor.
            combo.DropDownClosed += DashboardPreferenceDropDownClosed;
            var container = DashboardCard(panel);
            container.Padding = new Thickness(18d, 16d, 18d, 16d);
            // The card padding is applied on the wrapper and not on the inner panel.
            return container;
        }

        // WidgetWindow.DashboardServices.cs (line 315): ReadOpenAi (FetchGatedProvider, OpenAiProvider); the built copy is RefreshOpenAiAsync in WidgetWindow.DialogStates.cs
    private async Task ReadOpenAi() {
        if (demo) {
            // Demo mode shows a fixed money snapshot and renders at once, without a network call
            // or key check.
            showingExtraDemo = true; openAiView.Snapshot = UsageSnapshot.Money("OpenAI API", "$18.42 · 이번 달"); openAiView.Busy = false;
            openAiView.LastUpdate = DateTimeOffset.Now; openAiView.Error = null; Render(openAiView, false); return; }
        // Without a key the view is left untouched and no request is made.
        if (String.IsNullOrWhiteSpace(openAiKey)) return;
        // The fetch delegate captures openAiKey, and the fallback delegate always returns null.
        // FetchGatedProvider also receives Render as its render callback.
        await FetchGatedProvider(openAiView, 60, delegate(HttpClient http) { return OpenAiProvider.Fetch(http, openAiKey); }, delegate { return null; }, Render);
    }

        // WidgetWindow.ServiceStatus.cs (line 208): fragment of OpenServices: the local layout delegate, replaced by ServicesDialogState.AdaptLayout
    Action adaptLayout = null;

        // WidgetWindow.ServiceStatus.cs (line 209): fragment of OpenServices: navigation refresh naming controls of another dialog (contextHeader, selectedWidgetIds, connectButton, widgetSetting, openConsoleButton, deleteButton); replaced by ServicesDialogState.RefreshStatuses
    // Runs later, after compactSelector has been assigned, so reading it inside this delegate is
    // valid. A selection with no item gives an empty id.
    refreshServiceNavigation = delegate {
      // The selected list item's Tag holds the service id.
      ListBoxItem currentItem = (ListBoxItem)selector.SelectedItem;
      string currentId = currentItem == null ? "" : (string)currentItem.Tag;
      // Display names are matched to ids by position, so this array must keep the same order and
      // length as ids.
      string[] displayNames = { "Codex", "ElevenLabs", "OpenAI API", "Claude", "Gemini API", "Cursor", "Higgsfield 웹", "Higgsfield API" };
      for (int index = 0; index < ids.Length; index++) {
        bool active = IsServiceActive(ids[index]);
        // An inactive service shows its connection mode prefixed with a not-connected label, so
        // the mode is visible even when the service is off.
        statuses[ids[index]].Text = active ? ServiceConnectionMode(ids[index]) : "연결 안 함 · " + ServiceConnectionMode(ids[index]);
        details[ids[index]].Text = displayNames[index] + " — " + (active ? ServiceConnectionMode(ids[index]) + " · " + ServiceConnectionStatus(ids[index]) : "위젯에 표시하지 않음 · " + ServiceConnectionMode(ids[index]));
        // Finds the compact selector's entry for the same id so both selectors show the same
        // status and description text.
        ServiceChoice choice = compactSelector.Items.Cast<ServiceChoice>().First(item => (string)item.Value == ids[index]);
        choice.Status = active ? ServiceConnectionMode(ids[index]) : "연결 안 함 · " + ServiceConnectionMode(ids[index]);choice.Description = displayNames[index] + " — " + choice.Status;
      }
      // The title uses the same position mapping from ids to displayNames.
      selectedTitle.Text = displayNames[Array.IndexOf(ids, currentId)];
      selectedMode.Text = IsServiceActive(currentId) ? "연결 상태 · " + ServiceConnectionStatus(currentId) : "위젯에 표시하지 않음 · " + ServiceConnectionMode(currentId);
      // The second half of the header depends only on how many widget ids are selected: exactly
      // one gives the hint text, any other count gives the several-hidden text.
      contextHeader.Text = (IsServiceActive(currentId) ? "위젯 표시 중" : "위젯에 표시하지 않음")
          + (selectedWidgetIds.Count == 1 ? " · 이 서비스 안의 항목만 골라 숨길 수 있습니다" : " · 여러 항목을 숨긴 상태입니다");
      // Claude, inactive services and services without a saved connection show the set-up label;
      // only an active service with a saved connection shows the change label.
      connectButton.Content = currentId == "claude" || !IsServiceActive(currentId) || !ServiceHasSavedConnection(currentId) ? "연결 설정" : "연결 변경";
      widgetSetting.IsChecked = selectedWidgetIds.Count != 0;
      // The console button is hidden only for the "eleven" service.
      openConsoleButton.Visibility = currentId == "eleven" ? Visibility.Collapsed : Visibility.Visible;
      deleteButton.Visibility = IsServiceActive(currentId) ? Visibility.Visible : Visibility.Collapsed;
      // For Claude or a service without a saved connection the button toggles widget visibility;
      // otherwise it disconnects.
      deleteButton.Content = currentId == "claude" || !ServiceHasSavedConnection(currentId)
        ? (IsServiceActive(currentId) ? "위젯에 표시 안 함" : "위젯에 표시하기")
        : "연결 해제";
    };

        // WidgetWindow.ServiceStatus.cs (line 236): fragment of OpenServices: selection handler; replaced by ServicesDialogState.SelectionChanged
    selector.SelectionChanged += delegate {
      // Skipped when settings are null; otherwise the connection editor is rebuilt for the id at
      // the selected index.
      if (settings != null) RefreshConnectionEditor(ids[selector.SelectedIndex]);
    };

        // WidgetWindow.ServiceStatus.cs (line 242): fragment of OpenServices: list size handler; replaced by ServicesDialogState.SelectorSizeChanged
    // adaptLayout is assigned below, but the lambda reads the variable when it runs, so it picks
    // up the assigned delegate.
    selector.SizeChanged += (_, __) => adaptLayout();

        // WidgetWindow.ServiceStatus.cs (line 245): fragment of OpenServices: layout delegate; replaced by ServicesDialogState.AdaptLayout
    adaptLayout = delegate {
      // Compact layout applies below 760 pixels, but only once the root has a real width. A width
      // of 0 before the first layout counts as wide, so 700 is compact while 0 and 900 are not.
      bool compact = root.ActualWidth > 0 && root.ActualWidth < 760;
      if (compact) {
        // Entering compact mode copies the list selection into the compact selector; leaving it
        // copies the other way, and only when the two differ.
        compactSelector.SelectedIndex = selector.SelectedIndex;
      } else if (selector.SelectedIndex != compactSelector.SelectedIndex) selector.SelectedIndex = compactSelector.SelectedIndex;
      // In compact mode the list column collapses to zero width and the detail moves into column
      // 0, so the detail takes the full width.
      columns.ColumnDefinitions[0].Width = compact ? new GridLength(0) : new GridLength(206);
      Grid.SetColumn(detail, compact ? 0 : 1);
      selector.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
      compactSelector.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
      detail.Margin = compact ? new Thickness() : new Thickness(20, 0, 0, 0);
    };

        // WidgetWindow.ServiceStatus.cs (line 266): fragment of OpenServices: selection mirroring; replaced by ServicesDialogState.CompactSelectionChanged and SelectorSelectionChanged
    compactSelector.SelectionChanged += delegate {
      // Only the selector that is visible in the current mode pushes its index to the other. The
      // inequality check stops the two handlers from setting each other back and forth.
      if (root.ActualWidth < 760 && selector.SelectedIndex != compactSelector.SelectedIndex) selector.SelectedIndex = compactSelector.SelectedIndex;
    };
    selector.SelectionChanged += delegate {
      // The mirror of the compact handler, used in the wide layout at 760 pixels or more.
      if (root.ActualWidth >= 760 && compactSelector.SelectedIndex != selector.SelectedIndex) compactSelector.SelectedIndex = selector.SelectedIndex;
    };

        // WidgetWindow.ServiceStatus.cs (line 274): fragment of OpenServices: root size handler; replaced by ServicesDialogState.RootSizeChanged
    root.SizeChanged += delegate { adaptLayout(); };

        // WidgetWindow.ServiceStatus.cs (line 275): fragment of OpenServices: close handler; replaced by ServicesDialogState.DialogClosed
    window.Closed += delegate {
      // The fields are cleared only if they still point to this window, so closing an older dialog
      // does not drop a newer one's references.
      if (ReferenceEquals(servicesWindow, window)) {
        servicesWindow = null; servicesSelector = null; refreshServiceNavigation = null;
      }
    }; window.Show();

        // WidgetWindow.ManualUsage.cs (line 14): BuildClaudeSettings (ClaudeConnection, RunServiceSetup, RunProviderRead); the built copy is ClaudeSetup (WidgetWindow.ClaudeSetup.cs, WidgetWindow.SetupHandlers.cs)
        private void BuildClaudeSettings(StackPanel body)
        {
            var summary = new LocalizedStackPanel();
            // The summary box states which plans get automatic limits before any setup steps are
            // shown.
            summary.Children.Add(ConnectionText("자동 잔량 연동 · Claude Pro·Max", 14, "#252827", FontWeights.SemiBold));
            summary.Children.Add(ConnectionText("Claude Free는 자동 잔량 연동을 지원하지 않습니다. Free·API 키·웹 사용자는 아래 수동 기록을 이용해 주세요.", 11, "#566369", FontWeights.Normal, new Thickness(0, 5, 0, 0)));
            body.Children.Add(new LocalizedBorder { Child = summary, Background = BrushOf("#F2F3EF"), CornerRadius = new CornerRadius(6), Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 10) });
            ConnectionSteps(body, "Claude Code 연결 · API 키 불필요", new[]
            {
                "Claude Code에서 Pro 또는 Max 계정으로 로그인하세요.",
                "‘Claude Code 연결’을 눌러 선택한 환경을 연결하세요.",
                "Claude Code 2.1.304 이상은 대화 없이 ‘잔여량 조회’와 위젯 새로고침으로 확인할 수 있습니다."
            });
            // The returned control reports the chosen environment and its Changed callback; the
            // WSL distribution from settings is the starting choice.
            var claudeEnvironment = AddConnectionEnvironment(body, "claude", settings.ClaudeWslDistribution);
            var actions = new WrapPanel();
            var connect = new LocalizedButton { ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Content = "Claude Code 연결", Margin = new Thickness(0, 0, 8, 8) };
            var check = new LocalizedButton { ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Content = "잔여량 조회", Margin = new Thickness(0, 0, 0, 8) };
            var disconnect = new LocalizedButton { ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Content = "위젯 연결 해제", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0) };
            actions.Children.Add(connect); actions.Children.Add(check); body.Children.Add(actions);
            var feedback = MakeConnectionFeedback(body);
            // The running assembly's path is passed to setup and copied by the command button
            // below; it is the program Claude Code is set up to call.
            string exe = System.Reflection.Assembly.GetExecutingAssembly().Location;

            var advanced = new LocalizedStackPanel();
            advanced.Children.Add(ConnectionText("Windows Claude 설정 폴더", 14, "#647070", FontWeights.SemiBold));
            // MaxLength 32767 is the longest path length Windows accepts.
            var configDirectory = new LocalizedTextBox { Text = settings.ClaudeWindowsConfigDirectory, MaxLength = 32767 };
            AutomationProperties.SetName(configDirectory, "Windows Claude 설정 폴더");
            advanced.Children.Add(configDirectory);
            advanced.Children.Add(ConnectionText("비워 두면 CLAUDE_CONFIG_DIR 또는 기본 .claude 폴더를 사용합니다. 설정할 폴더 안의 settings.json을 변경합니다.", 11, "#647070", FontWeights.Normal, new Thickness(0, 6, 0, 6)));
            var browseDirectory = SmallAction("설정 폴더 찾기", () =>
            {
                // The dialog is disposed after use. The current text is used as the start folder
                // only if it names an existing directory.
                using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
                {
                    dialog.Description = "Claude settings.json이 있는 폴더를 선택합니다.";
                    dialog.ShowNewFolderButton = false;
                    string current = configDirectory.Text.Trim();
                    if (Directory.Exists(current)) dialog.SelectedPath = current;
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        configDirectory.Text = dialog.SelectedPath;
                }
            });
            advanced.Children.Add(browseDirectory);
            var existing = new LocalizedCheckBox { Content = "기존 상태 표시줄에서 수신", IsChecked = settings.ClaudeUseExistingStatusLine, Margin = new Thickness(0, 12, 0, 8) };
            advanced.Children.Add(existing);
            advanced.Children.Add(ConnectionText("기존 상태 표시줄을 유지하려면 체크한 뒤 ‘잔여량 조회’를 누르세요. 아래 명령으로 같은 JSON 입력을 전달하면 기존 응답 수신도 함께 사용할 수 있습니다.", 11, "#647070", FontWeights.Normal, null));
            // Passing true to SetDataObject leaves the path on the clipboard after the application
            // exits.
            var copyCommand = SmallAction("수신 명령 복사", () => System.Windows.Clipboard.SetDataObject(exe, true));
            advanced.Children.Add(copyCommand);
            Details(body, "고급 연결 · 설정 폴더 · 기존 상태 표시줄", advanced);

            // update and canStart are declared null first so the delegates can refer to each
            // other; canStart is assigned before update is first called.
            Action update = null;
            Func<bool> canStart = null;
            update = delegate
            {
                string target;
                bool empty;
                // Normalizing tells whether the folder field is empty and which target it resolves
                // to. If normalization throws, the environment is still told the folder is not
                // empty, with a fixed target text, so the compatibility display does not treat it
                // as the default folder.
                try { (empty, target) = ClaudeConnection.NormalizeConfigDirectory(configDirectory.Text); }
                catch { empty = false; target = "you@your-distro"; }
                claudeEnvironment.SetCompatibility(empty, target);
                // Every advanced control is enabled only while no Claude connection work is
                // pending, which blocks edits during setup.
                configDirectory.IsEnabled = existing.IsEnabled = browseDirectory.IsEnabled = copyCommand.IsEnabled = canStart();
            };
            canStart = () => !IsServiceConnectionPending("claude");
            claudeEnvironment.Changed = update;
            configDirectory.TextChanged += (_, __) => update();
            // Checking the existing-status-line box locks the folder field and browse button, and
            // unchecking unlocks them; the next update call sets them again from canStart.
            existing.Checked += (_, __) => { configDirectory.IsEnabled = false; browseDirectory.IsEnabled = false; };
            existing.Unchecked += (_, __) => { configDirectory.IsEnabled = true; browseDirectory.IsEnabled = true; };
            // Registering update lets connection-state changes elsewhere re-evaluate this editor,
            // for example when pending work ends.
            connectionStateRefreshers["claude"] = update;
            update();
            connect.Click += async (_, __) =>
            {
                string directory;
                // The folder is normalized again at click time. An invalid folder shows an error
                // with a check-folder hint and stops before setup runs.
                try { (_, directory) = ClaudeConnection.NormalizeConfigDirectory(configDirectory.Text); }
                catch (Exception ex) { ShowConnectionError("Claude Code", ex.Message, feedback, new[] { "폴더 확인" }); return; }
                // Setup receives the executable path, the chosen environment, whether to reuse the
                // existing status line, and the normalized folder.
                await RunServiceSetup("claude", "Claude Code 연결", "Claude Code가 실행되면 같은 환경을 선택해 주세요.", feedback, exe, claudeEnvironment.Environment, existing.IsChecked == true, directory);
            };
            check.Click += async (_, __) =>
            {
                // The selection is saved and enabled state updated before reading; a save failure
                // stops the read and asks the user to save and retry.
                try { SaveExternalDataUrlSelection("claude"); UpdateEnabledState(); }
                catch (Exception ex) { ShowConnectionError("Claude Code", ex.Message, feedback, new[] { "설정을 저장한 뒤 다시 조회해 주세요." }); return; }
                await RunProviderRead("claude", "Claude Code", feedback, disconnect);
            };

            var help = new WrapPanel();
            help.Children.Add(SmallAction("설치 · 로그인 안내 ↗", () => OpenOfficialPage(ClaudeGuideUrl)));
            help.Children.Add(SmallAction("기존 상태 표시줄 연결 ↗", () => OpenOfficialPage("https://code.claude.com/docs/en/statusline")));
            body.Children.Add(help);

            var diagnostics = new LocalizedStackPanel();
            diagnostics.Children.Add(ConnectionText("• 데이터 수신과 구독 한도 제공 여부는 다릅니다. 한도 미제공만으로 계정의 요금제를 판단하지 않습니다.\n• 프로젝트 설정이 상태 표시줄을 덮어쓰거나 실행을 막고 있는지 확인하세요.\n• Free·API 키·웹 전용 사용자는 수동 기록을 이용할 수 있습니다.", 11, "#647070", FontWeights.Normal));
            diagnostics.Children.Add(ConnectionText("WSL은 배포판 기본 사용자의 ~/.claude/settings.json에 연결합니다. Windows 프로그램 실행(interop)이 허용되어 있어야 합니다. WSL의 별도 설정 폴더는 지원하지 않습니다.", 11, "#647070", FontWeights.Normal, new Thickness(0, 8, 0, 0)));
            diagnostics.Children.Add(ConnectionText("실행 확인 성공은 Claude의 실제 데이터 수신이나 백신 허용을 보장하지 않습니다. 차단 팝업이 보이면 보안 프로그램의 진단 로그를 확인하세요. 보호 기능을 끄거나 예외를 등록하지 마세요.", 11, "#647070", FontWeights.Normal, new Thickness(0, 8, 0, 0)));
            // Disconnect reuses RunServiceSetup with a null executable and empty strings in place
            // of the message and environment arguments.
            disconnect.Click += async (_, __) => await RunServiceSetup("claude", "Claude Code", "", feedback, null, "");
            diagnostics.Children.Add(disconnect);
            Details(body, "연결 문제 해결 · 연결 해제", diagnostics);
        }

        // WidgetWindow.ManualUsage.cs (line 288): ReadHiggsfield (GetWebAsync, ObserveProviderAsync); the built copy is RefreshHiggsfieldAsync in WidgetWindow.HiggsfieldRefresh.cs
        /// <summary>
        /// Reads the video service's web credits. Demo mode only simulates and never touches the
        /// network or the saved settings. A new call cancels any read in flight, but it returns at
        /// once if the view is still busy, so a rapid second refresh only cancels the first and
        /// starts nothing.
        /// </summary>
        private async Task ReadHiggsfield()
        {
            if (demo)
            {
                // The simulated snapshot uses the current settings and extras; only the view
                // fields are written.
                higgsfieldView.Snapshot = new HiggsfieldUsageService().Simulate(higgsfieldSettings, extras);
                higgsfieldView.LastSuccess = DateTimeOffset.Now;
                higgsfieldView.Error = null;
                // Demo mode still records an observation with a note that marks it as an example,
                // so the diagnostic display is filled.
                await ObserveProviderAsync("higgsfield", false, null, "웹 구독 연결 예시 — 실제 크레딧 수신 확정이 아님");
                RenderHiggsfield();
                return;
            }
            // Any read in flight is cancelled first. Its own finally block then skips the busy
            // reset and rendering, because it sees the cancellation.
            if (higgsfieldOperation != null) higgsfieldOperation.Cancel();
            if (higgsfieldView.Busy) return;
            higgsfieldOperation = new CancellationTokenSource();
            // The local copy pins this call's source; later checks use it even after a newer call
            // replaces the field.
            var operation = higgsfieldOperation;
            higgsfieldView.Busy = true;
            RenderHiggsfield();
            bool success = false;
            try
            {
                // Settings are copied before the call so edits made during the read cannot change
                // the request.
                var result = await higgsfield.GetWebAsync(CopyHiggsfieldSettings(), operation.Token);
                // A read cancelled after it finished is dropped, so a newer call's results are not
                // overwritten.
                if (operation.IsCancellationRequested) return;
                higgsfieldView.Snapshot = result.Snapshot;
                // A result without a snapshot keeps the previous success time; only a real
                // snapshot counts as success.
                higgsfieldView.LastSuccess = result.Snapshot == null ? higgsfieldView.LastSuccess : DateTimeOffset.Now;
                higgsfieldView.Error = null;
                await ObserveProviderAsync("higgsfield", false, null, null);
                success = result.Snapshot != null;
            }
            catch when (operation.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                if (operation.IsCancellationRequested) return;
                higgsfieldView.Error = HiggsfieldErrorMessage(ex);
                string reason = DiagnosticSanitizer.Sanitize(higgsfieldView.Error, 260);
                // The inner message is appended so keywords from a wrapped exception are also
                // matched.
                string error = ex.Message + " " + (ex.InnerException == null ? "" : ex.InnerException.Message);
                // Checks run in order and the first match wins; "Login required" is tested before
                // the others, so a message containing it and "403" is LoginRequired. A message
                // with none of the keywords is RequestFailed.
                ProviderDiagnosticCode code =
                    error.IndexOf("Login required", StringComparison.OrdinalIgnoreCase) >= 0 ? ProviderDiagnosticCode.LoginRequired :
                    error.IndexOf("cookies", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    error.IndexOf("필요", StringComparison.OrdinalIgnoreCase) >= 0 ? ProviderDiagnosticCode.OptionalFieldMissing :
                    error.IndexOf("influence", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    error.IndexOf("잔액 API", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    error.IndexOf("403", StringComparison.OrdinalIgnoreCase) >= 0 ? ProviderDiagnosticCode.SubscriptionUnavailable :
                    ProviderDiagnosticCode.RequestFailed;
                // The code is recorded together with the sanitized reason, which is cut to at most
                // 260 characters.
                await ObserveProviderAsync("higgsfield", false, code, reason);
            }
            finally
            {
                // Busy is cleared only by a read that was not cancelled; the call that cancelled
                // it owns the busy state.
                if (!operation.IsCancellationRequested) higgsfieldView.Busy = false;
                // The source is disposed and the field cleared only if it still belongs to this
                // call, so a newer call's source is never disposed here.
                if (higgsfieldOperation == operation) { operation.Dispose(); higgsfieldOperation = null; }
                // Rendering and the foreground request happen only for an active service and an
                // uncancelled read; success requires a snapshot.
                if (IsServiceActive("higgsfield") && !operation.IsCancellationRequested)
                {
                    RenderHiggsfield();
                    RefreshLocalExtras();
                    if (success && settings.StayOpenAfterUpdate) BringToForeground();
                }
            }
        }

        // WidgetWindow.Cards.cs (line 287): RequestAutomaticRefresh, used only with RefreshDueAsync
        private void RequestAutomaticRefresh()
        {
            automaticRefreshPending = true;
            // Setting nextRefresh to MinValue makes RefreshDueAsync treat the next run as a full
            // refresh, because any current time is at or after it.
            nextRefresh = DateTimeOffset.MinValue;
            QueueAutomaticRefresh();
        }

        // WidgetWindow.Cards.cs (line 296): QueueAutomaticRefresh, used only with RefreshDueAsync
        private void QueueAutomaticRefresh()
        {
            // Nothing is queued if no refresh is pending, one is already queued, a refresh is
            // running, the window is in demo or exiting, not loaded, or the dispatcher is shutting
            // down.
            if (!automaticRefreshPending || automaticRefreshQueued || refreshing || demo || exiting
                || !IsLoaded || Dispatcher.HasShutdownStarted) return;
            // The queued flag allows at most one dispatcher post at a time; it is cleared as soon
            // as the posted work starts.
            automaticRefreshQueued = true;
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                automaticRefreshQueued = false;
                // State is checked again inside the posted work, because a refresh may have
                // started or the window may be exiting by the time the dispatcher runs it.
                if (!automaticRefreshPending || refreshing || demo || exiting) return;
                await RefreshDueAsync(false);
            }));
        }

        // WidgetWindow.Cards.cs (line 315): RefreshDueAsync (plans, UiGate, the *Card views); the built readers are ReadUsageAsync (WidgetWindow.Reading.cs), RefreshClaudeAsync, RefreshOpenAiAsync and RefreshHiggsfieldAsync
        private async Task RefreshDueAsync(bool manual)
        {
            // A full refresh runs when manual or when the scheduled time has passed. A partial one
            // only retries providers that failed or lack data.
            bool full = manual || DateTimeOffset.Now >= nextRefresh;
            // A partial refresh with no eleven service does nothing.
            if (!full && eleven == null) return;
            // An automatic refresh is put off while UiGate reports busy, and re-queued instead of
            // dropped.
            bool deferAutomatic = !manual && UiGate.Busy();
            if (refreshing || exiting || deferAutomatic)
            {
                if (deferAutomatic) QueueAutomaticRefresh();
                return;
            }
            bool completedAutomatic = false;
            // Set before any reader starts. The finally block clears it, so an exception from a
            // reader cannot leave refreshing stuck.
            refreshing = true;
            try
            {
                if (manual && eleven != null) footer.Text = "Gemini 확인 중...";
                var jobs = new List<Task>();
                // While a Higgsfield operation is running no readers start; only the Higgsfield
                // card is redrawn.
                if (higgsfieldOperation == null)
                {
                    // Each reader runs only when a plan includes its service and either the
                    // refresh is full or that card still needs data; for most cards that means
                    // failures fewer than snapshots, or a pending login.
                    if (plans.Any(p => p.Service == "codex") && (full || CodexCard.Snapshot == null))
                        jobs.Add(ReadCodexCore(manual));
                    if (plans.Any(p => p.Service == "openai") && !string.IsNullOrWhiteSpace(openAiKey)
                        && (full || OpenAiCard.RefreshFailures < OpenAiCard.Snapshots.Length))
                        jobs.Add(ReadOpenAi());
                    if (plans.Any(p => p.Service == "eleven")
                        && (full || ElevenCard.RefreshFailures < ElevenCard.Snapshots.Length || ElevenCard.LoginPending)) jobs.Add(ReadEleven());
                    if (plans.Any(p => p.Service == "higgsfield") && !string.IsNullOrWhiteSpace(secret)
                        && (full || HiggsfieldCard.RefreshFailures < HiggsfieldCard.Snapshots.Length || HiggsfieldCard.LoginPending)) jobs.Add(ReadHiggsfield());
                    if (plans.Any(p => p.Service == "anthropic") && (full || ClaudeCard.Snapshot == null)) jobs.Add(ReadClaude());
                }
                else
                {
                    demoHiggsfieldRevealed = false;
                    if (plans.Any(p => p.Service == "higgsfield"))
                        RenderProvider(HiggsfieldCard);
                }
                // The readers run in parallel. WhenAll waits for all of them and rethrows the
                // first failure; the finally block still runs.
                await Task.WhenAll(jobs);
                // The Higgsfield card is redrawn after the readers finish, and only when no
                // Higgsfield operation is running and a secret is set.
                if (higgsfieldOperation == null && plans.Any(p => p.Service == "higgsfield") && !string.IsNullOrWhiteSpace(secret))
                    RenderProvider(HiggsfieldCard);
                if (full)
                {
                    // Only a full refresh moves the schedule, so a partial retry does not push the
                    // next full refresh later.
                    nextRefresh = DateTimeOffset.Now.AddMinutes(AutomaticRefreshMinutes());
                    if (!manual) completedAutomatic = true;
                }
            }
            finally
            {
                refreshing = false;
                UpdateFooter();
                // After a completed automatic refresh the next one is queued, which continues the
                // automatic cycle.
                if (completedAutomatic) QueueAutomaticRefresh();
            }
        }

        // WidgetWindow.Cards.cs (line 382): ReadCodex; the built copy is ReadUsageAsync("codex") in WidgetWindow.Reading.cs
        private Task ReadCodex()
        {
            return ReadCodexCore(false);
        }

        // WidgetWindow.Cards.cs (line 387): ReadCodexCore (CodexUsageClient, CodexCard); the built copy is ReadUsageAsync("codex") in WidgetWindow.Reading.cs
        private async Task ReadCodexCore(bool manual)
        {
            // The start time is taken before the fetch and used as the success time, so it
            // reflects when the data was requested.
            var started = DateTimeOffset.Now;
            try
            {
                var first = await CodexUsageClient.FetchAsync();
                if (!string.IsNullOrWhiteSpace(first.Plan))
                    settings.CodexPlan = first.Plan;
                // UsageHistory.Record reports whether it changed settings; settings are saved only
                // then.
                if (UsageHistory.Record(settings, "codex", first, started)) TrySaveSettings();
                loginPending = false;
                CodexCard.ConsecutiveProviderFailures = 0;
                CodexCard.StreamError = null;
                CodexCard.Error = null;
                CodexCard.Snapshot = first;
                CodexCard.LastSuccess = started;
                CodexCard.RetryAt = default(DateTimeOffset);
                // The view's snapshot is built from the new fetch; the card fields are set first,
                // so both arguments see the new data.
                CodexCardView.Snapshot = BuildUnifiedCodexSnapshot(first, CodexCard.Snapshot);
                CodexCardView.LastSuccess = started;
                CodexCardView.ConsecutiveProviderFailures = 0;
                CodexCardView.StreamError = null;
                CodexCardView.Error = null;
                CodexCardView.RetryAt = default(DateTimeOffset);
            }
            catch (Exception ex)
            {
                // A manual read shows a shorter blocked-request reason, or the CLI login message
                // as-is; every other case uses the friendly form of the error.
                string reason = manual && ex.Message.Contains("사용량 요청이 차단") ? "OpenAI 응답 차단됨"
                    : manual && ex.Message.Contains("CLI 로그인") ? ex.Message
                    : Friendly(ex);
                // With a previous snapshot, the error becomes a stream error and the old data
                // stays shown; with none, it becomes the card's main error. Exactly one of the two
                // is set.
                CodexCard.StreamError = CodexCard.Snapshot == null ? null : reason;
                CodexCard.ConsecutiveProviderFailures++;
                CodexCard.Error = CodexCard.Snapshot == null ? reason : null;
                // The retry time grows with the number of consecutive failures, using the
                // presentation helper's minutes for that count.
                CodexCard.RetryAt = DateTimeOffset.Now.AddMinutes(UsagePresentation.StaleRetryMinutes(CodexCard.ConsecutiveProviderFailures));
                // The view mirrors the card's failure state, so both show the same retry time and
                // error.
                CodexCardView.StreamError = CodexCard.StreamError;
                CodexCardView.Error = CodexCard.Error;
                CodexCardView.ConsecutiveProviderFailures = CodexCard.ConsecutiveProviderFailures;
                CodexCardView.RetryAt = CodexCard.RetryAt;
            }
            UpdateFooter();
        }

        // WidgetWindow.Cards.cs (line 432): ReadEleven (ElevenSnapshot, ElevenCard); the built copy is ReadUsageAsync("eleven") in WidgetWindow.Reading.cs
        private async Task ReadEleven()
        {
            var started = DateTimeOffset.Now;
            try
            {
                int[] days = ElevenLabsService.RequiredWindows(usagePeriodMode, customPeriodStartDay, customPeriodEndDay);
                // The live fetch starts before the stored data is loaded, so the two run at the
                // same time.
                var latestTask = eleven.TryGetManagedUsageAsync(days);
                // Loading stored data runs on the thread pool to keep file work off the UI thread.
                var stored = await Task.Run(() => LoadFreshElevenStored(IsSelected("eleven")));
                ElevenSnapshot latest = null;
                if (stored.Managed == null)
                {
                    // The live result is awaited only when no stored managed snapshot exists; a
                    // live failure sets the stored error only if none was set.
                    try { latest = await latestTask; }
                    catch (Exception localEx)
                    {
                        if (string.IsNullOrWhiteSpace(stored.Error)) stored.Error = Friendly(localEx);
                    }
                }
                else latestTask.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                var primary = latest ?? stored.Managed;
                // The chosen snapshot is written on the thread pool before the window filters are
                // applied.
                if (primary != null) await Task.Run(() => WriteElevenSnapshot(primary, rolling30DaysHistoryEnabled));
                // Data counts as complete unless the service is selected, a daily snapshot exists,
                // and the daily history lacks actual data for its period.
                bool complete = !IsSelected("eleven") || primary == null || !ElevenLabsService.IsDaily(primary)
                    || DailyUsageHistory.HasCompleteElevenActual(usageHistory, primary, ResolvePeriod(primary.NextReset), DateTimeOffset.Now);
                var enabledManagedWindows = ElevenWindows();
                var selected = ElevenLabsService.ApplyEnabledWindows(primary, enabledManagedWindows);
                var activeLocal = stored.Local == null ? null
                    : ElevenLabsService.ApplyEnabledWindows(stored.Local, enabledManagedWindows);
                // A live result with a fresh managed snapshot targets the view; otherwise the card
                // is the target.
                ProviderView targetView = latest != null && HasFreshManagedSnapshot(activeLocal, selected) ? ElevenCardView : ElevenCard;
                if (selected == null && activeLocal != null)
                {
                    selected = activeLocal;
                }
                else if (selected != null && activeLocal != null && ElevenLabsService.IsDaily(activeLocal))
                {
                    // Local daily rows are merged in only when their label is missing from the
                    // managed snapshot. The list is updated in the loop, so a repeated local label
                    // is added once.
                    var existing = selected.Rows.Select(row => row.Label).ToList();
                    foreach (var row in activeLocal.Rows)
                    {
                        if (existing.Contains(row.Label)) continue;
                        selected.Rows.Add(row);
                        existing.Add(row.Label);
                    }
                    if (string.IsNullOrWhiteSpace(selected.Note))
                        selected.Note = activeLocal.Note;
                }
                if (selected != null)
                {
                    // Windows are applied again after merging so local rows follow the same
                    // enabled-window filter.
                    selected = ElevenLabsService.ApplyEnabledWindows(selected, enabledManagedWindows);
                    string total = selected.Rows.FirstOrDefault(r => r.Label == "전체 기간")?.DisplayValue;
                    string primaryWindow = ElevenPrimaryWindow(selected);
                    // Daily snapshots get a note built from the source and the total row, with a
                    // closing line about estimated amounts. Other snapshots use the success note,
                    // which also receives the stored error.
                    if (ElevenLabsService.IsDaily(selected))
                        selected.Note = (selected.Source == "local-providers" ? (string.IsNullOrWhiteSpace(total) ? "Gemini common AI API · 유료 API 요금 추정" : "Gemini common AI API · 유료 API " + TranslationGlossary.Common(total) + " 추정") : (string.IsNullOrWhiteSpace(total) ? primaryWindow + " 기준 · Gemini 구독 플랜" : primaryWindow + " 기준 · Gemini " + total + " 구독 플랜"))
                            + "\n추가 사용 금액은 Google 공개 API에서 확인되지 않으면 추정 사용액으로 구분합니다.";
                    else
                        selected.Note = ElevenSuccessNote(selected, stored.Error);
                }
                bool selectedOk = selected != null && complete;
                // On success the backoff resets to the configured value; otherwise it grows from
                // the current value using the next failure count.
                ElevenBackoffSeconds = selectedOk ? settings.ElevenBackoffSeconds : FailureRetrySeconds(ElevenBackoffSeconds, ElevenCard.ConsecutiveProviderFailures + 1);
                if (selectedOk)
                {
                    ElevenCardView.Snapshot = selected;
                    ElevenCardView.Error = null;
                    ElevenCardView.RetryAt = default(DateTimeOffset);
                    ElevenCardView.LastSuccess = started;
                    ElevenCardView.ConsecutiveProviderFailures = 0;
                    // When the view is the target, only the view is updated; otherwise the card
                    // gets the same success state.
                    if (!ReferenceEquals(targetView, ElevenCardView))
                    {
                        ElevenCard.Snapshot = selected;
                        ElevenCard.Error = null;
                        ElevenCard.RetryAt = default(DateTimeOffset);
                        ElevenCard.LastSuccess = started;
                        ElevenCard.ConsecutiveProviderFailures = 0;
                    }
                }
                else
                {
                    // The live task's base exception, if any, gives the reason; else the stored
                    // error; else a fixed message about the data source.
                    string failureReason = !string.IsNullOrWhiteSpace(latestTask.Exception?.GetBaseException().Message)
                        ? Friendly(latestTask.Exception.GetBaseException())
                        : stored.Error ?? "Gemini AI Studio에서 공개 지출 데이터를 확인하지 못했습니다. Google 로그인 또는 프로젝트 권한을 확인해 주세요.";
                    // An error is shown only when the view has no snapshot, so earlier data stays
                    // visible after a failure.
                    targetView.Error = ElevenCardView.Snapshot == null ? failureReason : null;
                    targetView.ConsecutiveProviderFailures++;
                    targetView.RetryAt = DateTimeOffset.Now.AddMinutes(UsagePresentation.StaleRetryMinutes(targetView.ConsecutiveProviderFailures));
                    if (!ReferenceEquals(targetView, ElevenCardView)) {
                        ElevenCard.Error = null;
                        ElevenCard.ConsecutiveProviderFailures = targetView.ConsecutiveProviderFailures;
                        ElevenCard.RetryAt = targetView.RetryAt;
                    }
                    // When the live task has finished and the view still has data, the view's
                    // success time is refreshed even though this read counted as a failure.
                    if (ElevenCardView.Snapshot != null && ReferenceEquals(targetView, ElevenCardView) && latestTask.Status != TaskStatus.Running)
                        ElevenCardView.LastSuccess = started;
                }
            }
            catch (Exception ex)
            {
                // An unexpected exception is counted against the card; the view copies its retry
                // state but has its error cleared.
                ElevenBackoffSeconds = FailureRetrySeconds(ElevenBackoffSeconds, ElevenCard.ConsecutiveProviderFailures + 1);
                string failureReason = Friendly(ex);
                ElevenCard.Error = ElevenCardView.Snapshot == null ? failureReason : null;
                ElevenCard.ConsecutiveProviderFailures++;
                ElevenCard.RetryAt = DateTimeOffset.Now.AddMinutes(UsagePresentation.StaleRetryMinutes(ElevenCard.ConsecutiveProviderFailures));
                ElevenCardView.Error = null;
                ElevenCardView.RetryAt = ElevenCard.RetryAt;
                ElevenCardView.ConsecutiveProviderFailures = ElevenCard.ConsecutiveProviderFailures;
            }
            UpdateFooter();
        }

        // WidgetWindow.Settings.cs (line 230): BuildApiKeySettings (SettingsOperation, ConnectionConfiguration); the built copy is the ApiKeySetup editor in WidgetWindow.ApiKeyCodexSetup.cs, created by BuildApiKeySettings in WidgetWindow.Settings.cs
        private void BuildApiKeySettings(StackPanel body, string id)
        {
            bool isEleven = id == "eleven";
            ProviderView view = ViewFor(id);
            ConnectionSteps(body, "API 연결 · 한 번 설정하면 자동 갱신", new string[] {
                isEleven ? "키 발급 페이지에서 API 키를 만드세요." : "조직 소유자 계정으로 Admin API 키를 만드세요.",
                isEleven ? "권한에서 사용자 → 읽기 (User → Read)를 켜세요." : "일반 API 키 대신 조직의 관리자 키를 사용하세요.",
                "아래에 키를 붙여 넣고 ‘연결 확인 후 저장’을 누르세요."
            });
            WrapPanel links = new WrapPanel();
            links.Children.Add(SmallAction(isEleven ? "키 발급 · 권한 설정 ↗" : "관리자 키 발급 ↗", () => OpenOfficialPage(isEleven ? "https://elevenlabs.io/app/settings/api-keys" : "https://platform.openai.com/settings/organization/admin-keys")));
            if (!isEleven) links.Children.Add(SmallAction("사용량 페이지 ↗", () => OpenOfficialPage("https://platform.openai.com/usage")));
            body.Children.Add(links);
            body.Children.Add(ConnectionText(isEleven ? "ElevenLabs API 키" : "OpenAI Admin API 키", 14, "#252827", FontWeights.SemiBold, new Thickness(0, 15, 0, 7)));
            PasswordBox key = new PasswordBox(); AutomationProperties.SetName(key, isEleven ? "ElevenLabs API 키" : "OpenAI Admin API 키"); body.Children.Add(key);
            // Reads the stored key each time it is called, so hints and button states follow later
            // saves and removals.
            Func<string> savedKey = delegate { return isEleven ? eleven.ApiKey : extras.OpenAiAdminApiKey; };
            TextBlock hint = ConnectionText(String.IsNullOrEmpty(savedKey()) ? "붙여 넣은 키는 화면에 표시되지 않습니다." : "저장된 키가 있습니다. 비워 두면 기존 키로 다시 확인합니다.", 10, "#647070", FontWeights.Normal, new Thickness(0, 6, 0, 12));
            body.Children.Add(hint);
            LocalizedButton save = new LocalizedButton { ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Content = "연결 확인 후 저장", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, MinWidth = 150 };
            body.Children.Add(save);
            TextBlock feedback = MakeConnectionFeedback(body);
            connectionStateRefreshers[id] = delegate { RefreshConnectionEditor(id); };
            RefreshConnectionEditor(id);
            StackPanel advanced = new LocalizedStackPanel();
            TextBox budget = null;
            if (!isEleven)
            {
                advanced.Children.Add(ConnectionText("월 예산 (USD · 선택)", 14, "#475256", FontWeights.SemiBold, new Thickness(0, 0, 0, 6)));
                budget = new LocalizedTextBox { Text = extras.OpenAiMonthlyBudgetUsd.HasValue ? extras.OpenAiMonthlyBudgetUsd.Value.ToString("0.##", CultureInfo.InvariantCulture) : "" };
                AutomationProperties.SetName(budget, "OpenAI 월 예산 USD"); advanced.Children.Add(budget);
                advanced.Children.Add(ConnectionText("비우면 사용 금액만 표시합니다. 입력하면 설정 예산에서 사용 금액을 뺍니다. 실제 결제 한도는 바뀌지 않습니다.", 10, "#647070", FontWeights.Normal, new Thickness(0, 6, 0, 12)));
            }
            advanced.Children.Add(ConnectionText(isEleven ? "웹과 API가 함께 사용하는 구독 크레딧입니다. 별도 PAYG 선불 잔액은 포함하지 않습니다." : "UTC 기준 이번 달 조직 전체 API 비용입니다. ChatGPT 구독·선불 잔액은 포함하지 않으며 집계가 지연될 수 있습니다.", 11, "#647070", FontWeights.Normal));
            // Remove is enabled only while a key is stored.
            LocalizedButton remove = new LocalizedButton { ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Content = "저장된 키 삭제 · 연결 해제", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0), IsEnabled = !String.IsNullOrEmpty(savedKey()) };
            advanced.Children.Add(remove);
            Details(body, isEleven ? "표시 범위 · 연결 해제" : "월 예산 · 표시 범위 · 연결 해제", advanced);
            save.Click += delegate
            {
                string text = key.Password.Trim();
                // An empty field means the saved key is tested again; in that case nothing is
                // written to settings.
                bool reuseSavedKey = text.Length == 0;
                if (reuseSavedKey) text = savedKey() ?? "";
                // Both buttons stay disabled until the test finishes, which blocks a second save
                // or a remove during the test.
                save.IsEnabled = false; remove.IsEnabled = false;
                feedback.Text = "";
                Task.Factory.StartNew(delegate
                {
                    // The key is tested off the UI thread; a failure faults the task instead of
                    // throwing here.
                    UsageSnapshot test = isEleven ? eleven.Test(text) : extras.TestOpenAi(text);
                    return test;
                }).ContinueWith(delegate(Task<UsageSnapshot> task)
                {
                    // The continuation runs on the UI synchronization context, so controls are
                    // touched on the UI thread. The password box is cleared whatever the result.
                    key.Clear(); save.IsEnabled = true;
                    if (task.IsFaulted)
                    {
                        AggregateException failure = task.Exception;
                        // The inner exception is shown when present, since the task wraps the
                        // test's exception.
                        Exception error = failure.InnerException ?? failure;
                        feedback.Text = Friendly(error);
                        remove.IsEnabled = !String.IsNullOrEmpty(savedKey());
                        return;
                    }
                    if (!demo && !reuseSavedKey)
                    {
                        try
                        {
                            // The committed copy carries only the new key. The verify delegate
                            // compares both keys in the reloaded settings with it and fails when
                            // another process changed either one.
                            WidgetSettings committed = ConnectionConfiguration.CloneSettings(settings);
                            if (isEleven) { eleven.ApiKey = text; committed.ElevenApiKey = eleven.ApiKey; }
                            else { extras.OpenAiAdminApiKey = text; committed.OpenAiAdminApiKey = extras.OpenAiAdminApiKey; }
                            SettingsOperation.Commit(settings,
                                delegate { return ReloadSettings(); },
                                delegate(WidgetSettings stored)
                                {
                                    if (stored == null) throw new InvalidOperationException();
                                    if (!String.Equals(stored.ElevenApiKey ?? "", committed.ElevenApiKey ?? "", StringComparison.Ordinal) ||
                                        !String.Equals(stored.OpenAiAdminApiKey ?? "", committed.OpenAiAdminApiKey ?? "", StringComparison.Ordinal))
                                        throw new SettingsOperationException("다른 실행 중인 인스턴스가 연결 설정을 변경했습니다. 최신 설정을 확인한 뒤 다시 시도해 주세요.");
                                    // After a verified reload, shared settings, provider settings
                                    // and each sidebar view's connection are replaced from the
                                    // stored copy.
                                    ReplaceSharedSettingsFromDisk(stored);
                                    ApplyProviderSettings(stored, isEleven ? "eleven" : "openai");
                                    foreach (ProviderView changed in SidebarProviderViews) SyncViewConnection(changed, ConnectionForView(stored, changed));
                                    SyncViewConnection(view, isEleven ? ConnectionForEleven(stored) : ConnectionForExtra(stored, id));
                                });
                        }
                        catch (SettingsSaveFailure failure) { feedback.Text = failure.Message; remove.IsEnabled = !String.IsNullOrEmpty(savedKey()); return; }
                        catch (Exception failure) { feedback.Text = Friendly(failure); remove.IsEnabled = !String.IsNullOrEmpty(savedKey()); return; }
                    }
                    remove.IsEnabled = !String.IsNullOrEmpty(savedKey());
                    hint.Text = "저장된 키가 있습니다. 비워 두면 기존 키로 다시 확인합니다.";
                    // Success stores the test snapshot as fresh data, completes the refresh
                    // schedule and redraws, focusing the card only if it is selected.
                    view.Snapshot = task.Result; view.LastSuccess = DateTimeOffset.Now; view.RefreshSchedule.Complete(DateTimeOffset.Now); Render(view, selectedId == id); UpdateFooter();
                }, TaskScheduler.FromCurrentSynchronizationContext());
            };
            remove.Click += delegate
            {
                try
                {
                    if (!demo)
                    {
                        WidgetSettings committed = ConnectionConfiguration.CloneSettings(settings);
                        // Removal clears both the live key and the committed copy, then goes
                        // through the same commit-and-verify step as saving.
                        if (isEleven) { eleven.ApiKey = ""; committed.ElevenApiKey = ""; }
                        else { extras.OpenAiAdminApiKey = ""; committed.OpenAiAdminApiKey = ""; }
                        SettingsOperation.Commit(settings,
                            delegate { return ReloadSettings(); },
                            delegate(WidgetSettings stored)
                            {
                                if (stored == null) throw new InvalidOperationException();
                                if (!String.Equals(stored.ElevenApiKey ?? "", committed.ElevenApiKey ?? "", StringComparison.Ordinal) ||
                                    !String.Equals(stored.OpenAiAdminApiKey ?? "", committed.OpenAiAdminApiKey ?? "", StringComparison.Ordinal))
                                    throw new SettingsOperationException("다른 실행 중인 인스턴스가 연결 설정을 변경했습니다. 최신 설정을 확인한 뒤 다시 시도해 주세요.");
                                ReplaceSharedSettingsFromDisk(stored);
                                ApplyProviderSettings(stored, isEleven ? "eleven" : "openai");
                                foreach (ProviderView changed in SidebarProviderViews) SyncViewConnection(changed, ConnectionForView(stored, changed));
                                SyncViewConnection(view, isEleven ? ConnectionForEleven(stored) : ConnectionForExtra(stored, id));
                            });
                    }
                    // After removal the view drops its success time and refresh schedule and falls
                    // back to cached connection state; this part also runs in demo mode, where
                    // nothing is committed.
                    key.Clear(); view.LastSuccess = null; view.RefreshSchedule.Deactivate(); ApplyCachedConnectionState(view); Render(view, selectedId == id); UpdateFooter(); remove.IsEnabled = false; hint.Text = "붙여 넣은 키는 화면에 표시되지 않습니다.";
                }
                catch (SettingsSaveFailure failure) { feedback.Text = failure.Message; }
                catch (Exception failure) { feedback.Text = Friendly(failure); }
            };
        }

        // WidgetWindow.Settings.cs (line 369): BuildCodexSettings (ConnectionEnvironmentControl, codex.Login); the built copy is the CodexSetup editor in WidgetWindow.ApiKeyCodexSetup.cs with ConnectCodex and TestCodex (WidgetWindow.Reading.cs)
        private void BuildCodexSettings(StackPanel body)
        {
            bool operationFeedback = false;
            UsageSnapshot operationSnapshot = null;
            DateTimeOffset? operationLastSuccess = null;
            string operationError = null;
            Action rememberResult = delegate
            {
                // Takes the view's state only once per operation, so a cancelled login can restore
                // exactly what was shown before it started.
                if (!operationFeedback)
                {
                    operationFeedback = true;
                    operationSnapshot = codexView.Snapshot;
                    operationLastSuccess = codexView.LastSuccess;
                    operationError = codexView.ErrorMessage;
                }
            };
            ConnectionEnvironmentControl environment = AddConnectionEnvironment(body, "codex", settings.CodexWslDistribution);
            ConnectionSteps(body, "설치 확인 → 로그인 확인 → 사용량 확인", new string[] {
                "Codex가 설치되어 있는지 먼저 확인합니다. 없으면 설치 안내를 따라 설치하세요.",
                "설치 후 ‘연결 확인’을 누르세요. 로그인이 필요하면 브라우저에서 로그인합니다.",
                "사용량 확인에 성공하면 연결합니다. 기존 서비스 연결과 이력은 유지됩니다."
            });
            WrapPanel actions = new WrapPanel();
            LocalizedButton check = new LocalizedButton { ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Content = "연결 확인", Margin = new Thickness(0, 0, 8, 8) };
            LocalizedButton login = new LocalizedButton { ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Content = "브라우저로 로그인", Margin = new Thickness(0, 0, 8, 8) };
            LocalizedButton cancel = new LocalizedButton { ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Content = "로그인 취소", Margin = new Thickness(0, 0, 0, 8), Visibility = Visibility.Collapsed };
            LocalizedButton install = new LocalizedButton { ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Content = "Codex 설치 방법 보기", Margin = new Thickness(0, 0, 8, 8), Visibility = Visibility.Collapsed };
            actions.Children.Add(install);
            actions.Children.Add(check);
            actions.Children.Add(login);
            actions.Children.Add(cancel);
            body.Children.Add(actions);

            TextBlock feedback = MakeConnectionFeedback(body);
            CodexBrowserRecovery recovery = new CodexBrowserRecovery();
            WrapPanel recoveryActions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
            LocalizedButton openLoginUrl = new LocalizedButton { ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Content = "브라우저 다시 열기", Margin = new Thickness(0, 0, 8, 8) };
            LocalizedButton copyLoginUrl = new LocalizedButton { ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Content = "로그인 주소 복사", Margin = new Thickness(0, 0, 0, 8) };
            recoveryActions.Children.Add(openLoginUrl);
            recoveryActions.Children.Add(copyLoginUrl);
            body.Children.Add(recoveryActions);
            Action clearRecovery = delegate
            {
                recovery.Clear();
                recoveryActions.Visibility = Visibility.Collapsed;
            };
            clearCodexBrowserRecovery = clearRecovery;
            Action openBrowser = delegate { recovery.Open(login, Clipboard.SetText); };
            openLoginUrl.Click += delegate { openBrowser(); };
            copyLoginUrl.Click += delegate { recovery.Copy(login, Clipboard.SetText); };
            install.Click += delegate { OpenOfficialPage(CodexGuideUrl); };

            WrapPanel officialGuide = new WrapPanel();
            officialGuide.Children.Add(SmallAction("Codex 설치 안내 ↗", () => OpenOfficialPage(CodexGuideUrl)));
            body.Children.Add(officialGuide);
            StackPanel advanced = new LocalizedStackPanel();
            advanced.Children.Add(ConnectionText("자동 검색에 실패한 경우에만 codex.exe를 선택하세요.", 11, "#647070", FontWeights.Normal, new Thickness(0, 0, 0, 8)));
            Grid pathRow = new LocalizedGrid();
            pathRow.ColumnDefinitions.Add(new ColumnDefinition());
            pathRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBox path = new LocalizedTextBox { Text = settings.CodexPath };
            AutomationProperties.SetName(path, "Codex 실행 파일 경로");
            pathRow.Children.Add(path);
            LocalizedButton browse = new LocalizedButton { ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Content = "찾기", Margin = new Thickness(8, 0, 0, 0) };
            Grid.SetColumn(browse, 1); pathRow.Children.Add(browse);
            advanced.Children.Add(pathRow);
            Details(body, "고급 설정 · Codex 실행 파일 위치", advanced);

            Func<bool> installed = delegate { return codex.IsInstalled(); };
            Action updateActions = delegate
            {
                // Comparing with false treats only an explicit not-installed result as missing.
                bool missing = installed().Equals(false);
                check.Visibility = missing ? Visibility.Collapsed : Visibility.Visible;
                install.Visibility = missing ? Visibility.Visible : Visibility.Collapsed;
                login.Visibility = missing ? Visibility.Collapsed : Visibility.Visible;
                // Cancel is shown only while an operation's state has been taken and Codex is
                // installed.
                cancel.Visibility = !missing && operationFeedback ? Visibility.Visible : Visibility.Collapsed;
            };
            Action updateState = delegate { updateActions(); UpdatePreview("codex"); };
            // A changed environment can change whether Codex is found, so both buttons are
            // re-enabled from a fresh check.
            environment.Changed = delegate { updateState(); check.IsEnabled = installed(); login.IsEnabled = installed(); };
            connectionStateRefreshers["codex"] = updateState;
            updateState();

            Action<bool> runLogin = delegate(bool browserLogin)
            {
                // Only one login or check runs at a time; a second click while one is active does
                // nothing.
                if (codexLoginOperation != null) return;
                rememberResult(); check.IsEnabled = false; login.IsEnabled = false; cancel.Visibility = Visibility.Visible;
                recovery.Clear(); recoveryActions.Visibility = Visibility.Collapsed; feedback.Text = "";
                CancellationTokenSource operationToken = new CancellationTokenSource();
                codexLoginOperation = operationToken;
                // The login can report its URL from a background thread, so showing the recovery
                // buttons is posted to the dispatcher.
                Action<string> showLoginUrl = delegate(string url)
                {
                    Dispatcher.BeginInvoke(new Action(delegate { recovery.Show(url); recoveryActions.Visibility = Visibility.Visible; }));
                };
                Task.Factory.StartNew(delegate
                {
                    // The same path runs a browser login or a plain connection check, depending on
                    // which button started it.
                    return browserLogin ? codex.Login(operationToken.Token, showLoginUrl) : codex.CheckConnection(operationToken.Token);
                }).ContinueWith(delegate(Task<UsageSnapshot> task)
                {
                    // The field is cleared only if it still holds this operation's source; the
                    // source is disposed in every case.
                    if (ReferenceEquals(codexLoginOperation, operationToken)) codexLoginOperation = null;
                    operationToken.Dispose();
                    if (task.IsFaulted)
                    {
                        Exception error = task.Exception.InnerException ?? task.Exception;
                        // Cancellation is not an error: the snapshot, success time and error saved
                        // at start are put back.
                        if (error is OperationCanceledException)
                        {
                            codexView.Snapshot = operationSnapshot;
                            codexView.LastSuccess = operationLastSuccess;
                            codexView.ErrorMessage = operationError;
                        }
                        else feedback.Text = Friendly(error);
                    }
                    else
                    {
                        codexView.Snapshot = task.Result; codexView.LastSuccess = DateTimeOffset.Now; codexView.RefreshSchedule.Complete(DateTimeOffset.Now);
                    }
                    // Clearing the flag lets the next operation take a new copy of the view state
                    // and hides the cancel button.
                    operationFeedback = false;
                    updateState(); check.IsEnabled = installed(); login.IsEnabled = installed();
                    Render(codexView, selectedId == "codex"); UpdateFooter();
                }, TaskScheduler.FromCurrentSynchronizationContext());
            };

            path.TextChanged += delegate
            {
                string trimmed = path.Text.Trim();
                string current = settings == null ? "" : (settings.CodexPath ?? "").Trim();
                // Unchanged text, after trimming, does nothing, so programmatic sets of the same
                // path do not save.
                if (trimmed == current) return;
                bool operation = codexLoginOperation != null; login.IsEnabled = false; check.IsEnabled = false;
                // A running login is cancelled before the path changes, since it used the old
                // executable.
                if (operation) CancelCodexLogin();
                try
                {
                    // A copy is edited, stripped of fields not allowed for codex, saved unless in
                    // demo mode, and only then made current; a save failure leaves settings
                    // unchanged.
                    WidgetSettings committed = ConnectionConfiguration.CloneSettings(settings); committed.CodexPath = trimmed; ConnectionConfiguration.RemoveForbidden(committed, "codex");
                    if (!demo) SettingsStore.Save(committed);
                    settings = committed;
                    feedback.Text = "";
                }
                catch (Exception failure) { feedback.Text = Friendly(failure); return; }
                updateState();
                check.IsEnabled = installed(); login.IsEnabled = installed();
            };
            browse.Click += delegate
            {
                WinForms.OpenFileDialog dialog = new WinForms.OpenFileDialog();
                dialog.Filter = "Codex 실행 파일 (codex.exe)|codex.exe|실행 파일 (*.exe)|*.exe|모든 파일 (*.*)|*.*";
                dialog.Title = "Codex 실행 파일 선택";
                dialog.CheckFileExists = true;
                // Setting the text triggers the TextChanged handler above, which saves the new
                // path.
                if (dialog.ShowDialog() == WinForms.DialogResult.OK) path.Text = dialog.FileName;
            };
            login.Click += delegate { runLogin(true); };
            cancel.Click += delegate { CancelCodexLogin(); };
            check.Click += delegate { runLogin(false); };
            body.Children.Add(ConnectionText("Codex 구독 한도와 추가 크레딧을 표시합니다. 일반 ChatGPT 대화의 남은 횟수는 포함하지 않습니다.", 11, "#647070", FontWeights.Normal, new Thickness(0, 16, 0, 0)));
        }

        // WidgetWindow.ServiceConnections.cs (line 134): WaitForServiceRefreshAsync (waits for ProviderView events); the built copy is in WidgetWindow.Reading.cs
        private async Task WaitForServiceRefreshAsync(string id,
            CancellationToken cancellationToken)
        {
            // Tracks whether a manual refresh of this view has begun; Changed events before that
            // belong to earlier work.
            var started = false;
            var previousWork = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            var refreshWaiter = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // Weak handlers, looked up by event name, are added before StartRefresh so the Started
            // event of the new refresh is not missed.
            WeakEventManager<ProviderView, ProviderViewChangedEventArgs>.AddHandler(
                ViewFor(id), "Changed", OnChanged);
            WeakEventManager<ProviderView, ProviderViewStartedEventArgs>.AddHandler(
                ViewFor(id), "Started", OnStarted);
            try
            {
                // The first wait ends when the new refresh raises Changed, after 60 seconds, or on
                // cancellation. WhenAny does not throw when the delay is cancelled.
                StartRefresh(true);
                await Task.WhenAny(refreshWaiter.Task, Task.Delay(
                    TimeSpan.FromSeconds(60), cancellationToken));
                // The second wait ends when earlier work has reported Changed, after 20 seconds,
                // or on cancellation.
                await Task.WhenAny(previousWork.Task, Task.Delay(
                    TimeSpan.FromSeconds(20), cancellationToken));
            }
            finally
            {
                // Handlers are removed in finally, so they are detached even if a wait throws.
                WeakEventManager<ProviderView, ProviderViewChangedEventArgs>.RemoveHandler(
                    ViewFor(id), "Changed", OnChanged);
                WeakEventManager<ProviderView, ProviderViewStartedEventArgs>.RemoveHandler(
                    ViewFor(id), "Started", OnStarted);
            }
            // Cancellation is reported only after the handlers are removed.
            cancellationToken.ThrowIfCancellationRequested();

            void OnChanged(object sender, ProviderViewChangedEventArgs args)
            {
                // Events from any other view are ignored; the view is looked up again each time.
                if (sender != ViewFor(id)) return;
                if (!started) previousWork.TrySetResult(true);
                else refreshWaiter.TrySetResult(true);
            }

            void OnStarted(object sender, ProviderViewStartedEventArgs args)
            {
                // Only a manual start switches later Changed events to the refresh waiter.
                if (sender == ViewFor(id) && args.Manual) started = true;
            }
        }

        // WidgetWindow.ServiceConnections.cs (line 270): ShouldAttemptCodexRead, used only by CanReadCodexCandidateAsync
        /// <summary>
        /// A read is skipped only when there is no known connection, the call is automatic, and a
        /// cached candidate check for the same path and distribution is still valid and found
        /// nothing.
        /// </summary>
        private bool ShouldAttemptCodexRead(DateTimeOffset now, bool manual)
        {
            return HasCodexConnection() || manual || !HasCurrentCodexCandidate(now) ||
                codexCandidateAvailable;
        }

        // WidgetWindow.ServiceConnections.cs (line 281): CanReadCodexCandidateAsync; the built copy is IsCodexAvailableAsync in WidgetWindow.Reading.cs
        /// <summary>
        /// The availability result is cached for 10 minutes against the current path and WSL
        /// distribution; changing either setting invalidates it through HasCurrentCodexCandidate.
        /// </summary>
        private async Task<bool> CanReadCodexCandidateAsync(bool manual)
        {
            var now = DateTimeOffset.Now;
            // A skipped check returns false without starting a probe or changing the cache.
            if (!ShouldAttemptCodexRead(now, manual)) return false;
            var candidate = new CodexService(settings.CodexPath, settings.CodexWslDistribution);
            // The probe uses the current path and distribution and cannot be cancelled.
            var candidateAvailable = await candidate.IsAvailableAsync(CancellationToken.None);
            codexCandidatePath = settings.CodexPath;
            codexCandidateDistribution = settings.CodexWslDistribution;
            // The cache entry holds the path and distribution used and expires 10 minutes after
            // the probe ends.
            codexCandidateExpires = DateTimeOffset.Now.AddMinutes(10);
            codexCandidateAvailable = candidateAvailable;
            // A known connection counts as readable even if the probe found nothing.
            return candidateAvailable || HasCodexConnection();
        }

        // WidgetWindow.ServiceConnections.cs (line 359): VerifyServiceForSelection (called nowhere; waits on the older WaitForServiceRefreshAsync and a WaitForManualReadAsync defined nowhere); the editors verify a service themselves and then call CommitVerifiedServiceSelection
        /// <summary>
        /// First lets any running refresh settle, then starts a manual refresh and returns the
        /// snapshot it produced; the linked token stops both waits when the service connection
        /// lifetime is cancelled.
        /// </summary>
        private async Task<UsageSnapshot> VerifyServiceForSelection(string id)
        {
            // The linked source is disposed when the method leaves, after both waits.
            using (var refreshCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                ServiceConnectionsToken))
            {
                await WaitForServiceRefreshAsync(id, refreshCancellation.Token);
                // Checked between steps so a cancelled lifetime stops before another refresh
                // starts.
                refreshCancellation.Token.ThrowIfCancellationRequested();
                StartRefresh(true);
                await WaitForManualReadAsync(ViewFor(id), refreshCancellation.Token);
                refreshCancellation.Token.ThrowIfCancellationRequested();
                // Returns whatever snapshot the view holds after the manual read; it may be null.
                return ViewFor(id).Snapshot;
            }
        }

        // WidgetWindow.AnalysisPanel.cs (line 336): fragment of OpenUsageHistory: clear button handler (MainActivity); replaced by ClearUsageHistory()
            clear.Click += (s, e) =>
            {
                bool clearedNotices = false;
                // The clear runs in the background; the flag is set only if ClearHistoryBestEffort
                // returns without throwing.
                MainActivity.onBackground(
                    delegate { usageJournal.ClearHistoryBestEffort(); clearedNotices = true; },
                    delegate
                    {
                        // The completion does nothing once the history window is closed, and
                        // always returns false.
                        if (historyWindow == null) return false;
                        ClearUsageHistory();
                        // Notices are saved only when the background clear finished.
                        if (clearedNotices) notices.Save();
                        return false;
                    });
            };

        // WidgetWindow.AnalysisPanel.cs (line 374): fragment of OpenUsageHistory: clear-notices handler (MainActivity, SessionObservation); replaced by usageJournal.ClearNotices()
            clearNotices.Click += (s, e) =>
            {
                // The observation is taken at click time so the guard can tell whether the session
                // changed before the reset runs.
                var observation = new SessionObservation(SessionOriginRole);
                MainActivity.runAction("MainActivity.runDataReset",
                    delegate
                    {
                        usageJournal.ClearHistoryBestEffort();
                        notices.ClearRecent();
                    },
                    () => historyWindow == dialog && observation.IsCurrent());
            };

        // WidgetWindow.UsageTracking.cs (line 113): fragment of BuildNotificationSettingsDialog: test button handler (TestUsageNotices, BrushFromHex); replaced by TestUsageNotification (WidgetWindow.WeeklySummary.cs)
            testButton.Click += (s, e) => {
                try {
                    // A sample low-usage notice at level 4 dated today (yyyyMMdd) is sent with
                    // only low notices enabled; the returned bool says whether the system showed
                    // it.
                    bool canNotify = TestUsageNotices(new[] { new UsageNotice {
                        ServiceId = "codex",
                        Kind = "low",
                        Level = 4,
                        Day = DateTimeOffset.Now.ToString("yyyyMMdd")
                    } }, new UsageTrackingOptions { LowEnabled = true });
                    // The success text says the numbers are examples and nothing was added to
                    // saved history.
                    status.Text = canNotify ? "테스트 알림을 보냈습니다. 예시 숫자이며 저장 기록에는 추가하지 않았습니다. Windows에서 표시하지 않으면 트레이와 Windows 알림 설정을 확인하세요."
                                           : "알림 권한 또는 방해 금지 설정 때문에 Windows에서 표시하지 않았습니다.";
                    status.Foreground = BrushFromHex(canNotify ? "#0F6E56" : "#843126");
                }
                catch {
                    // Any exception gets a fixed message; the exception's own text is not shown.
                    status.Text = "알림을 표시하지 못했습니다. 위젯이 실행 중인지 확인해 주세요.";
                    status.Foreground = BrushFromHex("#843126");
                }
            };

        // WidgetWindow.UsageTracking.cs (line 133): fragment of BuildNotificationSettingsDialog: save handler assigning the read-only usageJournal.Options; replaced by SaveUsageAlertSettings (UsageWidget.cs)
            save.Click += (s, e) => {
                try {
                    bool creditsEnabled = creditEnabled.IsChecked == true, usdEnabled2 = usdEnabled.IsChecked == true;
                    // Thresholds are parsed only for enabled boxes; a disabled box gives null, and
                    // a parse failure throws to the outer catch.
                    double? credits = creditsEnabled ? ParseAbsoluteThreshold(creditThreshold.Text, "크레딧") : (double?)null;
                    double? usd = usdEnabled2 ? ParseAbsoluteThreshold(usdThreshold.Text, "USD") : (double?)null;
                    // The combo box tags are cast to int, so each item's Tag must hold an int.
                    // Forecast stays on only when history is enabled.
                    var next = new UsageTrackingOptions { LowEnabled = lowBox.IsChecked == true, LowThresholdPercent = (int)((ComboBoxItem)thresholdCombo.SelectedItem).Tag,
                        CriticalThresholdPercent = (int)((ComboBoxItem)criticalCombo.SelectedItem).Tag,
                        ResetEnabled = resetBox.IsChecked == true, HistoryEnabled = historyBox.IsChecked == true,
                        ForecastEnabled = historyBox.IsChecked == true && forecastBox.IsChecked == true,
                        HiggsfieldCreditsThreshold = credits, HiggsfieldApiUsdThreshold = usd
                    };
                    // The previous options are kept so a failed persistent update or save can
                    // restore them before rethrowing.
                    var previous = usageJournal.Options;
                    usageJournal.Options = next;
                    try {
                        // The persistent journal is updated too when it is a separate object from
                        // the active one.
                        if (persistentUsageJournal != null && !ReferenceEquals(usageJournal, persistentUsageJournal)) persistentUsageJournal.Options = next;
                    }
                    catch { usageJournal.Options = previous; throw; }
                    try { usageJournal.Save(); } catch { usageJournal.Options = previous; throw; }
                    // The dialog closes only after the save succeeds; any failure shows its
                    // message in the status text instead.
                    dlg.Close();
                    UpdateFooter();
                } catch (Exception ex) { status.Text = ex.Message; status.Foreground = BrushFromHex("#843126"); }
            };

        // WidgetWindow.UsageTracking.cs (line 194): TryFlushUsageTrackingForExitAsync; the built copy is ConfirmUsageHistorySavedAsync in UsageWidget.cs
        async Task<bool> TryFlushUsageTrackingForExitAsync() {
            while (true) {
                try {
                    // ConfigureAwait(true) keeps the recovery dialogs below on the UI thread.
                    await FlushUsageTrackingAsync().ConfigureAwait(true);
                    return true;
                } catch {
                    // Each failure shows a recovery choice; Retry loops back to flush again.
                    switch (ShowUsageSaveRecovery(true)) {
                        case UsageRecoveryChoice.Retry:
                            continue;
                        case UsageRecoveryChoice.Backup: {
                            // The suggested file name includes the local time in yyyyMMdd-HHmm
                            // form.
                            var save = new Microsoft.Win32.SaveFileDialog {
                            Title = "위젯 기록 백업 저장",
                            Filter = "JSON 백업|*.json|모든 파일|*.*",
                            FileName = "evvatra-backup-" + DateTimeOffset.Now.ToString("yyyyMMdd-HHmm") + ".json"
                        };
                            if (save.ShowDialog() == true) {
                                try {
                                    // The persistent journal is checkpointed before export so the
                                    // backup holds its latest entries.
                                    if (persistentUsageJournal != null) CheckpointPersistentJournal();
                                    SettingsStore.ExportWidgetBackup(settings, save.FileName);
                                    return true;
                                } catch { usageTrackingError = "백업 파일을 저장하지 못했습니다."; RefreshDashboardIfOpen(); }
                            }
                            // Cancelling the save dialog also leaves the switch and retries the
                            // flush.
                            break;
                        }
                    // Discard allows exit without saving; any other choice returns false and keeps
                    // the app running.
                    case UsageRecoveryChoice.Discard: return true;
                        default: return false;
                    }
                }
            }
        }

        // WidgetWindow.UsageTracking.cs (line 379): ActiveUsageServices (timings); the built copy is ActiveServiceIds in UsageWidget.cs
        IEnumerable<string> ActiveUsageServices() {
            // Codex is always returned. Higgsfield is checked lazily, so the condition is
            // evaluated when the sequence is enumerated.
            yield return "codex";
            if (ProFeaturesAvailable || timings.Exists(t => t.Id == "higgsfield"))
                yield return "higgsfield";
        }

        // WidgetWindow.StatusFooter.cs (line 26): fragment of CreatePlanLabel: theme subscription through WidgetTextSettings and RefreshStaticText; replaced by TrackPlanLabel (UsageWidget.cs)
            // The theme and window-close subscriptions are added on Loaded and removed on Unloaded
            // or owner Closed; the flag keeps a label that is loaded again from subscribing twice
            // and a second unsubscribe from running twice.
            bool listening = false;
            EventHandler themeChanged = delegate { RefreshStaticText(label); };
            EventHandler ownerClosed = null;
            Action unsubscribe = delegate {
                if (listening) {
                    WidgetTextSettings.ThemeChanged -= themeChanged;
                    Closed -= ownerClosed;
                    listening = false;
                }
            };
            /// <summary>
            /// Closing the owner unsubscribes, so the static ThemeChanged event does not keep the
            /// label alive.
            /// </summary>
            ownerClosed = delegate { unsubscribe(); };
            label.Loaded += delegate {
                if (!listening) {
                    WidgetTextSettings.ThemeChanged += themeChanged;
                    Closed += ownerClosed;
                    listening = true;
                    // Refreshes on load so a theme change made while the label was unloaded is
                    // picked up.
                    RefreshStaticText(label);
                }
            };
            label.Unloaded += delegate { unsubscribe(); };

        // WidgetWindow.StatusFooter.cs (line 265): fragment of CreateRefreshDetailsPopup: popup wiring calling BeginRefresh; replaced by WireRefreshDetailsPopup (UsageWidget.cs)
            refresh.Click += delegate {
                // The popup closes before the refresh starts, so focus returns to the window.
                popup.IsOpen = false;
                BeginRefresh(true);
            };
            content.KeyDown += delegate(object s, KeyEventArgs e) {
                // Return and Space start a refresh from the keyboard just like the button; Handled
                // stops the key from going further.
                if (e.Key != Key.Return && e.Key != Key.Space) return;
                popup.IsOpen = false;
                BeginRefresh(true);
                e.Handled = true;
            };
            /// <summary>
            /// Focus moves into the popup content when it opens so the keys above reach it.
            /// </summary>
            popup.Opened += delegate { content.Focus(); };
            EventHandler closed = null;
            /// <summary>
            /// Closing the window closes the popup; the window handler is removed when the popup
            /// closes.
            /// </summary>
            closed = delegate { popup.IsOpen = false; };
            Closed += closed;
            popup.Closed += delegate { Closed -= closed; };

    }
}
