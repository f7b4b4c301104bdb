/*
 * Holds onboarding progress: a format version, a service id, and shown and completed flags.
 */
using System;
using System.Windows;

namespace UsageWidget {
    internal sealed class OnboardingState {
        public int Version = 1;
        public string ServiceId = "codex";
        public bool Shown;
        public bool Completed;
    }
}
