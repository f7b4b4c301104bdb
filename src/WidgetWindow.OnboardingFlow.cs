using System.Windows;

namespace UsageWidget
{
    public partial class WidgetWindow
    {
        /// <summary>
        /// Step 2 looks for an existing setup of the chosen service on this PC.
        /// </summary>
        private void StartOnboardingDiscovery()
        {
            RefreshOnboardingDetection();
        }

        /// <summary>
        /// Step 3: the connection itself happens in the services window; this page reports the
        /// first verified reading (UpdateOnboardingFeedback) and can open that window again.
        /// </summary>
        private void BuildOnboardingVerification()
        {
            string id = onboardingState.ServiceId;
            onboardingBody.Children.Add(ConnectionText(OnboardingName(id), 20, "#252827", FontWeights.SemiBold, new Thickness(0, 0, 0, 14)));
            onboardingFeedback = ConnectionText("", 14, "#252827", FontWeights.Normal, new Thickness(0, 0, 0, 14));
            onboardingBody.Children.Add(onboardingFeedback);
            onboardingBody.Children.Add(ConnectionText(OnboardingText("연결 화면에서 연결 확인이나 기록 저장에 성공하면 이 단계가 자동으로 완료됩니다. 설치나 키 입력만으로는 완료되지 않습니다.", "This step completes on its own after a successful connection check or saved entry in connection settings. An installation or a key alone does not complete it."), 11, "#647070", FontWeights.Normal, new Thickness(0, 0, 0, 18)));
            onboardingBody.Children.Add(ManagementAction(OnboardingText("연결 화면 열기", "Open connection settings"), () => OpenServices(id)));
        }

        /// <summary>
        /// Shows where the chosen service stands. Only a real reading (or, for manual services, a
        /// saved entry) counts: it marks the guide completed and offers the finish button.
        /// </summary>
        private void UpdateOnboardingFeedback()
        {
            if (onboardingFeedback == null || onboardingStep != 2) return;
            string id = onboardingState.ServiceId;
            ProviderView view = ViewFor(id);
            bool manual = id == "gemini" || id == "cursor" || id == "higgsfield-api" || (id == "claude" && !claudeConfigured);
            bool verified = IsServiceActive(id) && ServiceHasSavedConnection(id) &&
                (manual || (view.LastSuccess.HasValue && view.Issue == null && string.IsNullOrEmpty(view.Error)));
            if (verified)
            {
                onboardingFeedback.Text = manual
                    ? OnboardingText("기록을 저장했습니다. 위젯에 기록한 값과 확인 시각이 표시됩니다.", "Your entry is saved. The widget shows the value and when you checked it.")
                    : OnboardingText("첫 사용량을 확인했습니다. 이후에는 위젯에서 자동으로 갱신합니다.", "Your first reading is verified. The widget refreshes it automatically from now on.");
                if (!onboardingState.Completed)
                {
                    onboardingState.Completed = true;
                    PersistOnboarding();
                }
            }
            else if (view.Busy || IsServiceConnectionPending(id))
                onboardingFeedback.Text = OnboardingText("연결을 확인하고 있습니다…", "Checking the connection…");
            else if (view.Issue != null || !string.IsNullOrEmpty(view.Error))
                onboardingFeedback.Text = OnboardingText("연결을 확인해 주세요. ", "Check the connection. ") + L.Text(view.Issue != null ? view.Issue.Title : view.Error);
            else
                onboardingFeedback.Text = OnboardingText("첫 사용량 확인을 기다리고 있습니다. 연결 화면에서 연결을 확인하거나 기록을 저장해 주세요.", "Waiting for your first reading. Check the connection or save an entry in connection settings.");
            if (onboardingFinish != null) onboardingFinish.Visibility = verified ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Runs on the guide's timer while the guide is open. The guide's texts are chosen when it
        /// is built, so a language change rebuilds it; step 3 follows the connection's progress.
        /// </summary>
        private void RefreshOnboardingProgress()
        {
            if (exiting || onboardingWindow == null) { onboardingTimer.Stop(); return; }
            if (onboardingLanguage != L.Language)
            {
                BuildOnboardingShell();
                RenderOnboarding();
                if (onboardingStep == 1) StartOnboardingDiscovery();
                return;
            }
            UpdateOnboardingFeedback();
        }
    }
}
