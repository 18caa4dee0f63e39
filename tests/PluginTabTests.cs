extern alias app;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using app::GardeVio;
using GardeVio.Contracts;
using GardeVio.Plugin.Slack;
using Newtonsoft.Json.Linq;
using SlackWebhookStandIn;
using Windows.Services.Store;
using Xunit;
using static GardeVio.Tests.MainWindowTests;

namespace GardeVio.Tests
{
    /// <summary>
    /// The Plugins tab as the window builds it from the plug-ins folder (Slack, a paid plug-in),
    /// for a free user and, with the Store stand-in made paid by the test, for a Business plan
    /// user; and the Slack sender against the webhook stand-in.
    /// </summary>
    [Collection("MainWindow")]
    public class PluginTabTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "gv-plugintab-" + Guid.NewGuid().ToString("N"));
        // One certificate per build output (not per temporary folder), so runs do not pile up trusted certificates.
        private static readonly string CertFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "slack-webhook-stand-in");

        public PluginTabTests()
        {
            UseOwnFolders(_root);
        }

        public void Dispose()
        {
            try { Directory.Delete(_root, true); } catch { }
        }

        private static void WaitFor(Func<bool> done, string what)
        {
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out waiting: " + what);
                Application.DoEvents();
                Thread.Sleep(50);
            }
        }

        private static IEnumerable<Control> All(Control root) =>
            root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        private static T Find<T>(Control root, string text) where T : Control =>
            All(root).OfType<T>().FirstOrDefault(c => c.Text == text);

        /// <summary>Runs test on the window's Plugins tab once the plug-ins have loaded, then exits through the tray.</summary>
        private static void OnPluginsTab(Action<MainForm, Panel> test)
        {
            using (var form = new MainForm())
            {
                try
                {
                    form.Show();
                    var tab = Field<Panel>(form, "panelPlugins");
                    WaitFor(() => Field<Task>(form, "_pluginLoadTask").IsCompleted && Find<Label>(tab, "Loading plug-ins…") == null, "the plug-ins to load");
                    Field<Button>(form, "btnNavPlugins").PerformClick();
                    Application.DoEvents();
                    test(form, tab);
                }
                finally
                {
                    var tray = Field<NotifyIcon>(form, "trayIcon");
                    tray?.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Exit").PerformClick();
                }
            }
        }

        private static WebhookServer StartWebhook()
        {
            var server = new WebhookServer(0, CertFolder);
            WebhookServer.Trust(server.Certificate);
            server.Start();
            return server;
        }

        [Fact]
        public void FreeUser_SeesSlackLockedWithBuy_AndTheStoreAnswersNotPurchased()
        {
            OnPluginsTab((form, tab) =>
            {
                var loader = Field<PluginLoader>(form, "_pluginLoader");
                Assert.Contains(loader.UnlicensedPlugins, p => p.Id == "slack");
                Assert.DoesNotContain(loader.LoadedPlugins, p => p.Id == "slack");
                // Locked: no toggle and no Slack settings panel, only the buy button.
                Assert.Empty(Field<Dictionary<string, CheckBox>>(form, "_pluginToggleCards"));
                Assert.Null(Find<Button>(tab, "Send Test Message"));

                Find<Button>(tab, "Buy").PerformClick();
                WaitFor(() => Find<Label>(tab, "Not purchased.") != null, "the purchase answer");
                Assert.Contains(loader.UnlicensedPlugins, p => p.Id == "slack");
            });
        }

        [Fact]
        public void BusinessPlan_SlackLoads_SavesItsWebhook_AndTheTestMessageReachesTheWebhook()
        {
            // The Store stand-in answers paid only for this test: a packaged app whose user owns the Business plan.
            StoreStandIn.Packaged = true;
            StoreStandIn.GrantAddOn(LicenseManager.BusinessAddOnStoreId);
            try
            {
                Assert.True(LicenseManager.CheckAndValidateLicenseAsync(forceValidation: true).GetAwaiter().GetResult().isValid);
                using (var server = StartWebhook())
                {
                    OnPluginsTab((form, tab) =>
                    {
                        var slack = Field<PluginLoader>(form, "_pluginLoader").GetPlugin("slack");
                        Assert.NotNull(slack);

                        var toggle = Field<Dictionary<string, CheckBox>>(form, "_pluginToggleCards")["slack"];
                        Assert.True(toggle.Enabled);
                        toggle.Checked = true;
                        Assert.Contains("slack", new SettingsManager().LoadSettings().EnabledPlugins);

                        string url = server.BaseUrl + "services/T0001/B0001/stand1n";
                        var panel = slack.GetSettingsPanel();
                        Assert.Contains(panel, All(tab));
                        Field<TextBox>(panel, "_txtWebhookUrl").Text = url;
                        Find<Button>(tab, "Save").PerformClick();
                        Assert.NotNull(Find<Label>(tab, "Slack settings saved."));
                        Assert.Equal(url, SlackPluginConfig.Load(Path.Combine(PluginLoader.PluginDataRoot, "slack")).WebhookUrl);

                        Find<Button>(panel, "Send Test Message").PerformClick();
                        // The post is what counts here: under Mono the window's own status line comes back through the
                        // process's first UI thread, which need not be this test's.
                        WaitFor(() => server.Received.Count == 1, "the test message at the webhook");
                        var message = JObject.Parse(server.Received.Single()).ToString();
                        Assert.Contains(LoginEventLabels.FriendlyEventType("SessionLogon"), message);
                        Assert.Contains(Environment.UserName, message);
                        Assert.Contains("127.0.0.1 (Local)", message);
                        Assert.Contains("This is a test notification", message);
                    });
                }
            }
            finally
            {
                StoreStandIn.Reset();
                LicenseManager.SetPremiumActive(false);
            }
        }

        [Fact]
        public async Task SlackAlert_SkipsEventsBelowTheRiskLevelAndWithinTheCooldown_AndRecordsItsPost()
        {
            using (var server = StartWebhook())
            {
                string dir = Path.Combine(_root, "slack");
                new SlackPluginConfig { WebhookUrl = server.BaseUrl + "services/T0001/B0001/stand1n", NotifyOnRiskLevel = "HighOnly", CooldownSeconds = 120 }.Save(dir);
                var slack = new SlackPlugin();
                slack.Initialize(dir, null);
                Assert.False(await slack.SendAsync(new LoginEventDto { EventType = "SessionLogon", Username = "alice", RiskLevel = "Normal" }));
                Assert.True(await slack.SendAsync(new LoginEventDto { EventType = "BruteForce", Username = "alice", RiskLevel = "High" }));
                Assert.False(await slack.SendAsync(new LoginEventDto { EventType = "BruteForce", Username = "alice", RiskLevel = "High" }));
                Assert.Single(server.Received);
                Assert.InRange(SlackPluginConfig.Load(dir).LastNotificationSentUtc, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
            }
        }

        [Fact]
        public async Task SlackSender_PostsTheEventsFields_AndRetriesA5xxOnce()
        {
            using (var server = StartWebhook())
            {
                string url = server.BaseUrl + "services/T0001/B0001/stand1n";
                var evt = new LoginEventDto
                {
                    EventType = "FailedLogon", Username = "alice", MachineName = "PC-7", Timestamp = new DateTime(2026, 3, 4, 5, 6, 7),
                    LogonType = "10", IpAddress = "203.0.113.7", GeoCountry = "FR", RiskLevel = "High", AnomalyScore = 0.91f,
                    Reasons = "Unusual hour"
                };

                server.Outages = 1;
                Assert.True(await new SlackSender().SendAsync(url, evt, CancellationToken.None));
                Assert.Equal(2, server.Posts);
                var attachment = JObject.Parse(server.Received.Single())["attachments"][0];
                Assert.Equal("#E53E3E", (string)attachment["color"]);
                string blocks = attachment["blocks"].ToString();
                foreach (var field in new[] { "alice", "203.0.113.7 (FR)", "High  (Score: 0.91)", "Unusual hour",
                                              LoginEventLabels.FriendlyLogonType("10"), "Wed, Mar 04 2026  05:06:07" })
                    Assert.Contains(field, blocks);

                // Two outages in a row: one retry, then the send gives up.
                server.Outages = 2;
                Assert.False(await new SlackSender().SendAsync(url, evt, CancellationToken.None));
                Assert.Equal(4, server.Posts);
                Assert.Single(server.Received);
            }
        }
    }
}
