/*
 * Builds a WPF panel for choosing a backup time and a weekly pattern. It reports every edit to the
 * caller through the changed callback. A bit mask of weekdays is edited by clicking dates in a
 * month grid, or replaced by "every day". Each edit rebuilds a StoreProfile through Rule(), calls
 * changed, redraws the grid and recomputes the next planned run. The profile's RunsOn and DueUtc
 * decide which dates are highlighted and when the next run falls.
 */
using System;
using System.Linq;

namespace FenroVik
{
    public sealed class BackupCalendar : System.Windows.Controls.StackPanel
    {
        /// <summary>
        /// Receives the time text, "Daily" or "Weekly" and the weekday mask after each edit; it is
        /// not called during construction.
        /// </summary>
        private readonly System.Action<string, string, int> changed;
        private readonly System.Windows.Controls.TextBox timeBox = new System.Windows.Controls.TextBox();
        private readonly System.Windows.Controls.ComboBox frequencyBox = new System.Windows.Controls.ComboBox();
        private readonly System.Windows.Controls.TextBlock nextRun = new System.Windows.Controls.TextBlock();
        private readonly System.Windows.Controls.TextBlock monthTitle = new System.Windows.Controls.TextBlock();
        private readonly System.Windows.Controls.Primitives.UniformGrid dates = new System.Windows.Controls.Primitives.UniformGrid { Columns = 7 };
        private readonly System.Windows.Controls.Button previous = new System.Windows.Controls.Button { Content = "<" };
        private readonly System.Windows.Controls.Button next = new System.Windows.Controls.Button { Content = ">" };
        /// <summary>
        /// The culture is read once, so day names, the first day of the week and the date formats
        /// stay fixed for the control's life.
        /// </summary>
        private readonly System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
        /// <summary>
        /// month always holds the first day of the shown month. Bit 1 &lt;&lt; d of weekdays stands
        /// for DayOfWeek d, with Sunday as bit 0. formatting stops the TextChanged handler from
        /// reacting to its own rewrite.
        /// </summary>
        private System.DateTime month; private int weekdays; private bool formatting;
        public BackupCalendar(string time, string frequency, int days, System.Action<string, string, int> changed)
        {
            this.changed = changed; weekdays = days; month = new System.DateTime(System.DateTime.Today.Year, System.DateTime.Today.Month, 1);
            Children.Add(new System.Windows.Controls.TextBlock { Text = "Backup time (24-hour, local to this PC)" });
            timeBox.Text = time; timeBox.Width = 120; timeBox.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; timeBox.Margin = new System.Windows.Thickness(0, 6, 0, 8);
            System.Windows.Automation.AutomationProperties.SetName(timeBox, "Backup time"); Children.Add(timeBox);
            Children.Add(nextRun);
            var content = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(4, 8, 4, 8) };
            var calendar = new System.Windows.Controls.Expander { Header = "Open backup calendar", Content = content, Margin = new System.Windows.Thickness(0, 10, 0, 8) };
            calendar.Expanded += delegate { calendar.Header = "Backup calendar"; }; calendar.Collapsed += delegate { calendar.Header = "Open backup calendar"; }; Children.Add(calendar);
            // Any frequency other than "Weekly", including null, opens as "Every day".
            frequencyBox.ItemsSource = new[] { "Every day", "Selected weekdays" }; frequencyBox.SelectedIndex = frequency == "Weekly" ? 1 : 0; frequencyBox.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            frequencyBox.MinWidth = 180; System.Windows.Automation.AutomationProperties.SetName(frequencyBox, "Repeat"); content.Children.Add(frequencyBox);
            content.Children.Add(new System.Windows.Controls.TextBlock { Text = "Highlighted dates repeat every week. With Selected weekdays, click a date to include or remove its weekday.", TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 8, 0, 10) });
            var calendarPane = new System.Windows.Controls.StackPanel { MaxWidth = 440, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            var header = new System.Windows.Controls.DockPanel();
            System.Windows.Controls.DockPanel.SetDock(previous, System.Windows.Controls.Dock.Left); System.Windows.Controls.DockPanel.SetDock(next, System.Windows.Controls.Dock.Right);
            System.Windows.Automation.AutomationProperties.SetName(previous, "Previous month"); System.Windows.Automation.AutomationProperties.SetName(next, "Next month");
            header.Children.Add(previous); header.Children.Add(next); monthTitle.HorizontalAlignment = System.Windows.HorizontalAlignment.Center; monthTitle.VerticalAlignment = System.Windows.VerticalAlignment.Center; monthTitle.FontWeight = System.Windows.FontWeights.SemiBold; header.Children.Add(monthTitle); calendarPane.Children.Add(header); calendarPane.Children.Add(dates); content.Children.Add(calendarPane);
            previous.Click += delegate { month = month.AddMonths(-1); DrawMonth(); }; next.Click += delegate { month = month.AddMonths(1); DrawMonth(); }; frequencyBox.SelectionChanged += delegate { Update(); };
            // Four typed digits get a colon after the hours. Setting Text raises TextChanged
            // again, and the flag makes that nested call return at once, so Update runs only once.
            // For example, "1225" with the caret at 4 becomes "12:25" with the caret at 5; a caret
            // at 1 stays at 1.
            timeBox.TextChanged += delegate { if (formatting) return; string typed = timeBox.Text; if (typed.Length == 4 && typed.All(c => c >= '0' && c <= '9')) { int caret = timeBox.CaretIndex; formatting = true; try { timeBox.Text = typed.Insert(2, ":"); timeBox.CaretIndex = System.Math.Min(timeBox.Text.Length, caret + (caret < 2 ? 0 : 1)); } finally { formatting = false; } } Update(); };
            DrawMonth(); ShowNextRun();
        }
        bool Daily { get { return frequencyBox.SelectedIndex == 0; } }
        /// <summary>
        /// In daily mode the rule reports 127 (all seven bits) but leaves weekdays as it was, so
        /// switching back to Selected weekdays restores the earlier choice.
        /// </summary>
        StoreProfile Rule() { return new StoreProfile { Time = timeBox.Text, Frequency = Daily ? "Daily" : "Weekly", WeekDays = Daily ? 127 : weekdays }; }
        /// <summary>
        /// The caller is told first; the grid and the next-run text are then rebuilt from the same
        /// rule.
        /// </summary>
        void Update() { var rule = Rule(); changed(rule.Time, rule.Frequency, rule.WeekDays); DrawMonth(); ShowNextRun(); }
        void ShowNextRun()
        {
            TimeSpan local;
            // The exact format needs two-digit hours from 00 to 23 and two-digit minutes, so
            // "1:00" or "24:00" is rejected with the hint.
            if (!TimeSpan.TryParseExact(timeBox.Text, "hh\\:mm", System.Globalization.CultureInfo.InvariantCulture, out local)) { nextRun.Text = "Enter a time from 00:00 to 23:59. You can type four digits, such as 1225."; return; }
            var rule = Rule(); if (rule.WeekDays == 0) { nextRun.Text = "Select at least one weekday in the calendar."; return; }
            // Due times are compared in UTC, while the days to try start from the local date.
            DateTime now = System.DateTime.UtcNow, today = now.ToLocalTime().Date;
            // Trying eight days means that, when today's time has already passed, the same weekday
            // a week later is still reached. The listed weekday names always run Sunday first,
            // taken from the mask, whatever the culture's first day is.
            for (int i = 0; i <= 7; i++) { DateTime date = today.AddDays(i); if (!rule.RunsOn(date)) continue; DateTime due = rule.DueUtc(date); if (due <= now) continue; nextRun.Text = (Daily ? "Every day" : string.Join(", ", System.Linq.Enumerable.Range(0, 7).Where(d => (weekdays & (1 << d)) != 0).Select(d => culture.DateTimeFormat.GetAbbreviatedDayName((System.DayOfWeek)d)))) + " at " + timeBox.Text + "   |   Next planned: " + due.ToLocalTime().ToString("ddd, MMM d, yyyy HH:mm", culture); return; }
        }
        void DrawMonth()
        {
            // The buttons are disabled at January of year 1 and December of year 9999, because
            // AddMonths would go outside the DateTime range there.
            dates.Children.Clear(); monthTitle.Text = month.ToString("MMMM yyyy", culture); previous.IsEnabled = month > System.DateTime.MinValue; next.IsEnabled = month.Year < 9999 || month.Month < 12;
            int first = (int)culture.DateTimeFormat.FirstDayOfWeek;
            for (int i = 0; i < 7; i++) dates.Children.Add(new System.Windows.Controls.TextBlock { Text = culture.DateTimeFormat.GetAbbreviatedDayName((System.DayOfWeek)((first + i) % 7)), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new System.Windows.Thickness(0, 7, 0, 4) });
            // This gives the blank cells before day 1. For example, with Monday (1) as the first
            // day and a month starting on Sunday (0), (0 - 1 + 7) % 7 = 6 blanks.
            int lead = ((int)month.DayOfWeek - first + 7) % 7; for (int i = 0; i < lead; i++) dates.Children.Add(new System.Windows.Controls.Border());
            var rule = Rule(); for (int day = 1; day <= System.DateTime.DaysInMonth(month.Year, month.Month); day++)
            {
                // Highlighting follows rule.RunsOn, so in daily mode every date is shown as
                // scheduled.
                DateTime date = month.AddDays(day - 1); bool selected = rule.RunsOn(date);
                var button = new System.Windows.Controls.Button { Content = day.ToString(culture), Padding = new System.Windows.Thickness(4), Margin = new System.Windows.Thickness(1), MinWidth = 36, MinHeight = 27,
                    Background = selected ? System.Windows.Media.Brushes.RoyalBlue : System.Windows.Media.Brushes.White, Foreground = selected ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Black,
                    FontWeight = date == System.DateTime.Today ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal, Focusable = !Daily, ToolTip = date.ToString("D", culture) };
                System.Windows.Automation.AutomationProperties.SetName(button, date.ToString("D", culture) + (selected ? ", scheduled" : ", unscheduled"));
                // XOR flips the bit for the date's weekday, so clicking any Tuesday adds or
                // removes every Tuesday. Update then replaces all the buttons, this one included.
                button.Click += delegate { if (Daily) return; weekdays ^= 1 << (int)date.DayOfWeek; Update(); }; dates.Children.Add(button);
            }
        }
    }
}
