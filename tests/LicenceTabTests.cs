extern alias app;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using app::GardeVio;
using app::GardeVio.Services;
using app::GardeVio.Services.Licensing;
using app::GardeVio.UI;
using LicenseServerStandIn;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using NotifyBackendStandIn;
using Windows.Services.Store;
using Xunit;
using static GardeVio.Tests.MainWindowTests;
using static GardeVio.Tests.WizardTests;

namespace GardeVio.Tests
{
    /// <summary>
    /// The main window's licence tab against the licence stand-in (tests/App.config points
    /// LicenseServerBaseUrl at it; it refuses everything), the
    /// WhatsApp and Push tab with the Store stand-in made paid by the test itself, and the
    /// notification preferences saved for the service.
    /// </summary>
    [Collection("MainWindow")]
    public class LicenceTabTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "gv-licence-" + Guid.NewGuid().ToString("N"));

        public LicenceTabTests()
        {
            MainWindowTests.UseOwnFolders(_root);
            var settings = new SettingsManager().LoadSettings();
            settings.IsSetupCompleted = true;
            new SettingsManager().SaveSettings(settings);
            StoreStandIn.Reset();
            LicenseManager.SetPremiumActive(false);
        }

        public void Dispose()
        {
            StoreStandIn.Reset();
            LicenseManager.SetPremiumActive(false);
            try { Directory.Delete(_root, true); } catch { }
        }

        [Fact]
        public void SerialKey_RefusedByTheLicenceServer_LeavesTheUserFree_AndTheTabShowsWhy()
        {
            using (var server = new LicenseServer(47834))
            using (var window = new Window())
            {
                var form = window.Form;
                Start(server.Start);
                Click(Field<Button>(form, "btnNavLicense"));
                Field<TextBox>(form, "txtLicenseEmail").Text = "buyer@example.com";
                Field<TextBox>(form, "txtSerialKey").Text = "ABCD-1234-EFGH-5678";

                var boxes = WizardTests.AnsweringMessageBoxes(DialogResult.OK, () =>
                {
                    Click(Field<Button>(form, "btnValidateKey"));
                    PumpUntil(() => Field<Label>(form, "lblPremiumStatus").Text.StartsWith("✗"));
                });

                var status = Field<Label>(form, "lblPremiumStatus");
                Assert.Contains("license-activator.php", server.Requests);
                Assert.Equal("✗ Invalid: License not found", status.Text);
                Assert.True(IsInside(status, Field<Panel>(form, "panelLicense")));
                Assert.Equal(new[] { "Validation failed: License not found" }, boxes);
                Assert.False(LicenseManager.IsPremiumOrTrialActive());
                Assert.False(Field<CheckBox>(form, "chkWhatsAppNotification").Enabled);
            }
        }

        [Fact]
        public void Start_RevalidatesADueServerLicence_WhichTheServersRefusalClears()
        {
            // A serial key activated earlier (the stand-in refuses every activation), last checked 25 h ago.
            var stored = new SettingsManager().LoadSettings();
            stored.SerialKey = "ABCD-1234-EFGH-5678";
            stored.LicenseEmail = "buyer@example.com";
            new SettingsManager().SaveSettings(stored);
            typeof(LicenseManager).GetMethod("SaveLicenseToRegistry", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[]
            {
                new LicenseValidationResult { IsValid = true, IsPremium = true, Source = "Server", ExpiryDateStr = DateTime.UtcNow.AddDays(300).ToString("O") },
                stored.SerialKey, stored.LicenseEmail
            });
            LicenseManager.SetLastCheckDateTime(DateTime.UtcNow.AddHours(-25));
            LicenseManager.ClearCache();
            Assert.True(LicenseManager.IsPremiumActive());

            using (var server = new LicenseServer(47834))
            {
                Start(server.Start);
                using (var window = new Window())
                {
                    // The licence views are built anew, as after the Validate button.
                    Func<string> status = () => Field<Label>(window.Form, "lblPremiumStatus").Text;
                    PumpUntil(() => status() == "Premium: Not Activated");

                    Assert.Contains("license-activator.php", server.Requests);
                    Assert.False(LicenseManager.IsPremiumActive());
                    Assert.Equal("Premium: Not Activated", status());
                }
            }
        }

        [Fact]
        public void Trial_RefusedByTheLicenceServer_ShowsTheServersReason_AndNoTrialStarts()
        {
            using (var server = new LicenseServer(47834))
            using (var window = new Window())
            {
                var form = window.Form;
                Start(server.Start);
                Click(Field<Button>(form, "btnNavLicense"));
                Field<TextBox>(form, "txtLicenseEmail").Text = "buyer@example.com";
                var trial = Field<Button>(form, "btnActivateTrial");

                var boxes = WizardTests.AnsweringMessageBoxes(DialogResult.OK, () =>
                {
                    Click(trial);
                    PumpUntil(() => trial.Enabled);
                });

                Assert.Contains("trial-activator.php", server.Requests);
                Assert.Equal(new[] { "Trial activation failed: License not found" }, boxes);
                Assert.False(LicenseManager.IsTrialActive());
                Assert.False(LicenseManager.IsPremiumOrTrialActive());
            }
        }

        [Fact]
        public void StoreMadePaid_RestoreUnlocksThePremiumToggles_AndTheSavedWhatsAppNumberReachesTheServiceFile()
        {
            // The Store was asked (unpaid) less than 6 h ago, so the window's start does not ask it again.
            LicenseManager.CheckAndValidateLicenseAsync().GetAwaiter().GetResult();
            StoreStandIn.Packaged = true;
            StoreStandIn.GrantAddOn(LicenseManager.PremiumAddOnStoreId);
            using (var window = new Window())
            {
                var form = window.Form;
                var whatsApp = Field<CheckBox>(form, "chkWhatsAppNotification");
                Assert.False(whatsApp.Enabled);

                Click(Field<Button>(form, "btnNavLicense"));
                var linkFormSeen = false;
                var boxes = WizardTests.AnsweringMessageBoxes(DialogResult.OK, () =>
                {
                    Click(Field<Button>(form, "btnRestorePurchases"));
                    PumpUntil(() => whatsApp.Enabled);
                }, () =>
                {
                    // The Store account link form comes first; "Later" closes it.
                    var link = Application.OpenForms.OfType<StoreAccountLinkForm>().FirstOrDefault();
                    if (link != null) { linkFormSeen = true; link.DialogResult = DialogResult.Cancel; }
                });
                Assert.True(linkFormSeen);
                Assert.Contains("License restored successfully!", boxes);
                Assert.True(LicenseManager.IsPremiumActive());
                Assert.True(Field<CheckBox>(form, "chkPushNotification").Enabled);

                Click(Field<Button>(form, "btnNavWhatsAppSettings"));
                whatsApp.Checked = true;
                Field<TextBox>(form, "txtRecipientNumber").Text = " +44 7700 900123 ";
                Click(Field<Button>(form, "btnSaveWhatsApp"));

                var service = ServiceFile();
                Assert.True((bool)service["WhatsAppEnabled"]);
                Assert.Equal("+44 7700 900123", (string)service["WhatsAppRecipientNumber"]);
                Assert.True((bool)service["IsPremium"]);
                Assert.Equal("+44 7700 900123", new SettingsManager().LoadSettings().RecipientNumber);
            }
        }

        [Fact]
        public void FreeUser_PremiumEventTogglesAreLocked_AndSavingKeepsOnlyTheFreeTypes()
        {
            // A list saved back when the user had premium.
            var stored = new SettingsManager().LoadSettings();
            stored.EnabledEventTypes = new List<string> { "SessionLogon", "FirstTimeLogin", "FailedLogon", "BruteForce" };
            new SettingsManager().SaveSettings(stored);

            using (var window = new Window())
            {
                var form = window.Form;
                var toggles = Field<List<(CheckBox toggle, string typeId)>>(form, "_eventTypeToggles");
                foreach (var (toggle, typeId) in toggles)
                {
                    bool free = typeId == "SessionLogon" || typeId == "FirstTimeLogin";
                    Assert.True(free == toggle.Enabled, typeId);
                    Assert.True(free == toggle.Checked, typeId);
                }

                toggles.Single(t => t.typeId == "FirstTimeLogin").toggle.Checked = false;

                Assert.Equal(new[] { "SessionLogon" }, new SettingsManager().LoadSettings().EnabledEventTypes);
                Assert.Equal(new[] { "SessionLogon" }, ServiceFile()["EnabledEventTypes"].ToObject<string[]>());

                // With every card off, no event type is chosen, now and at the next start.
                toggles.Single(t => t.typeId == "SessionLogon").toggle.Checked = false;
            }
            using (var window = new Window())
                Assert.All(Field<List<(CheckBox toggle, string typeId)>>(window.Form, "_eventTypeToggles"), t => Assert.False(t.toggle.Checked, t.typeId));
            Assert.DoesNotContain("SessionLogon", ServiceFile()["EnabledEventTypes"].ToObject<string[]>());
        }

        [Fact]
        public void Preferences_EachChangeIsSavedForTheService_AndStartWithTheSystemSetsTheRunKey()
        {
            using (var window = new Window())
            {
                var form = window.Form;
                Click(Field<Button>(form, "btnNavNotificationPreferences"));
                // Webcam capture is premium: locked for this free user.
                Assert.False(Field<CheckBox>(form, "chkAttachPhoto").Enabled);

                Field<CheckBox>(form, "chkAttachScreenshot").Checked = true;
                Assert.True(new SettingsManager().LoadSettings().AttachScreenshot);
                Assert.True((bool)ServiceFile()["AttachScreenshot"]);

                Field<DateTimePicker>(form, "dtpEmailStartTime").Value = DateTime.Today.AddHours(8).AddMinutes(30);
                Assert.Equal(new TimeSpan(8, 30, 0), new SettingsManager().LoadSettings().EmailStartTime);
                Assert.Equal("08:30:00", (string)ServiceFile()["EmailStartTime"]);

                var startup = Field<CheckBox>(form, "chkStartOnLogin");
                try
                {
                    startup.Checked = true;
                    Assert.True(new SettingsManager().LoadSettings().StartOnLogin);
                    Assert.NotNull(RunValue());
                }
                finally
                {
                    startup.Checked = false;
                }
                Assert.Null(RunValue());
            }
        }

        [Fact]
        public void StoreMadePaid_QrLinking_ShowsTheCodeOfTheBackendsSession_AndListsTheLinkedPhone()
        {
            var stored = new SettingsManager().LoadSettings();
            stored.LicenseEmail = "owner@example.com";
            new SettingsManager().SaveSettings(stored);
            StoreStandIn.Packaged = true;
            StoreStandIn.GrantAddOn(LicenseManager.PremiumAddOnStoreId);
            Assert.True(LicenseProviderFactory.GetProvider().ValidateLicenseAsync().GetAwaiter().GetResult().IsValid);

            // tests/App.config points NotifyBackendUrl at this stand-in.
            using (var backend = new NotifyBackend(47836))
            using (var window = new Window())
            {
                var form = window.Form;
                Start(backend.Start);
                var count = Field<Label>(form, "lblLinkedDeviceCount");
                PumpUntil(() => count.Text == "0 of 5 phones linked");
                Assert.Equal("0 of 5 phones linked", count.Text);

                var qr = Field<PictureBox>(form, "picQrCode");
                Click(Field<Button>(form, "btnLinkPhone"));
                PumpUntil(() => qr.Visible);

                string sessionId = Assert.Single(backend.SessionIds);
                using (var expected = new QrLinkingService().GenerateQrCode("owner@example.com", KeyManager.GetKey(), sessionId))
                    Assert.True(SamePixels(expected, (Bitmap)qr.Image), "the shown code is not the backend session's");

                Assert.Contains("success", NotifyBackendStandIn.Program.Scan(backend.ServiceUrl, sessionId, "Pixel 8"));
                PumpUntil(() => count.Text == "1 of 5 phones linked");

                Assert.Equal("1 of 5 phones linked", count.Text);
                Assert.False(qr.Visible);
                var rows = Field<FlowLayoutPanel>(form, "pnlLinkedDevicesList").Controls.Cast<Control>().ToList();
                Assert.Contains("Pixel 8", Assert.Single(rows).Controls.OfType<Label>().Single().Text);
            }
        }

        // ── helpers ──


        /// <summary>The main window, shown; disposing it exits through the tray.</summary>
        internal sealed class Window : IDisposable
        {
            // The window's await continuations resume on this thread (see WizardTests.UiThread).
            private readonly WizardTests.UiThread _uiThread = new WizardTests.UiThread();
            public readonly MainForm Form = OpenMainForm();
            // Ends the window as the user does (tray, Exit), so the next test's window is the only one.
            public void Dispose() { if (!Form.IsDisposed) MainWindowTests.ExitThroughTray(Form); Application.DoEvents(); Form.Dispose(); _uiThread.Dispose(); }
        }

        private static MainForm OpenMainForm()
        {
            var form = new MainForm();
            form.Show();
            Application.DoEvents();
            return form;
        }

        /// <summary>
        /// Starts a stand-in on the port tests/App.config names; another test run on this machine may
        /// hold that port for a while, so this waits for it.
        /// </summary>
        private static void Start(Action start)
        {
            var sw = Stopwatch.StartNew();
            while (true)
            {
                try { start(); return; }
                catch (System.Net.Sockets.SocketException) when (sw.Elapsed < TimeSpan.FromMinutes(3)) { Thread.Sleep(500); }
            }
        }

        private JObject ServiceFile() =>
            JObject.Parse(File.ReadAllText(Path.Combine(_root, "programdata", "GardeVio", "settings_" + Environment.UserName + ".json")));

        private static object RunValue()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                return key?.GetValue("GardeVio");
        }

        private static void Click(Button button) => button.PerformClick();

        private static bool IsInside(Control control, Control ancestor)
        {
            for (var c = control.Parent; c != null; c = c.Parent)
                if (c == ancestor) return true;
            return false;
        }

        private static bool SamePixels(Bitmap a, Bitmap b)
        {
            if (a.Size != b.Size) return false;
            for (int x = 0; x < a.Width; x += 5)
                for (int y = 0; y < a.Height; y += 5)
                    if (a.GetPixel(x, y).ToArgb() != b.GetPixel(x, y).ToArgb()) return false;
            return true;
        }
    }
}
