/*
 * Unit checks for the shared event labels and for the Telegram and Slack plug-in config files;
 * each config test writes into its own new temp folder. The labels are expected to name listed
 * types, split unlisted ones into words, trim input and fall back on empty input. The Telegram
 * config must survive a round trip and fall back to defaults on unreadable or null JSON. The Slack
 * config must not store the webhook URL as plain text.
 */
using System;
using System.IO;
using GardeVio.Contracts;
using GardeVio.Plugin.Slack;
using GardeVio.Plugin.Telegram;
using Xunit;

namespace GardeVio.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// The folder is left behind after the test; nothing deletes it.
        /// </summary>
        static string TempDir()
        {
            var d = Path.Combine(Path.GetTempPath(), "gv-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        [Fact]
        public void LoginEventLabels_NameListedUnlistedAndEmptyTypes()
        {
            Assert.Equal("First Time Login", LoginEventLabels.FriendlyEventType("FirstTimeLogin"));
            // The type is not in the list, and the expected text splits it at each capital while
            // keeping the capital run "RDP" together.
            Assert.Equal("RDP Test Idle", LoginEventLabels.FriendlyEventType("RDPTestIdle"));
            Assert.Equal("Login Event", LoginEventLabels.FriendlyEventType(""));
            // The surrounding spaces are trimmed before the logon type is looked up.
            Assert.Equal("Remote Desktop Logon", LoginEventLabels.FriendlyLogonType(" 10 "));
            Assert.Equal("Screen Unlock Logon", LoginEventLabels.FriendlyLogonType("Unlock"));
            Assert.Equal("Unknown", LoginEventLabels.FriendlyLogonType("  "));
        }

        [Fact]
        public void TelegramConfig_RoundTripsAndFallsBackToDefaults()
        {
            var dir = TempDir();
            new TelegramPluginConfig { Enabled = true, BotToken = "tok", ChatId = "42", CooldownSeconds = 5 }.Save(dir);
            var back = TelegramPluginConfig.Load(dir);
            Assert.True(back.Enabled);
            Assert.Equal("42", back.ChatId);
            Assert.Equal(5, back.CooldownSeconds);

            string logged = null;
            // With unreadable JSON, Load returns defaults (a cooldown of 30) and reports through
            // the optional logger callback instead of throwing.
            File.WriteAllText(Path.Combine(dir, "config.json"), "{ broken");
            var broken = TelegramPluginConfig.Load(dir, m => logged = m);
            Assert.Equal(30, broken.CooldownSeconds);
            Assert.Contains("load failed", logged);

            // The literal JSON null still yields a default config, with NotifyOnRiskLevel set to
            // "All" and not null.
            File.WriteAllText(Path.Combine(dir, "config.json"), "null");
            Assert.Equal("All", TelegramPluginConfig.Load(dir).NotifyOnRiskLevel);
        }

        [Fact]
        public void SlackConfig_StoresWebhookEncryptedAndReadsItBack()
        {
            var dir = TempDir();
            const string url = "https://hooks.example.test/services/T1/B2/C3";
            new SlackPluginConfig { WebhookUrl = url, CooldownSeconds = 12 }.Save(dir);
            // The Slack plug-in saves to settings.json, while Telegram uses config.json. The host
            // name must not appear anywhere in the raw file.
            var raw = File.ReadAllText(Path.Combine(dir, "settings.json"));
            Assert.DoesNotContain("hooks.example.test", raw);
            var back = SlackPluginConfig.Load(dir);
            Assert.Equal(url, back.WebhookUrl);
            Assert.Equal(12, back.CooldownSeconds);
        }
    }
}
