using System;
using System.Collections.Generic;
using System.Drawing;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.IO.Pipes;
using Google.Apis.Gmail.v1;
using Google.Apis.Services;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Util.Store;
using System.Threading;
using MimeKit;
using Windows.Services.Store;
using QRCoder;
using System.Drawing.Drawing2D;
using Newtonsoft.Json.Linq;
using MailKit.Net.Smtp;
using MailKit.Security;
using GardeVio.Contracts;
using GardeVio.UI;
using GardeVio.Services;
using GardeVio.Integrations;

namespace GardeVio
{
    public partial class MainForm : Form
    {
        #region Fleet Operations UI
        #region Fields
        // ── Fleet Connection Status controls ─────────────────────────────
        private System.Windows.Forms.Timer _fleetDisconnectPollTimer;
        private Label _lblFleetConnStatus;
        private Label _lblFleetAdminNode;
        private Label _lblFleetLastSynced;
        private Label _lblFleetRegistration;
        private Label _lblFleetManagedMode;
        private Label _lblFleetGroup;
        private Label _lblFleetMachineId;
        private Label _lblFleetChannelEmail;
        private Label _lblFleetChannelPush;
        private Label _lblFleetChannelWa;
        private Panel _fleetWarningBanner;
        private Label _lblFleetWarningText;
        private Panel _adminIpPanel;
        private TextBox _txtAdminMachineClient;
        private Label _lblFleetAdminName;
        private Label _lblFleetAdminContact;
        private Panel _clientFleetStatusHeaderPanel;
        private Panel _fleetCardConnection;
        private Panel _fleetCardMachine;
        private Panel _fleetCardPolicy;
        private Panel _fleetChannelCard;
        private DoubleBufferedPanel _clientFleetStatusContainer;
        private Button _btnForceSync;
        private Label _lblPendingEvents;
        private Label _lblTlsStatus;
        private TextBox _txtEnrollToken;
        private Button _btnJoinFleet;
        private Button _btnLeaveFleet;
        private Panel _fleetSyncCard;
        private Panel _endpointsContainer;
        private DataGridView dgvFleetTable;
        private System.Windows.Forms.TextBox txtSearchFleetNodes;
        private System.Windows.Forms.ComboBox cbGroupFilter;
        private System.Windows.Forms.Button btnToggleView;
        private bool _tableView = false;
        private Panel _bulkBar;
        private Label _bulkLabel;
        private DataGridView dgvFleetEvents;
        private TextBox txtFleetEventSearch;
        private ComboBox cbFleetEventMachine;
        private ComboBox cbFleetEventType;
        private CheckBox chkManagedMode;
        private TextBox txtAdminName;
        private TextBox txtAdminContact;
        private TextBox txtPolicyVersion;
        private ComboBox cbRegistrationMode;
        private TextBox txtForceBruteForceCount;
        private TextBox txtForceBruteForceWindow;
        private FleetRegistryData _lastFleetData;
        private AdminPolicy _loadedAdminPolicy;
        private bool _isUpdatingUI = false;
        private const int ContentMargin = 20;
        /// <summary>
        /// Fully qualified because System.Threading is also imported and declares its own Timer, so
        /// a bare Timer would not compile. This timer raises Tick on the UI thread.
        /// </summary>
        private System.Windows.Forms.Timer _autoRefreshTimer;
        private System.Windows.Forms.Timer _livePulseTimer;
        private Label _lblLiveIndicator;
        private NumericUpDown _nudHeartbeatInterval;
        private Label _lblTlsStatusAdmin;
        private Button _btnRegenCert;
        private DataGridView _dgvTokens;
        private ComboBox _cbTokenGroup;
        private Button _btnGenerateToken;
        private DataGridView _dgvGroups;
        private DataGridView _dgvAuditLogs;
        private ComboBox cbFleetReportPeriod;
        private ComboBox cbFleetReportScope;
        private TextBox txtFleetReportRecipient;
        private ComboBox cbFleetReportFreq;
        private Button btnFleetReportGenerate;
        private Button btnFleetReportEmail;
        private Button btnFleetReportSaveSub;
        private Label lblFleetReportStatus;
        #endregion
        #endregion
        private NotifyIcon trayIcon;
        private Button btnSubscribe;
        private System.Windows.Forms.Button btnRestorePurchases;
        public bool isPremium = false;
        /// <summary>
        /// These readonly references can be assigned only in a constructor or initializer, so
        /// methods in the other partial files can use them but never replace them. The objects they
        /// point to can still change state.
        /// </summary>
        private readonly SettingsManager settingsManager;
        private AppSettings settings;
        private readonly EmailSender emailSender;
        private readonly Authenticator authenticator;
        private readonly SystemInfoCollector systemInfoCollector;
        private readonly NetworkMonitor networkMonitor;
        public readonly WebcamCapture webcamCapture;
        public readonly AudioRecorder audioRecorder;

