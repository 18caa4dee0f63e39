/*
 * Builds the setup wizard page where the user picks a Free, Personal or Business plan and, for the
 * paid plans, activates a license by Store purchase, Store restore, or a serial key with an email.
 * Plan cards sit at the top of a root panel. Below them an activation panel, shown only while a
 * paid plan is selected, holds two docked panels: one for entering a license and one summarising
 * an active license. RenderLicenseState shows one of the two, based on LicenseManager's active
 * flag and source. A gear menu on the summary card rewrites its three buttons for each license
 * source and acts on the string in each button's Tag. ValidatePage lets the wizard move on once a
 * license is active, or after the user agrees to continue as Free, in which case saved serial
 * credentials are cleared unless the license came from the Store.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;
using GardeVio;
using GardeVio.UI.Helpers;

namespace GardeVio.UI.Setup.Pages
{
    /// <summary>
    /// LicensePage — unified setup page matching the settings License panel layout.
    /// All action buttons use ModernButton.
    /// </summary>
    public class LicensePage : WizardPage
    {
        // ── State ──
        private enum LicenseMode { NotLicensed, StoreLicensed, SerialLicensed }
        /// <summary>
        /// Which plan card is highlighted. Free hides the activation area, Personal and Business
        /// show it, and Business makes Subscribe request the business add-on.
        /// </summary>
        private enum SelectedPlan { Free, Personal, Business }
        /// <summary>
        /// True when the last RenderLicenseState found an active Store or Server license. While it
        /// holds, ValidatePage lets the wizard advance without asking anything.
        /// </summary>
        private bool isValidated;
        /// <summary>
        /// Whether the key line shows the full serial key. Each serial-licensed render resets it to
        /// masked, and the eye button flips it.
        /// </summary>
        private bool _keyRevealed;
        /// <summary>
        /// Performs purchases and validations. Its IsStoreContext decides whether the Store card is
        /// shown and which gear options the serial state offers.
        /// </summary>
        private GardeVio.Services.Licensing.ILicenseProvider _licenseProvider;

        // ── Tooltip ──
        private ToolTip _tooltip;

        // ── Root panel (full layout) ──
        private Panel _root;

        // ── Not-Licensed panel → Store card + Serial Key card ──
        private Panel  _pnlNotLicensed;
        private Panel  _cardStore;          // Left: Microsoft Store option
        private Panel  _cardSerial;         // Right: Serial Key
        private Button _btnSubscribe;
        private Button _btnRestore;
        /// <summary>
        /// The key and email inputs live inside wrapper panels (see _keyFieldPanel), so layout code
        /// moves and sizes the wrappers, not these boxes.
        /// </summary>
        private TextBox _txtKey;
        private TextBox _txtEmail;
        private Button _btnValidate;
        /// <summary>
        /// Shows a short failure mark under the Activate button. It stays empty after a successful
        /// activation.
        /// </summary>
        private Label  _lblValidateStatus;

        // ── Licensed panel → Clean card + gear dropdown ──
        private Panel  _pnlLicensed;
        /// <summary>
        /// Set once the three dropdown buttons have GearOptionClick attached, so repeated renders
        /// never add a second handler that would run each action twice.
        /// </summary>
        private bool   _gearActionsWired;
        private Action _applyCardLayout;      // Re-layouts cards after width is known
        private Label  _lblStoreDesc;          // Store card description (for layout)

        // ── License info card ──
        private Panel  _licenseCard;
        private Label  _lblLicensedTitle;
        private Label  _lblLicensedLine1;
        private Label  _lblLicensedLine2;
        private Label  _lblLicensedLine3;
        private Button _btnRevealKey;
        private Button _btnGear;
        private Panel  _gearDropdown;
        /// <summary>
        /// The three gear menu buttons are reused across states. Each render rewrites their Text
        /// and Tag, and the Tag string is the action HandleGearAction runs.
        /// </summary>
        private Button _ddBtnOption1;
        private Button _ddBtnOption2;
        private Button _ddBtnOption3;

        // ── Plan selector (Free / Personal / Business) ──
        private SelectedPlan  _selectedPlan = SelectedPlan.Free;
        private Panel         _pnlPlanSelector;
        private Panel         _planCardFree;
        private Panel         _planCardPersonal;
        private Panel         _planCardBusiness;

        // ── Activation section (hosts the not-licensed / licensed panels) ──
        private Panel         _pnlActivation;

        // Field containers (punched squares wrap each input)
        private Panel  _keyFieldPanel;
        private Panel  _emailFieldPanel;
        /// <summary>
        /// Both caption labels start at the same spot and only get separate positions when
        /// _applyCardLayout runs.
        /// </summary>
        private Label  _lblKeyLabel;
        private Label  _lblEmailLabel;

        /// <summary>
        /// Sets the wizard header text, then creates the provider, the tooltip and the full control
        /// tree.
        /// </summary>
        public LicensePage()
        {
            Title = "Choose Your Plan";
            Description = "Free plan is always available. Upgrade anytime.";
            // Fetched before BuildLayout, because BuildNotLicensedPanel reads IsStoreContext to
            // choose between the one-card and two-card layouts.
            _licenseProvider = GardeVio.Services.Licensing.LicenseProviderFactory.GetProvider();
            // Tooltip
            _tooltip = new ToolTip { AutoPopDelay = 4000, InitialDelay = 300, ReshowDelay = 200 };

            // Runs after the tooltip exists, because BuildLicensedPanel attaches tooltips to the
            // reveal and gear buttons.
            BuildLayout();
        }

        // ═══════════════════════════════════════════════
        //  LAYOUT
        // ═══════════════════════════════════════════════

        private void BuildLayout()
        {
            // The root fills the page, and every section is positioned relative to it.
            _root = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
            this.Controls.Add(_root);

            // Order matters here. The plan selector is built first, and its default
            // SelectPlanCard(Free) runs while _pnlActivation is still null, which that method
            // allows for. The gear dropdown is built last and stays without a parent until it is
            // first opened.
            BuildPlanSelectorPanel();
            BuildNotLicensedPanel();
            BuildLicensedPanel();
            BuildGearDropdown();

            // ── Activation panel (hosts the not-licensed / licensed panels below the plan area) ──
            _pnlActivation = new Panel { BackColor = Color.Transparent, Visible = false };

            // Move existing controls
            _root.Controls.Remove(_pnlNotLicensed);
            // Each builder added its panel straight to _root. Moving both into _pnlActivation lets
            // one Visible flag hide the whole license area while Free is selected.
            _root.Controls.Remove(_pnlLicensed);
            _pnlActivation.Controls.Add(_pnlNotLicensed);
            _pnlActivation.Controls.Add(_pnlLicensed);
            _root.Controls.Add(_pnlActivation);

            // Re-layout on resize / plan selector changes
            Action repositionActivation = () =>
            {
                // Example: with the selector's bottom at 192 and a root 500 px tall, the
                // activation panel starts at y 200 and is 500 - 192 - 8 = 300 px tall. OnShown
                // repeats this placement with a 10 px minimum height.
                int gap = 8;
                _pnlActivation.Location = new Point(0, _pnlPlanSelector.Bottom + gap);
                _pnlActivation.Width  = _root.ClientSize.Width;
                _pnlActivation.Height = _root.ClientSize.Height - _pnlPlanSelector.Bottom - gap;
            };
            // The selector's bottom edge moves when the root resizes and when the selector itself
            // changes size, so either event re-runs the placement.
            _root.Resize += delegate { repositionActivation(); };
            _pnlPlanSelector.Resize += delegate { repositionActivation(); };
        }

        // ── PLAN SELECTOR ─────────────────────────────────
        // Card-based plan selection: Free / Personal Premium / Business Premium.
        private void BuildPlanSelectorPanel()
        {
            // The panel is a fixed 192 px high, so the 180 px cards sit 4 px down with a little
            // room below. It is anchored left and right, and its width is also set directly from
            // the root's Resize further down.
            _pnlPlanSelector = new Panel
            {
                Location = new Point(0, 0)
                ,
                Height = 192,
                BackColor = Color.Transparent,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            // Every size change splits the width among the three cards again.
            _pnlPlanSelector.Resize += delegate { LayoutPlanCards(); };

            // ── FREE CARD ──
            _planCardFree = CreatePlanCard("free", "Free Plan",
                new[] { "✔  Email alerts", "✔  Windows account monitoring" },
                "Always free", ColorScheme.SuccessColor, SelectedPlan.Free);

            // ── PERSONAL CARD ──
            _planCardPersonal = CreatePlanCard("diamond", "Personal Premium",
                new[] { "✔  Everything in Free", "✔  WhatsApp & Telegram", "✔  Push notifications" },
                "Subscribe or enter serial key →", ColorScheme.PrimaryColor, SelectedPlan.Personal);

            // ── BUSINESS CARD ──
            _planCardBusiness = CreatePlanCard("plugin", "Business Premium",
                new[] { "✔  Everything in Personal", "✔  Slack, Teams, Discord plugins", "✔  Google Chat" },
                "Subscribe or enter serial key →", ColorScheme.WarningColor, SelectedPlan.Business);

            // Only LayoutPlanCards sets the card positions, not the order in which they are added.
            _pnlPlanSelector.Controls.Add(_planCardFree);
            _pnlPlanSelector.Controls.Add(_planCardPersonal);
            _pnlPlanSelector.Controls.Add(_planCardBusiness);

            // Added to _root before the license panels exist, so it is the root's first child.
            _root.Controls.Add(_pnlPlanSelector);

            // Responsive width
            _root.Resize += delegate { _pnlPlanSelector.Width = _root.ClientSize.Width; };

            // Default selection
            SelectPlanCard(SelectedPlan.Free);
        }

        private void LayoutPlanCards()
        {
            int marginX = 6;
            int gapX = 10;
            // Splits the width into three equal cards, with 6 px outer margins and two 10 px gaps;
            // integer division drops the remainder. Example: a client width of 700 gives (700 - 12
            // - 20) / 3 = 222. The cards then start at x 6, 238 and 470, and the last ends at 692,
            // leaving 2 px unused on the right.
            int cardW = (_pnlPlanSelector.ClientSize.Width - marginX * 2 - gapX * 2) / 3;

            _planCardFree.Location = new Point(marginX, 4);
            _planCardFree.Width = cardW;

            _planCardPersonal.Location = new Point(marginX + cardW + gapX, 4);
            _planCardPersonal.Width = cardW;

            _planCardBusiness.Location = new Point(marginX + (cardW + gapX) * 2, 4);
            _planCardBusiness.Width = cardW;
        }

        // Shared card-creation logic for plan selector cards.
        private Panel CreatePlanCard(
            string icon,
            string title,
            string[] features,
            string cta,
            Color accentColor,
            SelectedPlan plan)
        {
            // Starts at 220 x 180, and LayoutPlanCards later overrides only the width. The plan
            // value is kept in Tag.
            Panel card = new Panel
            {
                Size = new Size(220, 180),
                BackColor = ColorScheme.SurfaceColor,
                Cursor = Cursors.Hand,
                Tag = plan
            };

            // Paint compares the captured plan with _selectedPlan when it draws. The selected card
            // gets a 2 px border and a stripe in its accent color; the others get a 1 px border in
            // the default border color and no stripe.
            card.Paint += (s, e) =>
            {
                bool sel = _selectedPlan == plan;
                Color bc = sel ? accentColor : ColorScheme.BorderColor;
                int bw = sel ? 2 : 1;

                e.Graphics.DrawCardWithStripe(
                    new Rectangle(0, 0, card.Width - 1, card.Height - 1),
                    10,
                    bc,
                    bw,
                    sel ? (Color?)accentColor : null,
                    null,
                    4
                );
            };

            // Each child control forwards its Click here, because a click on a child does not
            // raise the card's own Click.
            Action selectThis = () => SelectPlanCard(plan);

            card.Click += (s, e) => selectThis();

            // y stacks the content: icon at 16, title at 56, then features from 80 in 18 px steps.
            int y = 16;

            // Icon
            var iconBox = new PictureBox
            {
                Size = new Size(32, 32),
                Location = new Point(14, y),
                SizeMode = PictureBoxSizeMode.StretchImage,
                BackColor = Color.Transparent
            };
            // Only the "plugin" icon is tinted with the card's accent color; the others keep their
            // own colors. A null icon leaves the picture box empty.
            var icn = icon == "plugin"
                ? GardeVio.UI.Helpers.IconHelper.GetTintedIcon(icon, accentColor, 32)
                : GardeVio.UI.Helpers.IconHelper.GetIcon(icon, 32);
            if (icn != null) iconBox.Image = icn;
            iconBox.Click += (s, e) => selectThis();
            card.Controls.Add(iconBox);
            // 32 px icon plus 8 px of spacing.
            y += 40;

            // Title
            var lblT = new Label
            {
                Text = title,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = ColorScheme.TextColor,
                AutoSize = true,
                BackColor = Color.Transparent,
                Location = new Point(14, y)
            };
            lblT.Click += (s, e) => selectThis();
            card.Controls.Add(lblT);
            y += 24;

            // Features
            foreach (string feat in features)
            {
                // AutoSize is off and the size is fixed at 190 x 16, so long feature text is
                // clipped instead of widening the label past the card.
                var lblF = new Label
                {
                    Text = feat,
                    Font = new Font("Segoe UI", 8F),
                    ForeColor = ColorScheme.TextSecondaryColor,
                    AutoSize = false,
                    Size = new Size(190, 16),
                    BackColor = Color.Transparent,
                    Location = new Point(14, y),
                    UseMnemonic = false // ← prevents & becoming underline
                };
                lblF.Click += (s, e) => selectThis();
                card.Controls.Add(lblF);
                // With three features, the last ends at 80 + 2 * 18 + 16 = 132, well above the
                // call-to-action line.
                y += 18;
            }

            // CTA (price / status)
            var lblCta = new Label
            {
                Text = cta,
                Font = new Font("Segoe UI", 7.5F, FontStyle.Italic),
                ForeColor = accentColor,
                AutoSize = false,
                Size = new Size(190, 16), // Wider to avoid cutoff
                BackColor = Color.Transparent,
                Location = new Point(14, 156)
            };
            // The call-to-action sits at a fixed y of 156 whatever the number of features, so it
            // lines up across all three cards.
            lblCta.Click += (s, e) => selectThis();
            card.Controls.Add(lblCta);

            return card;
        }

        /// <summary>
        /// Records the plan and repaints all three cards so the highlight moves. It then shows the
        /// activation area only for a paid plan.
        /// </summary>
        private void SelectPlanCard(SelectedPlan plan)
        {
            _selectedPlan = plan;
            _planCardFree?.Invalidate();
            _planCardPersonal?.Invalidate();
            _planCardBusiness?.Invalidate();

            bool premium = plan == SelectedPlan.Personal || plan == SelectedPlan.Business;

            // Null on the very first call from BuildPlanSelectorPanel, before BuildLayout creates
            // the activation panel.
            if (_pnlActivation != null)
                _pnlActivation.Visible = premium;

            // Picking a paid card re-reads the license state each time, so the panels match any
            // change made elsewhere. Picking Free leaves the panels as they were, only hidden.
            if (premium)
                RenderLicenseState();
        }

        // ── NOT LICENSED (configure section) ─────────────
        private void BuildNotLicensedPanel()
        {
            // It scrolls: below the plan cards the wizard page leaves less height than the
            // 215 px cards, and their Activate/Subscribe buttons sit at the bottom.
            _pnlNotLicensed = new Panel
            {
                Dock = DockStyle.Fill,
                Visible = false,
                BackColor = Color.Transparent,
                AutoScroll = true
            };

            // ── CARD 1: Microsoft Store (subscribe via Store) ──
            _cardStore = StyleHelper.CreateCardPanel();
            // This position and size are only a starting point; _applyCardLayout resets them once
            // the panel's real width is known.
            _cardStore.BackColor = Color.Transparent;
            _cardStore.Location = new Point(0, 4);
            _cardStore.Size = new Size(230, 215);

            var pbStore = new PictureBox
            {
                Size = new Size(18, 18),
                Location = new Point(16, 15),
                SizeMode = PictureBoxSizeMode.StretchImage,
                BackColor = Color.Transparent,
                Image = GardeVio.UI.Helpers.IconHelper.GetTintedIcon("giftbox", ColorScheme.PrimaryColor, 18)
            };
            var lStore = new Label
            {
                Text = "Microsoft Store", Font = new Font("Segoe UI", 10.5F, FontStyle.Bold),
                ForeColor = ColorScheme.TextColor, Location = new Point(38, 14), AutoSize = true,
                BackColor = Color.Transparent
            };
            // Kept in a field so the Store layout can widen it together with the card.
            _lblStoreDesc = new Label
            {
                Text = "Subscribe via the Microsoft Store. Microsoft managed billing & automatic renewals.",
                Font = StyleHelper.CaptionFont, ForeColor = ColorScheme.TextMutedColor,
                Location = new Point(16, 42), Size = new Size(200, 80),
                BackColor = Color.Transparent
            };

            // ModernButton action buttons
            _btnSubscribe = MakeButton("Subscribe ▸",
                ColorScheme.PrimaryColor, ColorScheme.PrimaryColorHover, ColorScheme.PrimaryColorActive);
            _btnSubscribe.Location = new Point(16, 165);
            _btnSubscribe.Size = new Size(100, 30);
            _btnSubscribe.Click += BtnSubscribe_Click;

            _btnRestore = MakeButton("Restore",
                ColorScheme.SecondaryColor, ColorScheme.SecondaryColorHover, ColorScheme.SecondaryColorActive);
            // Placed from Subscribe's right edge, so it depends on Subscribe's size being set
            // first.
            _btnRestore.Location = new Point(_btnSubscribe.Right + 12, 165);
            _btnRestore.Size = new Size(90, 28);
            _btnRestore.Click += BtnRestore_Click;

            _cardStore.Controls.AddRange(new Control[] { pbStore, lStore, _lblStoreDesc, _btnSubscribe, _btnRestore });

            // ── CARD 2: Serial Key (punched-square inputs) ──
            _cardSerial = StyleHelper.CreateCardPanel();
            _cardSerial.BackColor = Color.Transparent;
            _cardSerial.Location = new Point(244, 4);
            _cardSerial.Size = new Size(260, 215);

            var pbPortal = new PictureBox
            {
                Size = new Size(18, 18),
                Location = new Point(16, 15),
                SizeMode = PictureBoxSizeMode.StretchImage,
                BackColor = Color.Transparent,
                Image = GardeVio.UI.Helpers.IconHelper.GetTintedIcon("lock", ColorScheme.PrimaryColor, 18)
            };
            var lSerial = new Label
            {
                Text = "Serial Key", Font = new Font("Segoe UI", 10.5F, FontStyle.Bold),
                ForeColor = ColorScheme.TextColor, Location = new Point(38, 14), AutoSize = true,
                BackColor = Color.Transparent
            };
            // Both caption labels, both input wrappers and the Activate button start at
            // overlapping positions. Only _applyCardLayout spreads them out.
            _lblKeyLabel = new Label
            {
                Text = "Serial Key", Font = StyleHelper.CaptionFont,
                ForeColor = ColorScheme.TextMutedColor, Location = new Point(16, 38), AutoSize = true,
                BackColor = Color.Transparent
            };
            _lblEmailLabel = new Label
            {
                Text = "License Email", Font = StyleHelper.CaptionFont,
                ForeColor = ColorScheme.TextMutedColor, Location = new Point(16, 38), AutoSize = true,
                BackColor = Color.Transparent
            };

            // CreateModernTextBox returns the text box with its bordered wrapper panel stored in
            // Tag; the cast below expects a Panel there.
            _txtKey = ControlExtensions.CreateModernTextBox(new Point(16, 52), new Size(200, 30), false);
            _txtKey.Font = new Font("Segoe UI", 9.5F);
            _keyFieldPanel = (Panel)_txtKey.Tag;            // punched square wrapper

            _txtEmail = ControlExtensions.CreateModernTextBox(new Point(16, 52), new Size(200, 30), false);
            _emailFieldPanel = (Panel)_txtEmail.Tag;

            _btnValidate = MakeButton("Activate ▸",
                ColorScheme.SuccessColor, ColorScheme.SuccessColorHover, ColorScheme.SuccessColorActive);
            _btnValidate.Location = new Point(16, 52);
            _btnValidate.Size = new Size(110, 30);
            _btnValidate.Click += BtnValidate_Click;

            // Starts with no text and is only set when an activation fails or throws.
            _lblValidateStatus = new Label
            {
                Location = new Point(16, 88),
                AutoSize = true,
                Font = StyleHelper.CaptionFont,
                ForeColor = ColorScheme.TextMutedColor,
                BackColor = Color.Transparent
            };

            // The text boxes themselves are not added here; they come along inside their wrapper
            // panels.
            _cardSerial.Controls.AddRange(new Control[] {
                pbPortal, lSerial,
                _lblKeyLabel, _keyFieldPanel,
                _lblEmailLabel, _emailFieldPanel,
                _btnValidate, _lblValidateStatus
            });

            // Responsive layout: equal-width cards in the cutout panel
            if (!_licenseProvider.IsStoreContext)
            {
                // Desktop build: hide Store card, center the serial card horizontally
                _cardStore.Visible = false;
                // Desktop layout: one serial card, at most 480 px wide, centered. Example: a 600
                // px panel gives min(480, 576) = 480 and startX 60; a 400 px panel gives 376 and
                // startX 12. Fields and the Activate button span the card less 16 px on each side.
                _applyCardLayout = () =>
                {
                    int panW = _pnlNotLicensed.ClientSize.Width;
                    int cardW = Math.Min(480, panW - 24);
                    int startX = (panW - cardW) / 2;
                    _cardSerial.Location = new Point(startX, 4);
                    _cardSerial.Width = cardW;
                    _cardSerial.Height = 215;
                    _lblKeyLabel.Location = new Point(16, 42);
                    _keyFieldPanel.Location = new Point(16, 60);
                    _keyFieldPanel.Size = new Size(cardW - 32, 30);
                    _lblEmailLabel.Location = new Point(16, 96);
                    _emailFieldPanel.Location = new Point(16, 114);
                    _emailFieldPanel.Size = new Size(cardW - 32, 30);
                    _btnValidate.Location = new Point(16, 165);
                    _btnValidate.Size = new Size(cardW - 32, 32);
                    _lblValidateStatus.Location = new Point(16, 198);
                };
            }
            else
            {
                // Store build: two cards side by side
                _applyCardLayout = () =>
                {
                    int gap = 10;
                    int sideMargin = 12;
                    // Example with a 600 px panel: cardW = (600 - 12 - 10) / 2 = 289. The Store
                    // card covers x 0 to 289, and the serial card starts at 301 and ends at 590.
                    int cardW = (_pnlNotLicensed.ClientSize.Width - sideMargin - gap) / 2;

                    _cardStore.Location = new Point(0, 4);
                    _cardStore.Width = cardW;
                    _cardStore.Height = 215;
                    _cardSerial.Location = new Point(cardW + sideMargin, 4);
                    _cardSerial.Width = cardW;
                    _cardSerial.Height = 215;

                    _lblStoreDesc.Location = new Point(16, 42);
                    _lblStoreDesc.Size = new Size(cardW - 32, 80);
                    _btnSubscribe.Location = new Point(16, 165);
                    // The button row is cardW - 32 wide less a 10 px gap, split about 55/45 with
                    // integer math. For cardW 289, Subscribe is 247 * 55 / 100 = 135 wide. Restore
                    // then starts at 161 and is 289 - 32 - 135 - 10 = 112 wide, ending 16 px from
                    // the card edge.
                    _btnSubscribe.Size = new Size((cardW - 32 - 10) * 55 / 100, 30);
                    _btnRestore.Location = new Point(_btnSubscribe.Right + 10, 165);
                    _btnRestore.Size = new Size(cardW - 32 - _btnSubscribe.Width - 10, 30);

                    // Same serial-card rows as the desktop layout: captions at 42 and 96, fields
                    // at 60 and 114, Activate at 165, status at 198.
                    _lblKeyLabel.Location = new Point(16, 42);
                    _lblEmailLabel.Location = new Point(16, 96);
                    _keyFieldPanel.Location = new Point(16, 60);
                    _keyFieldPanel.Size = new Size(cardW - 32, 30);
                    _emailFieldPanel.Location = new Point(16, 114);
                    _emailFieldPanel.Size = new Size(cardW - 32, 30);
                    _btnValidate.Location = new Point(16, 165);
                    _btnValidate.Size = new Size(cardW - 32, 32);
                    _lblValidateStatus.Location = new Point(16, 198);
                    if (_lblStoreDesc != null) _lblStoreDesc.Width = cardW - 32;
                };
            }

            // ClientSizeChanged also follows the scroll bar coming and going.
            _pnlNotLicensed.ClientSizeChanged += (s, e) =>
            {
                _applyCardLayout?.Invoke();
            };

            // Both cards are added even in desktop builds, where the Store card is only hidden.
            _pnlNotLicensed.Controls.Add(_cardStore);
            _pnlNotLicensed.Controls.Add(_cardSerial);
            // Added to _root for now; BuildLayout moves it into the activation panel.
            _root.Controls.Add(_pnlNotLicensed);
        }

        // ── LICENSED (active state) ──────────────────────
        private void BuildLicensedPanel()
        {
            // Hidden until RenderLicenseState finds an active license.
            _pnlLicensed = new Panel
            {
                Dock = DockStyle.Fill,
                Visible = false,
                BackColor = Color.Transparent
            };

            // ── License info card (matching settings page style) ──
            _licenseCard = StyleHelper.CreateCardPanel();
            _licenseCard.BackColor = Color.Transparent;
            _licenseCard.Location = new Point(0, 10);
            _licenseCard.Size = new Size(480, 130);

            _pnlLicensed.Resize += (s, e) =>
            {
                // The summary card takes 60% of the panel width, and the gear follows its right
                // edge. Example: a 700 px panel gives a 420 px card and puts the gear at x 382, 38
                // px in from the right. The handler reads _btnGear when it runs, not when it is
                // registered.
                _licenseCard.Width = (int)(_pnlLicensed.ClientSize.Width * 0.6);
                _btnGear.Location = new Point(_licenseCard.Width - 38, 8);
            };

            // Header: "✅ Licensed via Microsoft Store/Serial Key"
            _lblLicensedTitle = new Label
            {
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                ForeColor = ColorScheme.SuccessColor,
                Location = new Point(18, 14), AutoSize = true,
                BackColor = Color.Transparent
            };
            // Three text lines at y 42, 64 and 86. Their text, and whether the third is shown,
            // depend on which license source is rendered.
            _lblLicensedLine1 = new Label
            {
                Font = StyleHelper.DefaultFont, ForeColor = ColorScheme.TextSecondaryColor,
                Location = new Point(18, 42), AutoSize = true, BackColor = Color.Transparent
            };
            _lblLicensedLine2 = new Label
            {
                Font = StyleHelper.DefaultFont, ForeColor = ColorScheme.TextSecondaryColor,
                Location = new Point(18, 64), AutoSize = true, BackColor = Color.Transparent
            };
            // The third line is only made visible for serial licenses, where it carries the
            // expiry.
            _lblLicensedLine3 = new Label
            {
                Font = StyleHelper.DefaultFont, ForeColor = ColorScheme.TextMutedColor,
                Location = new Point(18, 86), AutoSize = true, Visible = false,
                BackColor = Color.Transparent
            };

            // Eye toggle — placed next to the key on Line 2
            _btnRevealKey = new Button
            {
                Text = "👁",
                FlatStyle = FlatStyle.Flat,
                Location = new Point(18, 86),
                Size = new Size(30, 24),
                Font = new Font("Segoe UI Emoji", 9F),
                ForeColor = ColorScheme.TextMutedColor,
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand,
                Visible = false
            };
            _btnRevealKey.FlatAppearance.BorderSize = 0;
            _btnRevealKey.Click += BtnRevealKey_Click;
            _tooltip.SetToolTip(_btnRevealKey, "Show / hide serial key");

            // Gear button — positioned top-right of card (updated on layout)
            _btnGear = new Button
            {
                Text = "⚙",
                FlatStyle = FlatStyle.Flat,
                Size = new Size(30, 30),
                Font = new Font("Segoe UI Emoji", 11F),
                ForeColor = ColorScheme.TextMutedColor,
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand
            };
            // Hovering only changes the glyph color.
            _btnGear.FlatAppearance.BorderSize = 0;
            _btnGear.MouseEnter += (s, e) => _btnGear.ForeColor = ColorScheme.TextSecondaryColor;
            _btnGear.MouseLeave += (s, e) => _btnGear.ForeColor = ColorScheme.TextMutedColor;
            _btnGear.Click += BtnGear_Click;
            _tooltip.SetToolTip(_btnGear, "Manage license");

            // Draws the rounded border and a 4 px success-colored stripe down the left edge. The
            // stripe is clipped to the rounded path so it follows the corners. The clip is
            // restored before the border is drawn, so the border stroke is not cut by it.
            _licenseCard.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (var path = GraphicsExtensions.CreateRoundedRectanglePath(
                    new Rectangle(0, 0, _licenseCard.Width - 1, _licenseCard.Height - 1), 8, null))
                {
                    var saved = e.Graphics.Clip;
                    e.Graphics.SetClip(path);
                    using (var sb = new SolidBrush(ColorScheme.SuccessColor))
                        e.Graphics.FillRectangle(sb, 0, 0, 4, _licenseCard.Height);
                    e.Graphics.Clip = saved;
                    using (var border = new Pen(ColorScheme.BorderColor, 1f))
                        e.Graphics.DrawPath(border, path);
                }
            };

            // The gear button sits on the card itself, so its position is in card coordinates.
            _licenseCard.Controls.AddRange(new Control[] {
                _lblLicensedTitle, _lblLicensedLine1,
                _lblLicensedLine2, _lblLicensedLine3,
                _btnRevealKey, _btnGear
            });

            // The summary card is the licensed panel's only child.
            _pnlLicensed.Controls.Add(_licenseCard);
            _root.Controls.Add(_pnlLicensed);
        }

        // ── Gear Dropdown (shared, reconfigured by state) ──
        private void BuildGearDropdown()
        {
            // Created without a parent. BtnGear_Click attaches it to the page itself on first
            // open, so it can draw over the cards instead of being cut off inside the license
            // card.
            _gearDropdown = new Panel
            {
                Visible = false,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = ColorScheme.SurfaceColor,
                Size = new Size(230, 108),
                Padding = new Padding(4)
            };

            // Texts start empty and Tags unset; a licensed-state render fills both before the gear
            // button can be reached.
            _ddBtnOption1 = MakeDropdownItem("");
            _ddBtnOption2 = MakeDropdownItem("");
            _ddBtnOption3 = MakeDropdownItem("");
            _ddBtnOption1.Location = new Point(0, 0);
            _ddBtnOption2.Location = new Point(0, 36);
            // Stacked in 36 px steps to match each item's 36 px height.
            _ddBtnOption3.Location = new Point(0, 72);

            _gearDropdown.Controls.AddRange(new Control[] { _ddBtnOption1, _ddBtnOption2, _ddBtnOption3 });
            // A click on the bare page background closes the menu; clicks on child controls go to
            // those controls instead.
            this.Click += (s, e) => HideGearDropdown();
        }

        // ═══════════════════════════════════════════════
        //  STATE RENDERING
        // ═══════════════════════════════════════════════

        private void RenderLicenseState()
        {
            // The menu is closed first, because its options are about to be rewritten for the new
            // state.
            HideGearDropdown();

            // Store wins only when the license is active with source "WindowsStore", serial only
            // when active with source "Server". Any other combination, including an active license
            // from another source, renders as not licensed.
            var info = LicenseManager.GetLicenseInformation();
            LicenseMode mode;
            if (info.IsActive && info.Source == "WindowsStore")
                mode = LicenseMode.StoreLicensed;
            else if (info.IsActive && info.Source == "Server")
                mode = LicenseMode.SerialLicensed;
            else
                mode = LicenseMode.NotLicensed;

            // ValidatePage relies on this flag to let the wizard advance.
            isValidated = mode != LicenseMode.NotLicensed;

            // Exactly one of the two panels is visible afterwards.
            _pnlNotLicensed.Visible = mode == LicenseMode.NotLicensed;
            _pnlLicensed.Visible    = mode != LicenseMode.NotLicensed;

            switch (mode)
            {
                case LicenseMode.StoreLicensed:
                    RenderStoreLicensedCard(info);
                    break;
                case LicenseMode.SerialLicensed:
                    RenderSerialLicensedCard(info);
                    break;
                default: // NotLicensed
                    Description = "Activate Premium to unlock WhatsApp & Push Notifications.";
                    RenderNotLicensedDefaults();
                    break;
            }
        }

        // ══ STATE: Store Licensed ══
        private void RenderStoreLicensedCard(LicenseInfo info)
        {
            // Resets the key toggle and fills the summary for a Store license: the account email
            // or a prompt to link one, a fixed status line, no third line and no eye button.
            Description = "Your license is active.";
            _keyRevealed = false;

            _lblLicensedTitle.Text                = "✅  Licensed via Microsoft Store";
            _lblLicensedTitle.ForeColor           = ColorScheme.SuccessColor;

            // A null or empty email shows the not-linked text instead.
            string acctEmail = LicenseManager.GetLicenseEmail();
            _lblLicensedLine1.Text     = string.IsNullOrEmpty(acctEmail)
                ? "Account: (not linked — link below)"
                : "Account:  " + acctEmail;
            _lblLicensedLine2.Text     = "Status:    Active · Subscription managed by Microsoft";
            _lblLicensedLine3.Visible  = false;
            _btnRevealKey.Visible      = false;

            // Position gear button at top-right of card
            _btnGear.Location          = new Point(_licenseCard.Width - 38, 8);

            // Dropdown options for Store License
            _ddBtnOption1.Text         = "🔑  Use a Serial Key instead";
            _ddBtnOption2.Text         = "🌐  Manage Microsoft Subscription";
            _ddBtnOption3.Text         = "🗑  Remove from this device";
            // Store actions will be dispatched
            _ddBtnOption1.Click       -= null; // overridden via Tag
            // HandleGearAction dispatches on these Tag strings; the Text only labels the buttons.
            _ddBtnOption1.Tag          = "switch_to_serial";
            _ddBtnOption2.Tag          = "manage_store";
            _ddBtnOption3.Tag          = "deactivate_local";
            // Attaches the shared click handler only on the first licensed render.
            WireGearActions();
        }

        // ══ STATE: Serial Licensed ══
        private void RenderSerialLicensedCard(LicenseInfo info)
        {
            // Fills the summary for a serial license: the email, the masked key with an eye
            // toggle, and an expiry line.
            Description = "Your license is active.";
            _keyRevealed = false;

            _lblLicensedTitle.Text                = "✅  Licensed via Serial Key";
            _lblLicensedTitle.ForeColor           = ColorScheme.SuccessColor;

            string acctEmail = LicenseManager.GetLicenseEmail();
            string fullKey   = LicenseManager.GetSerialKey();
            string maskedKey = MaskKey(fullKey);
            // _keyRevealed was reset just above, so every render starts with the masked key.
            string displayKey = _keyRevealed ? fullKey : maskedKey;

            _lblLicensedLine1.Font      = new Font("Segoe UI", 9F);
            _lblLicensedLine1.ForeColor = ColorScheme.TextSecondaryColor;
            _lblLicensedLine1.Text      = "Email:     " + acctEmail;

            _lblLicensedLine2.Font      = new Font("Segoe UI", 9F);
            _lblLicensedLine2.ForeColor = ColorScheme.TextSecondaryColor;
            _lblLicensedLine2.Text      = "Key:        " + displayKey;

            // Eye icon next to the key
            _btnRevealKey.Location    = new Point(_lblLicensedLine2.Right + 6, _lblLicensedLine2.Top - 2);
            _btnRevealKey.Visible     = true;

            // With no expiry date the line shows "Perpetual". Otherwise it shows a month
            // abbreviation, a two-digit day and a four-digit year, formatted with the current
            // culture.
            string expiry = info.ExpiryDate.HasValue ? info.ExpiryDate.Value.ToString("MMM dd, yyyy") : "Perpetual";
            _lblLicensedLine3.Font      = new Font("Segoe UI", 9F);
            _lblLicensedLine3.ForeColor = ColorScheme.TextSecondaryColor;
            _lblLicensedLine3.Text      = "Expires:  " + expiry;
            _lblLicensedLine3.Visible   = true;

            // Position gear button at top-right of card
            _btnGear.Location         = new Point(_licenseCard.Width - 38, 8);

            // Dropdown options for Serial License
            _ddBtnOption1.Text        = "✏️  Change Serial Key";
            // Option 1 is always "change key"; options 2 and 3 depend on the provider.
            _ddBtnOption1.Tag         = "change_key";
            _ddBtnOption1.Visible     = true;
            // In the Store context three options are shown, with switching to Store in slot 2.
            // Otherwise deactivate moves to slot 2 and slot 3 is hidden, which BtnGear_Click uses
            // to size the menu to two rows.
            if (_licenseProvider.IsStoreContext)
            {
                _ddBtnOption2.Text    = "🛍  Switch to Microsoft Store License";
                _ddBtnOption2.Tag     = "switch_to_store";
                _ddBtnOption3.Text    = "🗑  Deactivate on this device";
                _ddBtnOption3.Tag     = "deactivate_local";
                _ddBtnOption3.Visible = true;
            }
            else
            {
                _ddBtnOption2.Text    = "🗑  Deactivate on this device";
                _ddBtnOption2.Tag     = "deactivate_local";
                _ddBtnOption3.Visible = false;
            }

            WireGearActions();
        }

        // ══ STATE: Not Licensed ══
        private void RenderNotLicensedDefaults()
        {
            // Pre-fill existing values
            if (!string.IsNullOrEmpty(Settings?.SerialKey)) _txtKey.Text   = Settings.SerialKey;
            // Pre-fills only when Settings exists and holds a non-empty value; otherwise the boxes
            // keep whatever they already contain.
            if (!string.IsNullOrEmpty(Settings?.LicenseEmail)) _txtEmail.Text = Settings.LicenseEmail;
        }

        // ═══════════════════════════════════════════════
        //  GEAR DROPDOWN
        // ═══════════════════════════════════════════════

        private void BtnGear_Click(object sender, EventArgs e)
        {
            // A second click on the gear closes an open menu.
            if (_gearDropdown.Visible) { HideGearDropdown(); return; }

            // Position dropdown directly below gear button (relative to page)
            Point screenPos = _btnGear.PointToScreen(new Point(0, _btnGear.Height + 2));
            // The point 2 px below the gear's bottom-left corner goes from gear coordinates to
            // page coordinates by way of the screen. This is needed because the menu is a child of
            // the page while the gear is nested inside cards.
            Point clientPos = this.PointToClient(screenPos);
            _gearDropdown.Location = clientPos;

            // Attached only on first open. BringToFront keeps it above the sections that were
            // added earlier.
            if (_gearDropdown.Parent != this)
            {
                this.Controls.Add(_gearDropdown);
                _gearDropdown.BringToFront();
            }

            // Height follows the number of visible options, at 36 px per row plus one pixel: three
            // options give 109 px, two give 73 px.
            int optionCount = _ddBtnOption3.Visible ? 3 : 2;
            _gearDropdown.Size = new Size(230, optionCount * 36 + 1);
            _gearDropdown.Visible = true;
        }

        /// <summary>
        /// Only hides the menu; once attached, it stays a child of the page.
        /// </summary>
        private void HideGearDropdown() { if (_gearDropdown != null) _gearDropdown.Visible = false; }

        private void WireGearActions()
        {
            if (_gearActionsWired) return;
            _ddBtnOption1.Click += GearOptionClick;
            _ddBtnOption2.Click += GearOptionClick;
            _ddBtnOption3.Click += GearOptionClick;
            _gearActionsWired = true;
        }

        /// <summary>
        /// Closes the menu, then reads the action from the clicked button's Tag. A missing or
        /// non-string Tag becomes "", which matches no case, so nothing happens.
        /// </summary>
        private void GearOptionClick(object sender, EventArgs e)
        {
            HideGearDropdown();
            string action = (sender as Control)?.Tag as string ?? "";
            HandleGearAction(action);
        }

        /// <summary>
        /// Every action except opening the subscription page asks for confirmation first and does
        /// nothing if the user declines.
        /// </summary>
        private void HandleGearAction(string action)
        {
            switch (action)
            {
                case "switch_to_serial":
                    // Clears the premium license record and the cache, then renders again. With no
                    // active license left, this shows the entry panel, and focus goes to the key
                    // box.
                    if (ConfirmDeactivate("This will remove the Store license record from this device.\nYour Microsoft subscription remains active."))
                    {
                        LicenseManager.ClearPremiumLicense();
                        LicenseManager.ClearCache();
                        RenderLicenseState();
                        _txtKey.Focus();
                    }
                    break;

                case "switch_to_store":
                    if (ConfirmDeactivate("This will remove the Serial Key record from this device.\nYour license remains valid on the server."))
                    {
                        LicenseManager.ClearServerCredentials();
                        LicenseManager.ClearCache();
                        // Clears the server credentials, then has the provider validate again in
                        // the background with no key or email. The page renders straight away and
                        // again once validation finishes, but only while it still has a handle and
                        // is not disposed. Invoke runs that second render on the UI thread, the
                        // only thread allowed to touch these controls.
                        _ = Task.Run(async () =>
                        {
                            await _licenseProvider.ValidateLicenseAsync(null, null);
                            if (IsHandleCreated && !IsDisposed)
                                Invoke((MethodInvoker)RenderLicenseState);
                        });
                        RenderLicenseState(); // optimistic render
                    }
                    break;

                case "change_key":
                    if (ConfirmDeactivate("This will clear the current serial key from this device."))
                    {
                        LicenseManager.ClearServerCredentials();
                        LicenseManager.ClearCache();
                        RenderLicenseState();
                        // The boxes are cleared after the render, because
                        // RenderNotLicensedDefaults may have just refilled them from Settings.
                        _txtKey.Clear();
                        _txtEmail.Clear();
                        _txtKey.Focus();
                    }
                    break;

                case "deactivate_local":
                    if (ConfirmDeactivate("This will deactivate the license on this device only.\nYou can re-activate any time."))
                    {
                        // Clears both the Store and the serial records before rendering.
                        // RenderLicenseState then works out isValidated again from the fresh
                        // information.
                        LicenseManager.ClearPremiumLicense();
                        LicenseManager.ClearServerCredentials();
                        LicenseManager.ClearCache();
                        isValidated = false;
                        RenderLicenseState();
                    }
                    break;

                case "manage_store":
                    try
                    {
                        // Opens the subscription services page through the shell. Any exception
                        // from the launch is ignored, and nothing else changes.
                        Process.Start("https://account.microsoft.com/services");
                    }
                    catch { }
                    break;
            }
        }

        /// <summary>
        /// Shared confirmation dialog showing the detail, a blank line and "Continue?". Returns
        /// true only when Yes is chosen.
        /// </summary>
        internal static bool ConfirmDeactivate(string detail)
        {
            return MessageBox.Show(detail + "\n\nContinue?",
                "Confirm",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) == DialogResult.Yes;
        }

        // ═══════════════════════════════════════════════
        //  ACTION HANDLERS
        // ═══════════════════════════════════════════════

        private async void BtnSubscribe_Click(object sender, EventArgs e)
        {
            // Business selects the business add-on id; any other plan, Free included, selects the
            // personal one.
            string productId = _selectedPlan == SelectedPlan.Business
                ? "STORE_ADDON_ID_BUSINESS"
                : "STORE_ADDON_ID_PERSONAL";
            // async void, because this is an event handler; ExecuteStorePurchase catches its own
            // exceptions.
            await ExecuteStorePurchase(productId);
        }

        private async Task ExecuteStorePurchase(string storeAddonId)
        {
            // The button stays disabled while the purchase is awaited, so a second purchase can't
            // start. The finally block restores it after success, decline or error alike.
            _btnSubscribe.Enabled = false;
            _btnSubscribe.Text    = "Processing…";

            try
            {
                // The owning form is passed to the provider along with the add-on id.
                var ok = await _licenseProvider.PurchaseLicenseAsync(FindForm(), storeAddonId);
                if (ok)
                {
                    // New store license: clear any stale server credentials so the
                    // Store entitlement (highest priority) is authoritative.
                    LicenseManager.ClearServerCredentials();
                    // Linking is forced after every successful purchase, even when an email is
                    // already stored.
                    MaybePromptLinking(forcePrompt: true);
                    RenderLicenseState();
                }
                else
                {
                    // A false result only shows this message; no license state changes.
                    MessageBox.Show("Purchase not completed.", "Subscribe", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message, "Purchase Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _btnSubscribe.Enabled = true;
                _btnSubscribe.Text    = "Subscribe ▸";
            }
        }

        private async void BtnRestore_Click(object sender, EventArgs e)
        {
            // Same pattern as Subscribe: the button is locked while the provider checks for an
            // existing entitlement, with no key or email.
            _btnRestore.Enabled = false;
            _btnRestore.Text    = "Checking…";

            try
            {
                var vr = await _licenseProvider.ValidateLicenseAsync(null, null);
                if (vr.IsValid)
                {
                    // The cache is cleared before rendering so RenderLicenseState reads fresh
                    // license information. The success message appears after the page already
                    // shows the licensed state.
                    LicenseManager.ClearCache();
                    MaybePromptLinking(forcePrompt: true);
                    RenderLicenseState();
                    MessageBox.Show("License restored successfully!", "Restore", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show("No active subscription found.", "Restore Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message, "Restore Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _btnRestore.Enabled = true;
                _btnRestore.Text    = "Restore";
            }
        }

        private async void BtnValidate_Click(object sender, EventArgs e)
        {
            // Both fields are required. Whitespace-only input counts as empty, and nothing is
            // sent.
            if (string.IsNullOrWhiteSpace(_txtKey.Text) || string.IsNullOrWhiteSpace(_txtEmail.Text))
            {
                MessageBox.Show("Please enter both Serial Key and Email.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _btnValidate.Enabled = false;
            _btnValidate.Text    = "Validating…";
            // Clears any earlier status before the new attempt.
            _lblValidateStatus.Text = "";

            try
            {
                // Sends the trimmed key and email. The result splits into a validity flag, an
                // expiry, and a message that is shown on failure.
                var (isValid, expiry, msg) = await LicenseManager.CheckAndValidateLicenseAsync(_txtKey.Text.Trim(), _txtEmail.Text.Trim(), true);
                if (isValid)
                {
                    // Save credentials to settings
                    Settings.SerialKey = _txtKey.Text.Trim();
                    // Trimmed values and the returned expiry go into Settings, which
                    // RenderNotLicensedDefaults later uses to pre-fill the form. The panel switch
                    // itself comes from RenderLicenseState re-reading LicenseManager.
                    Settings.LicenseEmail = _txtEmail.Text.Trim();
                    Settings.ExpiryDate = expiry;

                    // Refresh card view
                    RenderLicenseState();
                }
                else
                {
                    // On failure the inputs stay as typed, so the user can correct them.
                    _lblValidateStatus.Text      = "✗ Invalid";
                    _lblValidateStatus.ForeColor  = ColorScheme.DangerColor;
                    MessageBox.Show("Validation failed: " + msg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                _lblValidateStatus.Text      = "✗ Error";
                _lblValidateStatus.ForeColor  = ColorScheme.DangerColor;
                MessageBox.Show("Error: " + ex.Message, "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _btnValidate.Enabled = true;
                _btnValidate.Text    = "Activate ▸";
            }
        }

        /// <summary>
        /// Switches between the full and the masked key, reading the key from LicenseManager on
        /// every click instead of keeping it.
        /// </summary>
        private void BtnRevealKey_Click(object sender, EventArgs e)
        {
            _keyRevealed = !_keyRevealed;
            string fullKey = LicenseManager.GetSerialKey();
            string displayKey = _keyRevealed ? fullKey : MaskKey(fullKey);

            _lblLicensedLine2.Text = "Key:        " + displayKey;

            // The glyph reflects the current state. The button moves because the label's width
            // changed with its text.
            _btnRevealKey.Text = _keyRevealed ? "🙈" : "👁";
            _btnRevealKey.Location = new Point(_lblLicensedLine2.Right + 6, _lblLicensedLine2.Top - 2);
        }

        // ═══════════════════════════════════════════════
        //  WIZARD CONTRACT & PERSISTENCE
        // ═══════════════════════════════════════════════

        public override void OnShown()
        {
            // Re-layout cards now that _pnlNotLicensed has its real width.
            _applyCardLayout?.Invoke();
            // Sets the widths directly and splits the cards again here, without relying on a
            // Resize event having carried the final size.
            _pnlPlanSelector.Width = _root.ClientSize.Width;
            LayoutPlanCards();

            // Activation panel: below plan selector, taking remaining height
            int gap = 8;
            _pnlActivation.Location = new Point(0, _pnlPlanSelector.Bottom + gap);
            _pnlActivation.Width    = _root.ClientSize.Width;
            // Same placement as repositionActivation, but with a 10 px minimum height, so a short
            // page never gets a zero or negative height.
            _pnlActivation.Height   = Math.Max(10, _root.ClientSize.Height - _pnlPlanSelector.Bottom - gap);

            RenderLicenseState();

            // Pre-select active plan if already licensed
            var info = LicenseManager.GetLicenseInformation();
            // Any active license preselects Personal, Business licenses included. Selecting a paid
            // card also renders the license panels once more.
            if (info.IsActive)
                SelectPlanCard(SelectedPlan.Personal);
            else
                SelectPlanCard(SelectedPlan.Free);

            // Auto-detect active entitlements in Store environment to keep UI in sync (async)
            if (!info.IsActive && _licenseProvider.IsStoreContext)
            {
                // Runs only for an unlicensed Store build. The provider is asked in the
                // background. If it reports a valid premium entitlement, the page renders again
                // and selects Personal on the UI thread, provided it still has a handle and is not
                // disposed.
                _ = Task.Run(async () =>
                {
                    var vr = await _licenseProvider.ValidateLicenseAsync(null, null);
                    if (vr.IsValid && vr.IsPremium && IsHandleCreated && !IsDisposed)
                    {
                        Invoke((MethodInvoker)(() =>
                        {
                            RenderLicenseState();
                            SelectPlanCard(SelectedPlan.Personal);
                        }));
                    }
                });
            }
        }

        /// <summary>
        /// Decides whether the wizard may move on. An active license passes at once; otherwise the
        /// selected plan decides.
        /// </summary>
        public override bool ValidatePage()
        {
            if (isValidated)
                return true;

            // User selected Free — clear any stale premium state but keep settings
            if (_selectedPlan == SelectedPlan.Free)
            {
                // Choosing Free wipes the saved serial key and email and turns premium off, unless
                // the current license came from the Store, whose record is left alone. Free always
                // passes.
                if (LicenseManager.GetLicenseInformation().Source != "WindowsStore")
                {
                    Settings.SerialKey = "";
                    Settings.LicenseEmail = "";
                    LicenseManager.SetPremiumActive(false);
                }
                return true;
            }

            // User selected Premium but isn't validated — warn them
            var result = MessageBox.Show(
                "You selected a Premium plan but haven't activated it yet.\n" +
                "Continue as Free? You can activate later from Settings → License.",
                "Activate Premium?",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information);

            // Yes continues as Free with the same clearing. No returns false and keeps the user on
            // this page.
            if (result == DialogResult.Yes)
            {
                if (LicenseManager.GetLicenseInformation().Source != "WindowsStore")
                {
                    Settings.SerialKey = "";
                    Settings.LicenseEmail = "";
                    LicenseManager.SetPremiumActive(false);
                }
                return true; // Continue as Free
            }
            return false; // Go back to Activate
        }

        // ═══════════════════════════════════════════════
        //  STORE ACCOUNT LINKING
        // ═══════════════════════════════════════════════

        private void MaybePromptLinking(bool forcePrompt = false)
        {
            // Shows the account link dialog modally when forced or when no license email is
            // stored, and disposes it after it closes. The owner is the containing form, or the
            // page itself when it is not on a form.
            if (forcePrompt || string.IsNullOrEmpty(LicenseManager.GetLicenseEmail()))
            {
                using (var linkForm = new StoreAccountLinkForm())
                {
                    linkForm.ShowDialog((IWin32Window)FindForm() ?? this);
                }
            }
        }

        // ═══════════════════════════════════════════════
        //  HELPERS
        // ═══════════════════════════════════════════════

        internal static string MaskKey(string key)
        {
            // Masks a key for display. A key with four dash-separated groups keeps its first group
            // and shows a fixed pattern after it, so "ABCD-EFGH-IJKL-MNOP" becomes
            // "ABCD-••••-••••-••••" whatever the group lengths. Other keys of four or more
            // characters keep their first four, so "ABCDEFGH" becomes "ABCD••••". Shorter keys
            // always show four bullets, which hides their length, and null or empty gives "(not
            // set)".
            if (string.IsNullOrEmpty(key)) return "(not set)";
            var parts = key.Split('-');
            if (parts.Length == 4)
                return parts[0] + "-••••-••••-••••";
            if (key.Length >= 4)
                return key.Substring(0, 4) + new string('•', key.Length - 4);
            return "••••";
        }

        private static Button MakeButton(string text, Color fill, Color hover, Color active)
        {
            // Returns a ModernButton, typed as Button, with fill, hover and pressed colors, white
            // text and 6 px rounded corners.
            return new ControlExtensions.ModernButton
            {
                Text        = text,
                FillColor   = fill,
                HoverColor  = hover,
                ActiveColor = active,
                ForeColor   = Color.White,
                Font        = StyleHelper.ButtonFont,
                BorderRadius = 6,
                Cursor      = Cursors.Hand
            };
        }

        private static TextBox MakeTextBox(Point loc, Size sz)
        {
            return new TextBox
            {
                Location = loc,
                Size = sz,
                BorderStyle = BorderStyle.FixedSingle,
                Font = StyleHelper.DefaultFont,
                BackColor = ColorScheme.InputColor,
                ForeColor = ColorScheme.TextColor
            };
        }

        private static Button MakeDropdownItem(string text)
        {
            // Menu rows are 230 x 36, matching the dropdown's width and its 36 px row spacing.
            // They are flat and borderless, with left-aligned text, 10 px of left padding and a
            // hover background. FlatAppearance is set through a nested initializer on the button's
            // existing object.
            return new Button
            {
                Text = text,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(230, 36),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(10, 0, 0, 0),
                Font = StyleHelper.DefaultFont,
                ForeColor = ColorScheme.TextColor,
                BackColor = ColorScheme.SurfaceColor,
                Cursor = Cursors.Hand,
                FlatAppearance =
                {
                    BorderSize = 0,
                    MouseOverBackColor = ColorScheme.LightColorHover
                }
            };
        }
    }
}
