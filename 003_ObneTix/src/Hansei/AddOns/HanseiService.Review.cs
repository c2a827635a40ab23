/*
 * Runs the post-market review tab. BuildReview loads the day's saved post-market entry into
 * Vm.Review, and RefreshTrades turns the captured round trips for that day into filtered rows,
 * newest first. Tag edits go through SetTag into _tradeTags, a map keyed by TradeKey that the
 * rows, the copy-tag step and SaveReview all share; SaveReview writes answers, notes and tags back
 * as one entry. TickReview runs on the service timer: it rebuilds on a new day key and refreshes
 * rows when the trade fingerprint changes. AskCoachAsync turns the answers, notes and visible rows
 * into one prompt and sends it through the license proxy.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using ObneTix.Hansei.Core;
using ObneTix.Trades;

namespace ObneTix.Hansei.AddOns
{
    /// <summary>The Review tab: the day's post-market review, its trades and the coach.</summary>
    public sealed partial class HanseiService
    {
        private const string CloudOnly = "Sensei comes with Hansei Cloud - activate a license to add it.";

        /// <summary>
        /// The day key that the review and its tags belong to; TickReview compares it with
        /// TradeCapture.TodayKey() to notice a new day.
        /// </summary>
        private string _reviewDay = "";
        /// <summary>Each trade's tags as edited, by trade key; saved with the review.</summary>
        private Dictionary<string, List<string>> _tradeTags = new Dictionary<string, List<string>>();
        /// <summary>
        /// Every row offers the names from both lists, and a name found in both is shown once.
        /// </summary>
        private List<string> _customTags = new List<string>(), _positiveTags = new List<string>();
        /// <summary>
        /// The summary text the view-model started with, captured in StartReview and shown again
        /// whenever no trade passes the filters.
        /// </summary>
        private string _noTradesLine;
        /// <summary>
        /// The fingerprint from TradesSeen at the last refresh; when a newer one differs,
        /// TickReview refreshes the rows.
        /// </summary>
        private string _tradesSeen = "";
        /// <summary>
        /// Re-entrancy guard: FillAccounts can set SelectedAccount, whose change handler calls
        /// RefreshTrades again, and this flag makes that nested call return at once.
        /// </summary>
        private bool _refreshing;

        private void StartReview()
        {
            _noTradesLine = Vm.Review.TradeSummary;
            // Subscribed once from Start: editing notes marks the review unsaved, and changing the
            // account or sim filter rebuilds the rows.
            Vm.Review.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(ReviewVm.Notes)) Vm.Review.Saved = false;
                if (e.PropertyName == nameof(ReviewVm.SelectedAccount) || e.PropertyName == nameof(ReviewVm.IncludeSim))
                    RefreshTrades();
            };
        }

        private void BuildReview()
        {
            var review = Vm.Review;
            _reviewDay = TradeCapture.TodayKey();
            _customTags = _store.LoadCustomTags();
            _positiveTags = _store.LoadPositiveTags();
            // This is null when nothing was saved for the day; answers, notes and tags then start
            // empty and Saved starts false.
            var entry = _store.EntryFor(_reviewDay, JournalPhase.PostMarket);
            review.TemplateName = _post.Name;
            review.TradingDay = _reviewDay;
            review.Items.Clear();
            foreach (var item in _post.Items)
                review.Items.Add(new ItemVm(item, entry?.Answers.FirstOrDefault(a => a.ItemId == item.Id)) { Changed = () => review.Saved = false });
            review.Notes = entry?.Notes ?? "";
            // ToDictionary and ToList make new collections, so edits to _tradeTags leave the
            // loaded entry's lists alone.
            _tradeTags = (entry?.TradeTags ?? new Dictionary<string, List<string>>()).ToDictionary(kv => kv.Key, kv => kv.Value.ToList());
            review.IncludeSim = _settings.IncludeSimAccounts;
            review.Saved = entry != null;
            RefreshTrades();
        }

        /// <summary>Rebuilds the day when it rolls over, and the rows when the register has new trades.</summary>
        private void TickReview()
        {
            // A new day rebuilds everything, and BuildReview refreshes the rows itself; otherwise
            // only a changed fingerprint refreshes the rows. The journal is refreshed only when
            // one of the two happened.
            if (TradeCapture.TodayKey() != _reviewDay) BuildReview();
            else if (TradesSeen() != _tradesSeen) RefreshTrades();
            else return;
            RefreshJournal();
        }

        private string TradesSeen()
        {
            var trips = _capture.TradesForDay(_reviewDay);
            // Example: 5 trips, 3 of them with MFE known, gives "5/3". The value changes when a
            // trade arrives and also when an existing trip gets its MFE, so late excursion data
            // still redraws the rows.
            return trips.Count + "/" + trips.Count(t => t.Mfe != null);
        }

        /// <summary>
        /// Account, instrument, and the entry and exit times as UTC ticks, joined with "|". Two
        /// trades that match on all four get the same key and share their tags.
        /// </summary>
        private static string TradeKey(RoundTripTrade t) => string.Join("|", t.Account, t.Instrument,
            t.EntryTimeUtc.UtcTicks.ToString(CultureInfo.InvariantCulture), t.ExitTimeUtc.UtcTicks.ToString(CultureInfo.InvariantCulture));

        /// <summary>The rows of the day's trades the filters let through, newest first.</summary>
        private void RefreshTrades()
        {
            if (_refreshing) return;
            _refreshing = true;
            try
            {
                var review = Vm.Review;
                _tradesSeen = TradesSeen();
                // Sorted oldest first, by exit and then entry, so propagation walks the day in
                // time order; the display list is reversed further down.
                var trips = _capture.TradesForDay(_reviewDay).OrderBy(t => t.ExitTimeUtc).ThenBy(t => t.EntryTimeUtc).ToList();
                // The options are rebuilt only when the set of accounts changed. This can change
                // SelectedAccount, and the guard swallows the nested refresh that follows.
                if (FillAccounts(review.AccountOptions, trips, review.SelectedAccount, a => review.SelectedAccount = a))
                    review.RaiseHasAccounts();
                // Copy-tag propagation: an untagged trade starts with the tags of the trade before it.
                List<string> previous = null;
                foreach (var t in trips)
                {
                    var key = TradeKey(t);
                    // Only a key with no entry at all is filled, so a trade whose tags were all
                    // unticked stays empty. This runs over every trip of the day, whatever the
                    // filters. Example: A has [X] and B and C have no entry; B gets [X], then C
                    // copies B.
                    if (!_tradeTags.ContainsKey(key) && _settings.CopyTagPropagation && previous?.Count > 0)
                        _tradeTags[key] = previous.ToList();
                    // When the trade has no entry, previous becomes null, so a gap with
                    // propagation off stops the chain; an empty list also stops it through the
                    // Count check.
                    _tradeTags.TryGetValue(key, out previous);
                }
                var episodes = _capture.EpisodesForDay(_reviewDay);
                // With no selection, or with AllAccounts selected, every account is shown.
                var shown = trips.Where(t => review.SelectedAccount == null || review.SelectedAccount == JournalVm.AllAccounts || t.Account == review.SelectedAccount)
                                 .Where(t => review.IncludeSim || !_capture.IsSim(t.Account))
                                 .Reverse().ToList();
                review.Trades.Clear();
                foreach (var t in shown)
                    review.Trades.Add(Row(t, episodes, true, _tradeTags));
                // The total covers only the shown rows, and a zero total counts as positive.
                decimal total = shown.Sum(t => t.Pnl);
                review.PnlText = shown.Count > 0 ? Money(total) : "";
                review.PnlPositive = total >= 0;
                // Break-even trades count as neither wins nor losses, e.g. "4 trades - 2 wins, 1
                // losses".
                review.TradeSummary = shown.Count > 0
                    ? $"{shown.Count} trades - {shown.Count(t => t.Pnl > 0)} wins, {shown.Count(t => t.Pnl < 0)} losses"
                    : _noTradesLine;
                review.RefreshTradeState();
            }
            finally { _refreshing = false; }
        }

        /// <summary>Puts "All accounts" and the trips' accounts into a picker when they changed; the pick
        /// falls back to all accounts when its account is gone. False when nothing changed.</summary>
        private static bool FillAccounts(ObservableCollection<string> options, IEnumerable<RoundTripTrade> trips, string selected, Action<string> select)
        {
            // AllAccounts always comes first, then the distinct accounts in default string order.
            var accounts = new[] { JournalVm.AllAccounts }.Concat(trips.Select(t => t.Account).Distinct().OrderBy(a => a)).ToList();
            // This compares the lists in order; when they are the same, the picker and its
            // selection are left untouched.
            if (accounts.SequenceEqual(options)) return false;
            options.Clear();
            foreach (var a in accounts) options.Add(a);
            // The current pick is kept if it is still listed; otherwise, including when nothing
            // was picked, it falls back to AllAccounts.
            select(accounts.Contains(selected) ? selected : JournalVm.AllAccounts);
            return true;
        }

        /// <summary>One trade as a row, its tags ticked as the day's tags say; an editable row toggles the trader's tags.</summary>
        private TradeRowVm Row(RoundTripTrade t, IReadOnlyList<PositionEpisode> episodes, bool editable, Dictionary<string, List<string>> dayTags)
        {
            var key = TradeKey(t);
            // If dayTags is null or has no entry for this key, no tag starts ticked.
            List<string> on = null;
            dayTags?.TryGetValue(key, out on);
            var row = new TradeRowVm
            {
                TradeKey = key,
                Instrument = t.Instrument,
                Side = t.Direction.ToString(),
                Quantity = t.Quantity,
                TimeText = $"{t.EntryTimeUtc.ToLocalTime():HH:mm} - {t.ExitTimeUtc.ToLocalTime():HH:mm}",
                EntryText = t.EntryPrice.ToString("0.#####", CultureInfo.InvariantCulture),
                ExitText = t.ExitPrice.ToString("0.#####", CultureInfo.InvariantCulture),
                PnlText = Money(t.Pnl),
                PnlPositive = t.Pnl >= 0,
                Account = t.Account,
                IsSim = _capture.IsSim(t.Account),
                HasExcursion = t.Mfe != null && t.Mae != null,
                MfeText = t.Mfe is decimal mfe ? Money(mfe) : "",
                MaeText = t.Mae is decimal mae ? Money(mae) : "",
                Editable = editable
            };
            foreach (var name in _customTags.Concat(_positiveTags).Distinct())
            {
                TradeTagVm tag = null;
                // tag is declared before it is assigned so the callback can read the checkbox's On
                // state at the moment it is toggled.
                tag = new TradeTagVm(name, on?.Contains(name) == true, editable, () => SetTag(key, name, tag.On));
                row.Tags.Add(tag);
            }
            // The auto tags come from the first position episode with the same account and
            // instrument whose span encloses the trade's entry and exit.
            var ep = episodes.FirstOrDefault(e => e.Account == t.Account && e.Instrument == t.Instrument
                                                  && e.EntryTimeUtc <= t.EntryTimeUtc && t.ExitTimeUtc <= e.ExitTimeUtc);
            if (ep?.StopLoosened == true) row.AutoTags.Add("Stop loosened");
            // "No stop" is added only when the stop state is known, so an episode with unknown
            // stop info adds nothing.
            if (ep != null && ep.StopInfoKnown && !ep.HadStop) row.AutoTags.Add("No stop");
            return row;
        }

        private void SetTag(string key, string name, bool on)
        {
            // The list is created on the first toggle for a trade.
            if (!_tradeTags.TryGetValue(key, out var tags)) _tradeTags[key] = tags = new List<string>();
            // Removing and then adding keeps at most one copy of the name and moves a re-ticked
            // name to the end.
            tags.Remove(name);
            if (on) tags.Add(name);
            Vm.Review.Saved = false;
        }

        /// <summary>
        /// Example: -1234.5 gives "-$1,234.50". The invariant culture keeps the separators the same
        /// on every machine locale.
        /// </summary>
        private static string Money(decimal usd) =>
            (usd < 0 ? "-$" : "$") + Math.Abs(usd).ToString("#,0.00", CultureInfo.InvariantCulture);

        /// <summary>Saves today's post-market review: answers, notes and each trade's tags.</summary>
        public void SaveReview()
        {
            var review = Vm.Review;
            // This reuses the day's stored entry or makes one with the id "post-" plus the day, so
            // repeated saves upsert the same entry.
            var entry = _store.EntryFor(_reviewDay, JournalPhase.PostMarket)
                        ?? new JournalEntry { Id = "post-" + _reviewDay, TradingDay = _reviewDay, Phase = JournalPhase.PostMarket };
            entry.Answers = review.Items.Select(i => i.ToAnswer()).ToList();
            entry.Notes = review.Notes ?? "";
            // The lists are copied, so later tag edits do not change the saved entry object.
            entry.TradeTags = _tradeTags.ToDictionary(kv => kv.Key, kv => kv.Value.ToList());
            _store.UpsertEntry(entry);
            review.Saved = true;
            RefreshJournal();
        }

        /// <summary>Sends the day's review to the hosted coach and shows the reply.</summary>
        public async Task AskCoachAsync()
        {
            var review = Vm.Review;
            review.CoachBusy = true;
            try
            {
                // The prompt has the day, the answers in template order, the notes, and then one
                // line per visible row, with the filters applied, listing its ticked and auto
                // tags.
                var text = new StringBuilder("Coach me on my trading day " + _reviewDay + ".\n");
                foreach (var line in AnswerLines(_post.Items, review.Items.Select(i => i.ToAnswer())))
                    text.AppendLine(line);
                text.AppendLine("Notes: " + review.Notes);
                foreach (var row in review.Trades)
                    text.AppendLine($"{row.Instrument} {row.Side} {row.Quantity} {row.PnlText} {string.Join(", ", row.Tags.Where(t => t.On).Select(t => t.Name).Concat(row.AutoTags))}");
                // The ok flag is dropped, so the license and HTTP failure messages are shown as
                // the coach text too.
                review.CoachText = (await AskSenseiAsync(text.ToString())).text;
                review.HasCoach = true;
            }
            finally { review.CoachBusy = false; }
        }

        /// <summary>One prompt to the hosted coach, behind the license: its reply, or what stopped it.</summary>
        private async Task<(bool ok, string text)> AskSenseiAsync(string prompt)
        {
            // Both an unusable license and a null proxy reply give the CloudOnly message.
            if (!_license.Current.IsUsable) return (false, CloudOnly);
            // The body sent is {"messages":[{"role":"user","content":prompt}]}.
            var messages = JsonSerializer.Serialize(new { messages = new[] { new { role = "user", content = prompt } } });
            var reply = await _license.SenseiProxyAsync(messages);
            if (reply == null) return (false, CloudOnly);
            // Any 2xx status returns the body as the reply; any other status gives a retry message
            // that includes the code.
            return reply.Status >= 200 && reply.Status < 300
                ? (true, reply.Body)
                : (false, "Sensei could not answer right now (HTTP " + reply.Status + "). Try again later.");
        }

        /// <summary>"Prompt: answer" for each answered item.</summary>
        private static IEnumerable<string> AnswerLines(IEnumerable<ChecklistItem> items, IEnumerable<ItemAnswer> answers)
        {
            // When several answers share an item id, the first one wins.
            var byId = answers.GroupBy(a => a.ItemId).ToDictionary(g => g.Key, g => g.First());
            foreach (var item in items)
            {
                if (!byId.TryGetValue(item.Id, out var a)) continue;
                // Number comes first, then Bool, then a non-blank Choice, then Text. Example:
                // Number 4 with ScaleMax 5 gives "4/5"; Bool true gives "Yes" on a YesNo item and
                // "Done" on any other type.
                string text = a.Number is int n ? n + "/" + item.ScaleMax
                            : a.Bool is bool b ? (item.Type == ItemType.YesNo ? (b ? "Yes" : "No") : (b ? "Done" : "Not done"))
                            : !string.IsNullOrWhiteSpace(a.Choice) ? a.Choice
                            : a.Text;
                // Items whose resulting text is blank are left out of the prompt.
                if (!string.IsNullOrWhiteSpace(text)) yield return item.Prompt + ": " + text;
            }
        }
    }
}
