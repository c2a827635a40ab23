/*
 * Builds the Journal tab from captured round trips, journal entries and the enforcement engine's
 * records. StartJournal sets the shown month and wires account, P&L-view and sort changes.
 * RefreshJournal redraws the month through FillJournal and the selected day through ShowDay, and
 * every navigation method ends in it. Trips are placed on the day they closed, by
 * TradeCapture.PropDay of the exit time, both in the calendar and in the day panel.
 * AskSenseiDayAsync builds its request from the day panel already on screen and stores the reply
 * in that day's post-market entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ObneTix.Hansei.Core;
using ObneTix.Trades;

namespace ObneTix.Hansei.AddOns
{
    /// <summary>The Journal tab: the month's calendar and figures, and one day's detail.</summary>
    public sealed partial class HanseiService
    {
        /// <summary>Rows shown for a selected day; more are counted in MoreText.</summary>
        private const int DayRowsShown = 50;

        /// <summary>
        /// First day of the shown month. It stays at default until StartJournal runs, and until
        /// then RefreshJournal does nothing.
        /// </summary>
        private DateTime _month;
        private string _selectedDay = "";
        /// <summary>
        /// Stops a refresh from re-entering while FillJournal writes the view model, for instance
        /// when FillAccounts sets SelectedAccount and that fires a property change.
        /// </summary>
        private bool _fillingJournal;

        private void StartJournal()
        {
            var today = DateTime.ParseExact(TradeCapture.TodayKey(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
            _month = new DateTime(today.Year, today.Month, 1);
            var journal = Vm.Journal;
            journal.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(JournalVm.SelectedAccount) || e.PropertyName == nameof(JournalVm.CalPnl))
                    RefreshJournal();
            };
            // A sort change redraws only the day panel, since the month figures don't depend on
            // order.
            journal.TradeSortChanged = ShowDay;
        }

        public void PreviousMonth() { _month = _month.AddMonths(-1); RefreshJournal(); }

        public void NextMonth() { _month = _month.AddMonths(1); RefreshJournal(); }

        /// <summary>The trips the journal counts: the picked account's, sim accounts as the settings say.</summary>
        private List<RoundTripTrade> JournalTrades(bool allAccounts = false)
        {
            var account = Vm.Journal.SelectedAccount;
            // Sim trips stay out unless the settings include them. A null selection or the
            // all-accounts entry means no account filter, and allAccounts skips the filter so the
            // account list is built from every account.
            return _capture.Trades()
                .Where(t => _settings.IncludeSimAccounts || !_capture.IsSim(t.Account))
                .Where(t => allAccounts || account == null || account == JournalVm.AllAccounts || t.Account == account)
                .ToList();
        }

        private void RefreshJournal()
        {
            if (_month == default || _fillingJournal) return;
            _fillingJournal = true;
            try { FillJournal(); }
            finally { _fillingJournal = false; }
            // The day panel is drawn after the guard is released, from the trips and entries as
            // they are now.
            ShowDay();
        }

        /// <summary>Selects a calendar day (an empty key clears the selection) and fills its panel.</summary>
        public void SelectDay(string day)
        {
            _selectedDay = day ?? "";
            RefreshJournal();
        }

        private void FillJournal()
        {
            var journal = Vm.Journal;
            if (FillAccounts(journal.AccountOptions, JournalTrades(true), journal.SelectedAccount, a => journal.SelectedAccount = a))
                journal.RaiseHasAccounts();

            // Trips are grouped by the day they closed, so a trip opened one day and closed the
            // next counts only on the second.
            var byDay = JournalTrades().GroupBy(t => TradeCapture.PropDay(t.ExitTimeUtc)).ToDictionary(g => g.Key, g => g.ToList());
            var entries = _store.LoadEntries();
            var locked = new HashSet<string>(FudoshinBridge.Collect().Where(d => d.LockedOut).Select(d => d.TradingDay));
            string Key(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            bool Has(string day, JournalPhase phase) => entries.Any(e => e.TradingDay == day && e.Phase == phase);

            journal.MonthLabel = _month.ToString("MMMM yyyy", CultureInfo.InvariantCulture);
            journal.Calendar.Clear();
            // The grid starts on the Sunday on or before the 1st and ends on the Saturday on or
            // after the month's last day, so it always holds whole weeks. A month that starts on a
            // Wednesday (DayOfWeek 3) begins three days early.
            var first = _month.AddDays(-(int)_month.DayOfWeek);
            var last = _month.AddMonths(1).AddDays(-1);
            last = last.AddDays(6 - (int)last.DayOfWeek);
            for (var d = first; d <= last; d = d.AddDays(1))
            {
                var key = Key(d);
                byDay.TryGetValue(key, out var trips);
                bool traded = trips != null;
                decimal pnl = trips?.Sum(t => t.Pnl) ?? 0;
                bool pre = Has(key, JournalPhase.PreMarket), post = Has(key, JournalPhase.PostMarket);
                // A day is clickable when it has trades, either journal entry or a lockout. The
                // flat label appears only in the P&L view, for a day with an entry but no trades.
                journal.Calendar.Add(new JrCalCellVm
                {
                    TradingDay = key,
                    DayNumber = d.Day.ToString(CultureInfo.InvariantCulture),
                    InMonth = d.Month == _month.Month,
                    Clickable = traded || pre || post || locked.Contains(key),
                    Up = journal.CalPnl && traded && pnl > 0,
                    Down = journal.CalPnl && traded && pnl < 0,
                    ShowPnl = journal.CalPnl && traded,
                    PnlText = traded ? Money(pnl) : "",
                    ShowFlat = journal.CalPnl && !traded && (pre || post),
                    FlatText = "no trades",
                    JournalDot = pre,
                    ReviewDot = post,
                    BreakDot = locked.Contains(key),
                    IsSelected = key == _selectedDay
                });
            }

            // The first eight characters of the month key (year, month and the dash) select the
            // month's own days, so grid days from neighbouring months are left out.
            var inMonth = byDay.Where(kv => kv.Key.StartsWith(Key(_month).Substring(0, 8), StringComparison.Ordinal)).ToList();
            var monthTrips = inMonth.SelectMany(kv => kv.Value).ToList();
            var monthEntries = entries.Where(e => e.TradingDay.StartsWith(Key(_month).Substring(0, 8), StringComparison.Ordinal)).ToList();
            decimal net = monthTrips.Sum(t => t.Pnl);
            string Tone(decimal v) => v > 0 ? "up" : v < 0 ? "down" : "";
            journal.Tiles.Clear();
            void Tile(string num, string label, string tone) => journal.Tiles.Add(new JrTileVm { Num = num, Label = label, Tone = tone });
            Tile(Money(net), "net P&L", Tone(net));
            Tile(inMonth.Count.ToString(), "trading days", "");
            // Days whose trips sum to exactly zero count as neither green nor red.
            Tile(inMonth.Count(kv => kv.Value.Sum(t => t.Pnl) > 0).ToString(), "green days", "up");
            Tile(inMonth.Count(kv => kv.Value.Sum(t => t.Pnl) < 0).ToString(), "red days", "down");
            Tile(monthEntries.Where(e => e.Phase == JournalPhase.PreMarket).Select(e => e.TradingDay).Distinct().Count().ToString(), "journaled days", "");
            Tile(monthEntries.Where(e => e.Phase == JournalPhase.PostMarket).Select(e => e.TradingDay).Distinct().Count().ToString(), "reviewed days", "");

            var scope = journal.MonthLabel + " - " + (journal.SelectedAccount ?? JournalVm.AllAccounts);
            journal.MetricsScope = scope;
            journal.Metrics.Clear();
            journal.HasMetrics = monthTrips.Count > 0;
            journal.MetricsEmpty = monthTrips.Count > 0 ? "" : "No trades in " + scope + ".";
            if (monthTrips.Count > 0)
            {
                var wins = monthTrips.Where(t => t.Pnl > 0).Select(t => t.Pnl).ToList();
                var losses = monthTrips.Where(t => t.Pnl < 0).Select(t => t.Pnl).ToList();
                void Metric(string value, string label, string tone) => journal.Metrics.Add(new JrMetricVm { Value = value, Label = label, Tone = tone });
                // Trips with zero P&L are neither wins nor losses but still count in the
                // denominator: 3 wins among 4 trips, one of them flat, show 75%.
                Metric((100.0 * wins.Count / monthTrips.Count).ToString("0", CultureInfo.InvariantCulture) + "%", "win rate", "");
                Metric(wins.Count > 0 ? Money(wins.Average()) : "-", "average win", "up");
                Metric(losses.Count > 0 ? Money(losses.Average()) : "-", "average loss", "down");
                // Profit factor is gross wins over gross losses, so wins of 300 and losses of -150
                // give 2.00. With no losses a dash is shown, which also avoids dividing by zero.
                Metric(losses.Count > 0 ? (wins.Sum() / -losses.Sum()).ToString("0.00", CultureInfo.InvariantCulture) : "-", "profit factor", "");
                Metric(wins.Count > 0 ? Money(wins.Max()) : "-", "largest win", "up");
                // Losses are negative, so the smallest value is the largest loss.
                Metric(losses.Count > 0 ? Money(losses.Min()) : "-", "largest loss", "down");
            }

            // Analytics are Hansei Cloud's: computed only while the license is usable.
            journal.Analytics.Clear();
            if (journal.CloudEnabled && monthTrips.Count > 0)
            {
                var tagged = new Dictionary<string, decimal>();
                foreach (var t in monthTrips)
                {
                    // A trip's tags come from the post-market entry of the day it closed, looked
                    // up by its TradeKey. A trip with several tags adds its P&L to each, so tag
                    // bars can overlap.
                    var entry = entries.FirstOrDefault(e => e.Phase == JournalPhase.PostMarket && e.TradingDay == TradeCapture.PropDay(t.ExitTimeUtc));
                    if (entry != null && entry.TradeTags.TryGetValue(TradeKey(t), out var tags))
                        foreach (var tag in tags)
                            tagged[tag] = (tagged.TryGetValue(tag, out var sum) ? sum : 0) + t.Pnl;
                }
                var bars = monthTrips.GroupBy(t => t.Instrument).Select(g => (label: g.Key, value: g.Sum(t => t.Pnl)))
                    .Concat(tagged.Select(kv => (label: "Tag: " + kv.Key, value: kv.Value))).ToList();
                // Each bar's length is its share of the largest absolute value: bars of 200 and
                // -100 give 100% and 50%. The list is never empty here, because every month trip
                // yields an instrument bar. The zero check covers all-zero totals.
                decimal max = bars.Max(b => Math.Abs(b.value));
                foreach (var (label, value) in bars)
                    journal.Analytics.Add(new JrBarVm
                    {
                        Label = label, ValueText = Money(value), Good = value >= 0,
                        Pct = max == 0 ? 0 : (double)(Math.Abs(value) / max * 100)
                    });
            }
            journal.HasAnalytics = journal.Analytics.Count > 0;
        }

        private void ShowDay()
        {
            var journal = Vm.Journal;
            journal.HasSelection = _selectedDay.Length > 0;
            journal.SelectedTrades.Clear();
            if (!journal.HasSelection) return;

            var date = DateTime.ParseExact(_selectedDay, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            journal.SelectedTitle = date.ToString("dddd, MMMM d, yyyy", CultureInfo.InvariantCulture);
            var trips = JournalTrades().Where(t => TradeCapture.PropDay(t.ExitTimeUtc) == _selectedDay).ToList();
            var pre = _store.EntryFor(_selectedDay, JournalPhase.PreMarket);
            var post = _store.EntryFor(_selectedDay, JournalPhase.PostMarket);
            var enforcement = FudoshinBridge.Collect().FirstOrDefault(d => d.TradingDay == _selectedDay);
            // Items of every template are passed, so answers can be matched to items that are not
            // in the current checklists.
            var items = _templates.SelectMany(t => t.Items).ToList();

            decimal pnl = trips.Sum(t => t.Pnl);
            var meta = trips.Count > 0 ? new List<string> { Money(pnl) + " - " + trips.Count + " trades" } : new List<string>();
            // Each enforcement event adds one line after the P&L line, with its reason in brackets
            // when it has one.
            foreach (var ev in enforcement?.Events ?? new List<FudoshinBridge.EnfEvent>())
                meta.Add(ev.Time + " " + ev.Action + " " + ev.Account + (string.IsNullOrEmpty(ev.Reason) ? "" : " (" + ev.Reason + ")"));
            journal.DayMeta = string.Join("\n", meta);
            journal.DayMetaPositive = pnl >= 0;

            journal.PrePanel = pre == null ? "" : string.Join("\n", AnswerLines(items, pre.Answers)
                .Concat(new[] { "Readiness " + pre.ReadinessScore + "/100 - " + (pre.Cleared ? "cleared" : "not cleared") }));
            journal.PostPanel = post == null ? "" : string.Join("\n", AnswerLines(items, post.Answers));
            journal.OwnReview = post?.Notes ?? "";
            // A day without trades is explained by a lockout first, then by a pre-market entry
            // that didn't clear; otherwise no reason is shown.
            journal.NoTradeReason = trips.Count > 0 ? ""
                : enforcement?.LockedOut == true ? "Locked out by the enforcement engine - no trades were taken."
                : pre != null && !pre.Cleared ? "Not cleared by the pre-market gate - no trades were taken."
                : "";
            journal.DayEmpty = trips.Count == 0 && pre == null && post == null && enforcement == null;

            var episodes = _capture.EpisodesForDay(_selectedDay);
            // Any sort name other than the two named ones orders by entry time.
            var sorted = journal.TradeSort == "Biggest loss first" ? trips.OrderBy(t => t.Pnl)
                       : journal.TradeSort == "Biggest win first" ? trips.OrderByDescending(t => t.Pnl)
                       : trips.OrderBy(t => t.EntryTimeUtc);
            foreach (var t in sorted.Take(DayRowsShown))
                journal.SelectedTrades.Add(Row(t, episodes, false, post?.TradeTags));
            journal.TradesHeader = trips.Count + " trades";
            journal.HasTrades = trips.Count > 0;
            journal.TradesEmpty = trips.Count > 0 ? "" : "No trades on this day.";
            // Only the first 50 rows are listed, so 63 trips show 50 rows and +13 more trades.
            journal.MoreText = trips.Count > DayRowsShown ? "+" + (trips.Count - DayRowsShown) + " more trades" : "";

            journal.HasSenseiReview = !string.IsNullOrEmpty(post?.SenseiReview);
            journal.SenseiText = post?.SenseiReview ?? "";
            journal.SenseiBtnText = journal.HasSenseiReview ? "Ask Sensei again" : "Get Sensei's review";
        }

        /// <summary>Sends the selected day to Sensei and keeps the reply with its post-market entry.</summary>
        public async Task AskSenseiDayAsync()
        {
            var journal = Vm.Journal;
            // The day is captured before the await, so the reply is stored against the day asked
            // about even if the selection changes meanwhile.
            var day = _selectedDay;
            if (day.Length == 0) return;
            journal.SenseiBusy = true;
            try
            {
                var text = new StringBuilder("Review my trading day " + day + ".\n");
                // The prompt reuses the panel texts and the listed rows, so at most the 50 shown
                // trades go to Sensei.
                text.AppendLine(journal.DayMeta).AppendLine(journal.PrePanel).AppendLine(journal.PostPanel).AppendLine(journal.OwnReview);
                foreach (var row in journal.SelectedTrades)
                    text.AppendLine($"{row.Instrument} {row.Side} {row.Quantity} {row.PnlText} {string.Join(", ", row.AutoTags)}");
                var (ok, reply) = await AskSenseiAsync(text.ToString());
                if (!ok)
                {
                    // On failure the reply is shown as a hint and nothing is stored.
                    journal.SenseiHint = reply;
                    return;
                }
                var entry = _store.EntryFor(day, JournalPhase.PostMarket)
                            ?? new JournalEntry { Id = "post-" + day, TradingDay = day, Phase = JournalPhase.PostMarket };
                entry.SenseiReview = reply;
                _store.UpsertEntry(entry);
                // The panel is redrawn only if the same day is still selected.
                if (day == _selectedDay) ShowDay();
            }
            finally { journal.SenseiBusy = false; }
        }
    }
}
