namespace UsageWidget {
    /// <summary>
    /// An entry of a history "항목" ComboBox, which shows ToString(). The blank entry (no Label)
    /// stands for all metrics; IncludeService names the service too, for when the list spans
    /// every service; a Manual label is the user's own text and is not translated.
    /// </summary>
    internal sealed class HistoryMetricChoice {
        public string ServiceId;
        public string Label;
        public bool Manual;
        public bool IncludeService;

        public override string ToString() {
            if (Label == null) return L.Text("모든 항목");
            if (IncludeService) return WidgetWindow.UsageMetricTitle(ServiceId, Label, Manual);
            return Manual ? Label : L.Text(Label);
        }
    }
}
