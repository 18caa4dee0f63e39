using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GardeVio.Contracts;
using GardeVio.UI.Helpers;

namespace GardeVio
{
    /// <summary>
    /// The Statistics tab's body: this user's login events, as the service returns them over
    /// the event pipe, counted by type and by day. It loads when first shown and on Refresh.
    /// </summary>
    public class Stats : UserControl
    {
        private readonly MainForm _owner;
        private readonly Label _lblStatus;
        private readonly Button _btnRefresh;
        private readonly ListView _byType;
        private readonly ListView _byDay;
        private bool _loaded;
        private bool _loading;

        public Stats(MainForm owner)
        {
            _owner = owner;
            BackColor = ColorScheme.SurfaceColor;

            _lblStatus = new Label
            {
                Text = "Statistics load when this tab opens.",
                Font = StyleHelper.CaptionFont,
                ForeColor = ColorScheme.TextMutedColor,
                Location = new Point(0, 6),
                AutoSize = true
            };
            _btnRefresh = new Button
            {
                Text = "Refresh",
                FlatStyle = FlatStyle.Flat,
                Font = StyleHelper.CaptionFont,
                ForeColor = ColorScheme.PrimaryColor,
                Size = new Size(80, 26),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Cursor = Cursors.Hand
            };
            _btnRefresh.FlatAppearance.BorderColor = ColorScheme.PrimaryColor;
            _btnRefresh.Click += async (s, e) => await LoadAsync();

            _byType = CreateList("Event", "Count");
            _byDay = CreateList("Day", "Events");

            Controls.AddRange(new Control[] { _lblStatus, _btnRefresh, _byType, _byDay });
            Resize += (s, e) => LayoutLists();
            VisibleChanged += async (s, e) =>
            {
                if (Visible && !_loaded && IsHandleCreated) await LoadAsync();
            };
            LayoutLists();
        }

        private static ListView CreateList(string first, string second)
        {
            var list = new ListView
            {
                View = View.Details,
                FullRowSelect = true,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                Font = StyleHelper.LabelFont,
                BorderStyle = BorderStyle.FixedSingle
            };
            list.Columns.Add(first, 200);
            list.Columns.Add(second, 80, HorizontalAlignment.Right);
            return list;
        }

        private void LayoutLists()
        {
            _btnRefresh.Location = new Point(Math.Max(0, ClientSize.Width - _btnRefresh.Width), 0);
            int top = 36;
            int half = Math.Max(100, (ClientSize.Width - 10) / 2);
            int height = Math.Max(60, ClientSize.Height - top);
            _byType.SetBounds(0, top, half, height);
            _byDay.SetBounds(half + 10, top, half, height);
        }

        private async Task LoadAsync()
        {
            if (_loading) return;
            _loading = true;
            _btnRefresh.Enabled = false;
            _lblStatus.Text = "Loading login events from the service…";
            try
            {
                List<LoginEvent> events = await _owner.FetchLatestEventsFromServiceAsync(CancellationToken.None);
                if (IsDisposed) return;
                Show(events);
                _loaded = true;
            }
            catch (Exception ex)
            {
                Logger.Log("[Stats] Loading events failed: " + ex.Message);
                if (!IsDisposed) _lblStatus.Text = "Could not load login events: " + ex.Message;
            }
            finally
            {
                _loading = false;
                if (!IsDisposed) _btnRefresh.Enabled = true;
            }
        }

        private void Show(List<LoginEvent> events)
        {
            _byType.BeginUpdate();
            _byType.Items.Clear();
            foreach (var group in events.GroupBy(e => e.EventType ?? "Unknown").OrderByDescending(g => g.Count()))
                _byType.Items.Add(new ListViewItem(new[] { LoginEventLabels.FriendlyEventType(group.Key), group.Count().ToString() }));
            _byType.EndUpdate();

            _byDay.BeginUpdate();
            _byDay.Items.Clear();
            foreach (var group in events.Where(e => e.TimestampDateTime.HasValue)
                                        .GroupBy(e => e.TimestampDateTime.Value.Date)
                                        .OrderByDescending(g => g.Key))
                _byDay.Items.Add(new ListViewItem(new[] { group.Key.ToString("ddd, MMM dd yyyy"), group.Count().ToString() }));
            _byDay.EndUpdate();

            _lblStatus.Text = events.Count == 0
                ? "No login events from the service (is it running?)."
                : $"{events.Count} login events for {Environment.UserName}, updated {DateTime.Now:HH:mm}.";
        }
    }
}