        // Plugin system
        private PluginLoader _pluginLoader;
        private PluginUIHostImpl _pluginUIHost;
        /// <summary>
        /// Mutex.ReleaseMutex throws if the calling thread does not own the mutex. This flag must
        /// become true only after a successful acquire, and releasing must check it.
        /// </summary>
        private bool isMutexOwned = false;
        private System.Windows.Forms.Timer startupTimer;
        private System.Windows.Forms.Timer trayRefreshTimer;
        private System.Windows.Forms.Timer webcamRefreshTimer; // Timer to check if webcam can be attached
        private Label notificationPrefPushValueLabel;
        private Panel notificationPrefPushIconPanel;
        private Label lastPushSentValueLabel;
        private Panel lastPushSentIconPanel;

        // Usage counts
        private Label lblWhatsAppCreditsVal;
        private Label lblPushCreditsVal;
        /// <summary>
        /// A cancelled CancellationTokenSource cannot be reset on this framework, so each new
        /// operation needs a fresh source. The old one should be disposed when it is replaced.
        /// </summary>
        private System.Threading.CancellationTokenSource oauthCancellationSource;
        private System.Threading.CancellationTokenSource pipeCancellationSource;

        // State variables
        private bool isLocked = false;
        private bool aboutTabContentLoaded = false;
        private string cachedActivationDate = "";
        private string cachedExpiryDate = "";
        private string cachedLastEmailSent = "";
        private string cachedLastSessionLock = "";
        private string cachedSessionState = "";
        private string cachedSystemInfo = "";
        private string cachedProcessorInfo = "";
        private string cachedRAMInfo = "";
        private string cachedDiskInfo = "";

        // Firebase real-time signal listener
        private readonly GardeVio.Services.FirebaseSignalListener firebaseListener;

        private bool _isInitializingPlugins = false;
        private Action<string> _activatePluginCardAction;
        private bool _isSyncingToggles = false;
        private EventHandler _preferencesResizeHandler;
        private DropdownMessageFilter _dropdownFilter;

