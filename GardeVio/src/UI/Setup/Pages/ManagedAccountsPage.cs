/*
 * Builds a setup-wizard page that shows each local Windows account as a card and lets the user add
 * an account to the watch list, remove it, or switch its alerts on and off. FillAccountList
 * rebuilds the whole container from ManagedAccountsHelper.GetLocalAccounts each time it runs.
 * CreateAccountCard picks one of three card layouts: IsPrimary is checked first, then IsKnown.
 * Each change goes through TrustedAccountsManager, and the callback runs only when that call
 * reports success. On this page the callback is NotifyServiceSettingsUpdated, which writes one
 * line to a per-user named pipe and logs any failure.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Security.Principal;
using System.Linq;
using System.Threading.Tasks;
using GardeVio.UI.Helpers;
using GardeVio.UI.Controls;
using QRCoder;
using System.Drawing.Imaging;
using AForge.Video.DirectShow;
using AForge.Video;
using Microsoft.Win32;
using System.IO.Pipes;
using System.IO;
using System.Net.Http;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace GardeVio.UI.Setup.Pages
{
    public class ManagedAccountsPage : WizardPage
    {
        /// <summary>
        /// Created in the constructor; RefreshAccountList returns early while it is still null.
        /// </summary>
        private FlowLayoutPanel _accountsContainer;

        public ManagedAccountsPage()
        {
            Title = "Windows Accounts to Monitor";
            Description = "Login AlertX will watch these accounts and alert you on any login.";

            // ℹ️ Info callout panel
            Panel pnlCallout = new Panel
            {
                Location = new Point(20, 10),
                Size = new Size(740, 44),
                BackColor = Color.FromArgb(239, 246, 255),
                Padding = new Padding(14, 10, 14, 10)
            };
            // Redrawn on every repaint, with the rectangle one pixel smaller than the panel so the
            // right and bottom edges stay visible, and a corner radius of 8.
            pnlCallout.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (Pen borderPen = new Pen(ColorScheme.PrimaryColor, 1f))
                {
                    e.Graphics.DrawRoundedRectangle(borderPen, new Rectangle(0, 0, pnlCallout.Width - 1, pnlCallout.Height - 1), 8);
                }
            };
            Label lblCallout = new Label
            {
                Text = "ℹ  These are the Windows user accounts that Login AlertX will watch. The Primary Owner always receives alerts. Additional accounts are optional.",
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = ColorScheme.PrimaryColor,
                Location = new Point(14, 10),
                AutoSize = false,
                Size = new Size(710, 26),
                BackColor = Color.Transparent
            };
            pnlCallout.Controls.Add(lblCallout);
            this.Controls.Add(pnlCallout);

            // TopDown with WrapContents false stacks the cards in one column. Each card takes 80
            // pixels (70 high plus a 10-pixel bottom margin), so a fifth card reaches 400 pixels
            // and AutoScroll adds a scrollbar inside the 330-pixel height.
            _accountsContainer = new FlowLayoutPanel
            {
                Location = new Point(20, 62),
                Size = new Size(760, 330),
                AutoScroll = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                BackColor = Color.Transparent
            };
            this.Controls.Add(_accountsContainer);
        }

        /// <summary>
        /// The list is rebuilt every time the page is shown, so changes made since the last visit
        /// appear.
        /// </summary>
        public override void OnShown()
        {
            RefreshAccountList();
        }

        /// <summary>
        /// Passes NotifyServiceSettingsUpdated as the callback, so each successful change on this
        /// page pings that account's pipe.
        /// </summary>
        public void RefreshAccountList()
        {
            if (_accountsContainer == null) return;
            FillAccountList(_accountsContainer, NotifyServiceSettingsUpdated);
        }

        /// <summary>
        /// Fills a container with one card per local account, for this page and for the main
        /// window's Managed Accounts tab. After each saved change to the watch list,
        /// accountsChanged runs for the account.
        /// </summary>
        internal static void FillAccountList(FlowLayoutPanel container, Func<string, Task> accountsChanged)
        {
            // Matched by ResumeLayout(true) on both exit paths, so the container lays out once
            // rather than once per added card.
            container.SuspendLayout();
            // The old cards are disposed, then removed.
            foreach (Control c in container.Controls.Cast<Control>().ToList())
                c.Dispose();
            // Clears whatever is still listed after the old cards have been disposed.
            container.Controls.Clear();

            var localAccounts = ManagedAccountsHelper.GetLocalAccounts();

            // A null result and an empty list are treated the same: one muted label and no cards.
            if (localAccounts == null || localAccounts.Count == 0)
            {
                Label lblEmpty = new Label
                {
                    Text = "No local Windows accounts were found on this PC.",
                    Font = StyleHelper.DefaultFont,
                    ForeColor = ColorScheme.TextMutedColor,
                    AutoSize = true,
                    BackColor = Color.Transparent,
                    Location = new Point(10, 20)
                };
                container.Controls.Add(lblEmpty);
                container.ResumeLayout(true);
                return;
            }

            foreach (var account in localAccounts)
            {
                Panel card = CreateAccountCard(account, container, accountsChanged);
                container.Controls.Add(card);
            }

            container.ResumeLayout(true);
        }

        /// <summary>
        /// Because IsPrimary is tested before IsKnown, an account with both flags gets the locked
        /// primary layout and no Remove button.
        /// </summary>
        private static Panel CreateAccountCard(LocalAccountInfo account, FlowLayoutPanel container, Func<string, Task> accountsChanged)
        {
            Panel pnl = StyleHelper.CreateCardPanel();
            pnl.Size = new Size(720, 70);
            pnl.Margin = new Padding(0, 0, 0, 10);
            pnl.Padding = new Padding(15, 10, 15, 10);

            // Account icon
            string icon = account.IsPrimary ? "🔒" : "👤";
            Label lblIcon = new Label
            {
                Text = icon,
                Font = new Font("Segoe UI", 20f),
                Location = new Point(15, 15),
                Size = new Size(40, 40),
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleCenter
            };
            pnl.Controls.Add(lblIcon);

            // User info
            Label lblName = new Label
            {
                Text = account.Username,
                Font = new Font("Segoe UI", 10.0f, FontStyle.Bold),
                ForeColor = ColorScheme.TextColor,
                Location = new Point(70, 15),
                AutoSize = true,
                BackColor = Color.Transparent
            };
            pnl.Controls.Add(lblName);

            Label lblDisplay = new Label
            {
                Text = account.DisplayName,
                Font = StyleHelper.CaptionFont,
                ForeColor = ColorScheme.TextMutedColor,
                Location = new Point(70, 38),
                AutoSize = true,
                BackColor = Color.Transparent
            };
            pnl.Controls.Add(lblDisplay);

            if (account.IsPrimary)
            {
                // Checked and disabled, so the primary owner cannot be switched off from this
                // card.
                ModernToggleSwitch toggle = new ModernToggleSwitch
                {
                    Checked = true,
                    Enabled = false,
                    Location = new Point(470, 24)
                };
                pnl.Controls.Add(toggle);

                Label lblBadge = new Label
                {
                    Text = "● Primary Owner",
                    Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                    ForeColor = ColorScheme.SuccessColor,
                    Location = new Point(522, 28),
                    AutoSize = true,
                    BackColor = Color.Transparent
                };
                pnl.Controls.Add(lblBadge);
            }
            else if (account.IsKnown)
            {
                ModernToggleSwitch toggleNotify = new ModernToggleSwitch
                {
                    Checked = account.IsEnabled,
                    Location = new Point(470, 24)
                };
                // One flag per card, captured by the handler below and shared only with that
                // card's switch.
                bool reverting = false;
                // ToggleAccount runs on the UI thread before any await, and the callback is
                // awaited only after it returns true.
                toggleNotify.CheckedChanged += async (s, e) =>
                {
                    // The switch's own revert below raises CheckedChanged again; that saves nothing.
                    if (reverting) return;
                    if (TrustedAccountsManager.ToggleAccount(account.Username, toggleNotify.Checked))
                    {
                        await accountsChanged(account.Username);
                    }
                    else
                    {
                        reverting = true;
                        // If ToggleAccount returns false when switching on, the switch goes back
                        // to off, and the other way round.
                        toggleNotify.Checked = !toggleNotify.Checked; // revert visually
                        reverting = false;
                    }
                };
                pnl.Controls.Add(toggleNotify);

                Button btnRemove = ControlExtensions.CreateModernButton("Remove", ColorScheme.DangerColor, new Point(590, 18), 100);
                btnRemove.Height = 32;
                StyleHelper.ApplyDangerButtonStyle(btnRemove);
                // Only a Yes answer followed by a true result from RemoveAccount changes anything;
                // otherwise the card stays as it was and no message is shown.
                btnRemove.Click += async (s, e) =>
                {
                    if (MessageBox.Show($"Are you sure you want to remove {account.Username} from managed accounts? They will no longer receive notifications.", "Confirm Removal", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    {
                        if (TrustedAccountsManager.RemoveAccount(account.Username))
                        {
                            await accountsChanged(account.Username);
                            // Rebuilt from GetLocalAccounts, so the card is laid out again from
                            // the account's new state.
                            FillAccountList(container, accountsChanged);
                        }
                    }
                };
                pnl.Controls.Add(btnRemove);
            }
            else
            {
                Label lblStatus = new Label
                {
                    Text = "Add to watchlist",
                    Font = StyleHelper.CaptionFont,
                    ForeColor = ColorScheme.TextMutedColor,
                    Location = new Point(470, 25),
                    AutoSize = true,
                    BackColor = Color.Transparent
                };
                pnl.Controls.Add(lblStatus);

                Button btnAdd = ControlExtensions.CreateModernButton("Add Account", ColorScheme.PrimaryColor, new Point(590, 18), 100);
                btnAdd.Height = 32;
                StyleHelper.ApplyPrimaryButtonStyle(btnAdd);
                btnAdd.Click += async (s, e) =>
                {
                    // The dialog is disposed when the block ends, whether it was accepted or
                    // cancelled. Only its result is checked; nothing else is read from it.
                    using (var dlg = new AccountCredentialDialog(account.Username))
                    {
                        if (dlg.ShowDialog(container.FindForm()) == DialogResult.OK)
                        {
                            // Keeps the text after the last backslash of the current identity. For
                            // example, "PC01\alice" becomes "alice", and a name without a
                            // backslash is kept whole.
                            string currentUser = WindowsIdentity.GetCurrent().Name.Split('\\').Last();
                            if (TrustedAccountsManager.AddAccount(account.Username, account.DisplayName, false, currentUser))
                            {
                                await accountsChanged(account.Username);
                                // FillAccountList disposes this card and its button while the
                                // handler is still running. Nothing on the card is used after
                                // this call.
                                FillAccountList(container, accountsChanged);
                                // Shown after the rebuild and built only from the captured
                                // account, not from the disposed card.
                                MessageBox.Show($"Successfully added {account.Username} to managed accounts.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            }
                        }
                    }
                };
                pnl.Controls.Add(btnAdd);
            }

            return pnl;
        }

        /// <summary>
        /// Every exception is caught and logged here, so a missing or slow listener never reaches
        /// the button and switch handlers that await this method.
        /// </summary>
        internal static async Task NotifyServiceSettingsUpdated(string username)
        {
            try
            {
                // Any character that is not a word character or a hyphen becomes an underscore.
                // For example, "john.doe" becomes "john_doe" and gives the pipe name
                // "GardeVioPipe_john_doe".
                string safeName = System.Text.RegularExpressions.Regex.Replace(username, @"[^\w-]", "_");
                string pipeName = "GardeVioPipe_" + safeName;
                using (NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
                {
                    // Waits at most 1000 ms for a server on the local machine. If no server
                    // answers, the timeout exception falls through to the catch below.
                    await pipeClient.ConnectAsync(1000);
                    if (pipeClient.IsConnected)
                    {
                        // AutoFlush sends the line as soon as it is written. Disposing the writer
                        // at the end of the using block also closes the pipe stream it wraps.
                        StreamWriter writer = new StreamWriter(pipeClient);
                        writer.AutoFlush = true;
                        using (writer)
                        {
                            // This single line is the whole message; nothing is read back even
                            // though the pipe is opened InOut.
                            await writer.WriteLineAsync("SETTINGS_UPDATED");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, together with the username.
                Logger.Log($"[ManagedAccountsPage] Failed to notify service of settings update for {username}: {ex.Message}");
            }
        }
    }
}
