/*
 * Runs a multi-step setup dialog that shows one WizardPage at a time in a content panel, with
 * every page sharing a single AppSettings object. Pressing Next validates and commits the current
 * page before moving on. Leaving the channels page rebuilds all later pages, so the email
 * credentials page is present only when email notification is enabled. The stepper labels are
 * recomputed on each page change, and the dialog closes with OK either from Skip or from Next on
 * the last page, setting SetupCompleted in both cases.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GardeVio;
using GardeVio.UI.Helpers;
using GardeVio.UI.Setup.Pages;
using GardeVio.UI.Controls;

namespace GardeVio.UI.Setup
{
    public class SetupWizardForm : Form
    {
        private Panel pnlContent;
        private Panel pnlBottom;
        private Button btnNext, btnBack, btnSkip;
        private Label lblTitle, lblDescription;
        private Panel pnlHeader;
        private WizardStepper wizardStepper;
        
        private List<WizardPage> pages = new List<WizardPage>();
        private int currentPageIndex = 0;
        private AppSettings settings;

        public bool SetupCompleted { get; private set; } = false;

        public SetupWizardForm(AppSettings existingSettings = null)
        {
            // A null argument gives a fresh AppSettings; pages change this same instance, which
            // GetSettings returns afterwards.
            this.settings = existingSettings ?? new AppSettings();
            InitializeComponent();
            InitializePages();
            UpdateStepper();
            ShowPage(0);
        }

        public AppSettings GetSettings() => settings;

        private void InitializeComponent()
        {
            this.Size = new Size(900, 650);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = true;
            this.Text = "Login AlertX Setup";
            this.BackColor = ColorScheme.BackgroundColor;
            this.Font = StyleHelper.DefaultFont;

            // Header Panel
            pnlHeader = new Panel();
            pnlHeader.Dock = DockStyle.Top;
            pnlHeader.Height = 140;
            pnlHeader.BackColor = ColorScheme.SurfaceColor;
            pnlHeader.Padding = new Padding(30, 10, 30, 0);

            // Wizard Stepper - at top
            wizardStepper = new WizardStepper();
            wizardStepper.Dock = DockStyle.Top;
            wizardStepper.Height = 70;
            wizardStepper.Steps = new List<string> { "Welcome", "Plan", "Channels", "Email Setup", "Accounts", "Done" };
            wizardStepper.StepColor = ColorScheme.PrimaryColor;

            // Labels frame - at bottom of header
            Panel labelsFrame = new Panel();
            labelsFrame.Dock = DockStyle.Bottom;
            labelsFrame.Height = 60;

            lblTitle = new Label();
            lblTitle.AutoSize = true;
            lblTitle.Font = StyleHelper.HeaderFont;
            lblTitle.ForeColor = ColorScheme.TextColor;
            lblTitle.Location = new Point(0, 0);
            lblTitle.Text = "Setup Wizard";

            lblDescription = new Label();
            lblDescription.AutoSize = true;
            lblDescription.Font = StyleHelper.SectionSubtitleFont;
            lblDescription.ForeColor = ColorScheme.TextSecondaryColor;
            lblDescription.Location = new Point(3, 35);
            lblDescription.Text = "Configure your security settings";

            labelsFrame.Controls.Add(lblTitle);
            labelsFrame.Controls.Add(lblDescription);
            pnlHeader.Controls.Add(labelsFrame);
            pnlHeader.Controls.Add(wizardStepper);

            // Bottom Panel for Buttons
            pnlBottom = new Panel();
            pnlBottom.Dock = DockStyle.Bottom;
            pnlBottom.Height = 80;
            pnlBottom.BackColor = ColorScheme.SurfaceSecondaryColor;
            
            pnlBottom.Paint += (s, e) => {
                using (var pen = new Pen(ColorScheme.BorderColor))
                {
                    e.Graphics.DrawLine(pen, 0, 0, pnlBottom.Width, 0);
                }
            };
            
            btnBack = ControlExtensions.CreateModernButton("Back", ColorScheme.SurfaceSecondaryColor, new Point(30, 25), 100, null);
            StyleHelper.ApplyOutlineButtonStyle(btnBack);
            btnBack.Click += (s, e) => Navigate(-1);
            btnBack.Enabled = false;

            btnNext = ControlExtensions.CreateModernButton("Next", ColorScheme.PrimaryColor, new Point(760, 25), 100, null);
            StyleHelper.ApplyPrimaryButtonStyle(btnNext);
            btnNext.Click += (s, e) => Navigate(1);

            btnSkip = new Button();
            btnSkip.Text = "Skip Setup";
            StyleHelper.ApplyFlatButtonStyle(btnSkip);
            btnSkip.ForeColor = ColorScheme.TextMutedColor;
            btnSkip.AutoSize = true;
            btnSkip.Location = new Point(400, 30);
            btnSkip.Cursor = Cursors.Hand;
            btnSkip.Click += (s, e) => { 
                SetupCompleted = true; 
                this.DialogResult = DialogResult.OK; 
                this.Close(); 
            };
            
            pnlBottom.Controls.Add(btnBack);
            pnlBottom.Controls.Add(btnNext);
            pnlBottom.Controls.Add(btnSkip);

            // Content Panel
            pnlContent = new Panel();
            pnlContent.Dock = DockStyle.Fill;
            pnlContent.Padding = new Padding(40, 20, 0, 20);
            
            // Add in correct order
            this.Controls.Add(pnlContent);
            this.Controls.Add(pnlHeader);
            this.Controls.Add(pnlBottom);
        }

        private void InitializePages()
        {
            // The initial list always includes CredentialsPage; it is kept or dropped by
            // RebuildPageList once the user moves past the channels page.
            AddPage(new WelcomePage());
            AddPage(new LicensePage());
            AddPage(new NotificationChannelsPage());
            AddPage(new CredentialsPage());
            AddPage(new ManagedAccountsPage());
            AddPage(new FinishPage());
        }

        public void AddPage(WizardPage page)
        {
            // Pages created later in RebuildPageList get the same settings reference, so they see
            // choices made on earlier pages.
            page.SetSettings(settings);
            page.Dock = DockStyle.Fill;
            pages.Add(page);
        }

        private void ShowPage(int index)
        {
            // Out-of-range indexes are ignored, leaving the current page and index unchanged.
            if (index < 0 || index >= pages.Count) return;

            // Clear detaches the previous page without disposing it, so its input survives going
            // back to it.
            pnlContent.Controls.Clear();
            var page = pages[index];
            pnlContent.Controls.Add(page);

            lblTitle.Text = page.Title;
            lblDescription.Text = page.Description;
            
            currentPageIndex = index;
            btnBack.Enabled = index > 0;
            // On the last page the button reads Finish, and its click takes the closing branch in
            // Navigate.
            btnNext.Text = (index == pages.Count - 1) ? "Finish" : "Next";
            
            // Update Stepper
            UpdateStepper();
            
            page.OnShown();
        }

        private void UpdateStepper()
        {
            bool hasCredentials = pages.Exists(p => p is CredentialsPage);
            List<string> wizardSteps = new List<string> { "Welcome", "Plan", "Channels" };
            if (hasCredentials) wizardSteps.Add("Email Setup");
            wizardSteps.Add("Accounts");
            wizardSteps.Add("Done");
            
            wizardStepper.Steps = wizardSteps;
            // The clamp keeps the stepper index within the label list, for example index 4 of five
            // labels ("Done") when email is off and the rebuilt list has five pages.
            int stepIndex = Math.Min(currentPageIndex, wizardSteps.Count - 1); 
            wizardStepper.CurrentStepIndex = stepIndex;
        }

        private void Navigate(int direction)
        {
            // Only forward moves are validated; Back always works.
            if (direction > 0 && !pages[currentPageIndex].ValidatePage()) return;

            if (direction > 0) 
            { 
                pages[currentPageIndex].OnNext();
                // Dynamic Credentials Pages logic
                if (pages[currentPageIndex] is NotificationChannelsPage)
                {
                    // This runs after OnNext, so the rebuild reads settings as the channels page
                    // left them.
                    RebuildPageList();
                }

                // This test sees the rebuilt list, so leaving Channels at index 2 of five pages is
                // not mistaken for Finish.
                if (currentPageIndex == pages.Count - 1) // On Finish
                {
                    SetupCompleted = true;
                    this.DialogResult = DialogResult.OK;
                    this.Close();
                    return;
                }
            }

            ShowPage(currentPageIndex + direction);
        }
        
        private void RebuildPageList()
        {
            // Pages after Channels are disposed and recreated, so going back to Channels and
            // forward again drops any input entered on those later pages.
            int channelsIndex = pages.FindIndex(p => p is NotificationChannelsPage);
            // Removal is skipped when the channels page is last or missing, but the new pages are
            // still appended at the end.
            if (channelsIndex != -1 && channelsIndex < pages.Count - 1)
            {
                // Dispose and remove everything after channels page
                for (int i = channelsIndex + 1; i < pages.Count; i++)
                    pages[i].Dispose();
                    pages.RemoveRange(channelsIndex + 1, pages.Count - (channelsIndex + 1));
            }
                
            // Insert new pages
            if (settings.EnableEmailNotification)
            {
                AddPage(new CredentialsPage());
            }
            
            // Accounts page always added
            AddPage(new ManagedAccountsPage());
            AddPage(new FinishPage());
        }
    }

    /// <summary>
    /// Pages receive settings when added, OnShown after display, and ValidatePage then OnNext on
    /// Next; the defaults accept the page and do nothing.
    /// </summary>
    public class WizardPage : UserControl
    {
        public string Title { get; set; }
        public string Description { get; set; }
        protected AppSettings Settings { get; private set; }

        public WizardPage()
        {
            this.BackColor = ColorScheme.SurfaceColor;
            this.Size = new Size(600, 400);
        }

        public void SetSettings(AppSettings settings)
        {
            this.Settings = settings;
        }

        public virtual void OnShown() { }
        public virtual bool ValidatePage() { return true; }
        public virtual void OnNext() { }
    }
    
}