        /// <summary>
        /// Stays null until something assigns a container, so any code that disposes or adds to it
        /// must handle null.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private Panel headerPanel;
        private Panel navigationPanel;
        private Panel contentPanel;
        private Panel footerPanel;
        private Panel titleBarPanel;
        private Button btnNavEmailSettings;
        private Button btnNavWhatsAppSettings;
        private Button btnNavPlugins;
        private Button btnNavLicense;
        private Button btnNavPrivacy;
        private Button btnNavAbout;
        private Button btnNavStats;
        private Panel btnMinimize;
        private Panel btnClose;
        private Label lblTitleBar;
        private Panel panelDashboard;
        private Panel panelEmailSettings;
        private Panel panelWhatsAppSettings;
        private Panel panelPlugins;
        private Panel panelLicense;
        private Panel panelPrivacy;
        private Panel panelAbout;
        private Panel panelStats;
        private Panel panelManagedAccounts;
        private Button btnNavFleetManagement;
        private Panel panelFleetManagement;
        private Panel panelClientFleetStatus;
        private Button btnNavFleetStatus;
        private Button btnDashboard;
        private Button btnNavManagedAccounts;
        private Button btnNavNotificationPreferences;
        private Panel panelNotificationPreferences;
        private Label notificationPrefEmailValueLabel;
        private Panel notificationPrefEmailIconPanel;
        private Label notificationPrefWhatsappValueLabel;
        private Panel notificationPrefWhatsappIconPanel;
        private Label notificationPrefTimeValueLabel;
        private Panel notificationPrefTimeIconPanel;
        private Label sessionInfoLabel;
        private Label monitoringStatusLabel;
        private Label configStatusLabel;
        private Label lastLockTimeLabel;
        private Panel serviceStatusIconPanel;
        private Label serviceStatusValueLabel;
        private Panel premiumStatusIconPanel;
        private Label premiumStatusValueLabel;
        private Panel appStatusIconPanel;
        private Label appStatusValueLabel;
        private Panel recentLoginIconPanel;
        private Label recentLoginValueLabel;
        private Label recentLockValueLabel;
        private Panel recentLockIconPanel;
        private Label lastEmailSentValueLabel;
        private Panel lastEmailSentIconPanel;
        private Label lastWhatsAppSentValueLabel;
        private Panel lastWhatsAppSentIconPanel;
        private Label monitoredEventsValueLabel;
        private Label expiryStatusValueLabel;
        private Panel expiryStatusIconPanel;
        private CheckBox chkEmailNotification;
        private CheckBox chkWhatsAppNotification;
        private CheckBox chkPushNotification;
        private CheckBox chkEnableEmailScheduling;
        private ControlExtensions.ModernTimePicker dtpEmailStartTime;
        private ControlExtensions.ModernTimePicker dtpEmailEndTime;
        private Panel smtpCard;
        private Panel emailCard;
        private Panel emailButtonGroup;
        private Panel authenticationMethodCard;
        private Panel oauthCard;
        private RadioButton rbAuthOAuth;
        private RadioButton rbAuthSmtp;
        private Button btnGoogleSignIn;
        private Button btnOutlookSignIn;
        private Button btnSignOut;
        private Button btnGoogleSignOut;
        private Button btnOutlookSignOut;
        private Button btnSmtpGmail;
        private Button btnSmtpOutlook;
        private Button btnSmtpYahoo;
        private Button btnSmtpCustom;
        private Button btnResetSmtp;
        private CheckBox chkSsl;
        private TextBox txtSmtpServer;
        private TextBox txtSmtpPort;
        private TextBox txtSenderEmail;
        private TextBox txtSenderPassword;
        private TextBox txtRecipientEmail;
        private TextBox txtRecipientNumber;
        private TextBox txtEmailSubject;
        private Label lblAuthStatus;
        private Stats statsControl;
        private TextBox txtSerialKey;
        private TextBox txtLicenseEmail;
        private Button btnActivateTrial;
        private Button btnTestEmail;
        private Button btnSaveSettings;
        private Button btnRerunSetup;
        private Button btnCancelSettings;
        private Button btnValidateKey;
        private CheckBox chkStartOnLogin;
        private CheckBox chkAttachScreenshot;
        private CheckBox chkAttachPhoto;
        private Label lblSelectWebcam;
        private ComboBox cmbWebcamDevices;
        private CheckBox chkAttachAudio;
        private Label lblDuration;
        private Label lblSelectAudio;
        private ComboBox cmbAudioDevices;
        private Panel pnlAudioDurationInput;
        private CheckBox chkAttachLoginDetails;
        private CheckBox chkAttachOperatingSystemInfo;
        private CheckBox chkAttachSystemHardwareInfo;
        private CheckBox chkAttachCpuMemoryInfo;
        private CheckBox chkAttachStorageDrivesInfo;
        private CheckBox chkAttachDisplayGraphicsInfo;
        private CheckBox chkAttachNetworkSystemActivityInfo;
        private Label lblPremiumStatus;
        private Label lblCredits;
        private Label lblPremiumOnly;
        private RichTextBox rtbPrivacyPolicy;
        private Label lblAppName;
        private Label lblVersion;
        private Label lblSystemInfo;
        private Label lblProcessor;
        private Label lblOS;
        private Label lblRAM;
        private Label lblDisk;
        private CheckBox chkAppEnabled;
        private PictureBox logoPictureBox;
        private Panel lblPremiumStatusIcon;
        private Panel lblAppEnabledIcon;
        private Panel lblSmtpConfigIcon;
        private Panel lblNetworkStatusIcon;
        private Label lblLastEmailSent;
        private Label lblLastSessionLock;
        private Label lblSessionState;
        private Label lblActivationDate;
        private Label lblExpiryDate;
        private System.Windows.Forms.ToolTip toolTip;
        /// <summary>
        /// Color equality compares the name and known-color state as well as the ARGB value.
        /// Color.Red and Color.FromArgb(255, 0, 0) are therefore different keys, so lookups must
        /// use the same kind of Color that was stored.
        /// </summary>
        private readonly Dictionary<Color, (Color backgroundColor, Color foregroundColor)> _colorMap;
        /// <summary>
        /// Uses the default string comparer, so keys are matched case-sensitively.
        /// </summary>
        private readonly Dictionary<string, (string symbol, string color)> _iconMap;
        private Dictionary<string, (Label valueLabel, Panel iconPanel)> statusCardControls;
        private Dictionary<string, Func<AppSettings, (string value, Color color, string icon)>> cardConfigs;
        private List<Panel> statusIcons;
        private List<Label> statusTexts;
        private Action onHeightChangedCallback;
        private System.Windows.Forms.Panel fullScreenLoader;
        private System.Windows.Forms.Label messageLabel;
        private Label loaderSubtitleLabel;
        private System.Windows.Forms.Timer animationTimer;
        private float rotationAngle;
        private bool isLoaderActive;
        private const int SpinnerRadius = 24;
        private const int SpinnerThickness = 4;
        private FlowLayoutPanel _accountsContainer;
        private Panel licenseContentPanel; // content panel that holds license UI
        private Panel licenseGearDropdown; // floating dropdown for license actions
        private bool licenseGearWired = false;

        // License panel edit mode: false = info view, true = input view
        private bool _licenseEditMode = false;
        private FlowLayoutPanel pnlLinkedDevicesList;
        private Label lblLinkedDeviceCount;

        /// <summary>
        /// The marshaller passes lParam as a pointer to a UTF-16 copy of the string, valid only for
        /// the duration of the call. That is enough because SendMessage waits until the target
        /// window procedure returns.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, string lParam);

        /// <summary>
        /// Every process that registers the same string in the session gets the same message ID, so
        /// separate instances can agree on a message without a shared constant. A return of 0 means
        /// failure, and SetLastError lets Marshal.GetLastWin32Error report why. With no CharSet
        /// given, the string is marshalled as ANSI.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern int RegisterWindowMessage(string lpString);
    }
}
