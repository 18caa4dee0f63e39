using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GardeVio.UI;

namespace GardeVio
{
    /// <summary>
    /// Notification preferences are saved as they change: each control of the tab writes its one
    /// setting to settings.xml and the service's file, and the service is told to reload.
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>Per control: puts its value into the settings; false when they already hold it.</summary>
        private readonly Dictionary<Control, Func<AppSettings, bool>> _preferenceSetters = new Dictionary<Control, Func<AppSettings, bool>>();

        /// <summary>
        /// Joins the preference controls of the tab just built to their settings. The check boxes
        /// outlive a rebuild, so their handler is taken off before it is put on.
        /// </summary>
        private void WirePreferenceSaving()
        {
            _preferenceSetters.Clear();
            void Check(CheckBox cb, Func<AppSettings, bool> get, Action<AppSettings, bool> set)
            {
                _preferenceSetters[cb] = s => Assign(get(s), cb.Checked, v => set(s, v));
                cb.CheckedChanged -= Preference_Changed;
                cb.CheckedChanged += Preference_Changed;
            }

            Check(chkAttachLoginDetails, s => s.AttachLoginDetails, (s, v) => s.AttachLoginDetails = v);
            Check(chkAttachScreenshot, s => s.AttachScreenshot, (s, v) => s.AttachScreenshot = v);
            Check(chkAttachPhoto, s => s.AttachPhoto, (s, v) => s.AttachPhoto = v);
            Check(chkAttachAudio, s => s.AttachAudio, (s, v) => s.AttachAudio = v);
            Check(chkAttachOperatingSystemInfo, s => s.AttachOperatingSystemInfo, (s, v) => s.AttachOperatingSystemInfo = v);
            Check(chkAttachSystemHardwareInfo, s => s.AttachSystemHardwareInfo, (s, v) => s.AttachSystemHardwareInfo = v);
            Check(chkAttachCpuMemoryInfo, s => s.AttachCpuMemoryInfo, (s, v) => s.AttachCpuMemoryInfo = v);
            Check(chkAttachStorageDrivesInfo, s => s.AttachStorageDrivesInfo, (s, v) => s.AttachStorageDrivesInfo = v);
            Check(chkAttachDisplayGraphicsInfo, s => s.AttachDisplayGraphicsInfo, (s, v) => s.AttachDisplayGraphicsInfo = v);
            Check(chkAttachNetworkSystemActivityInfo, s => s.AttachNetworkSystemActivityInfo, (s, v) => s.AttachNetworkSystemActivityInfo = v);
            Check(chkStartOnLogin, s => s.StartOnLogin, (s, v) => s.StartOnLogin = v);

            // Device lists change only when the user picks one (the 5 s refresh re-selects in code).
            _preferenceSetters[cmbWebcamDevices] = s => Assign(s.SelectedWebcamDeviceIndex, cmbWebcamDevices.SelectedIndex, v => s.SelectedWebcamDeviceIndex = v);
            _preferenceSetters[cmbAudioDevices] = s => Assign(s.SelectedAudioDeviceIndex, cmbAudioDevices.SelectedIndex, v => s.SelectedAudioDeviceIndex = v);
            cmbWebcamDevices.SelectionChangeCommitted += Preference_Changed;
            cmbAudioDevices.SelectionChangeCommitted += Preference_Changed;

            var duration = pnlAudioDurationInput.Controls.OfType<NumericUpDown>().First();
            _preferenceSetters[duration] = s => Assign(s.AudioDurationSeconds, (int)duration.Value, v => s.AudioDurationSeconds = v);
            duration.ValueChanged += Preference_Changed;

            _preferenceSetters[dtpEmailStartTime] = s => Assign(s.EmailStartTime, dtpEmailStartTime.Value.TimeOfDay, v => s.EmailStartTime = v);
            _preferenceSetters[dtpEmailEndTime] = s => Assign(s.EmailEndTime, dtpEmailEndTime.Value.TimeOfDay, v => s.EmailEndTime = v);
            dtpEmailStartTime.ValueChanged += Preference_Changed;
            dtpEmailEndTime.ValueChanged += Preference_Changed;
        }

        private static bool Assign<T>(T current, T value, Action<T> set)
        {
            if (EqualityComparer<T>.Default.Equals(current, value)) return false;
            set(value);
            return true;
        }

        private void Preference_Changed(object sender, EventArgs e)
        {
            if (_isUpdatingUI || !(sender is Control control) || !_preferenceSetters.TryGetValue(control, out var apply)) return;
            var stored = settingsManager.LoadSettings();
            if (!apply(stored)) return;
            apply(settings);
            if (SaveAndNotifyService(stored))
                Logger.Log($"[Preferences] Saved {control.Name ?? control.GetType().Name}.");
            if (control == chkStartOnLogin)
                UpdateStartupRegistry(stored.StartOnLogin);
        }

        /// <summary>
        /// Saves settings.xml, writes the service's copy with the licence state in force, and tells
        /// the service to reload it. False when the save failed (logged).
        /// </summary>
        private bool SaveAndNotifyService(AppSettings toSave)
        {
            try
            {
                settingsManager.SaveSettings(toSave);
                SettingsWriter.Write(toSave, LicenseManager.GetEffectiveLicenseSource(), LicenseManager.IsPremiumOrTrialActive(),
                    LicenseManager.GetEffectiveLicenseExpiry(), LicenseManager.GetLicenseEmail(), LicenseManager.GetSerialKey());
                NotifyServiceSettingsUpdated(Environment.UserName);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("[Preferences] Save failed: " + ex.Message);
                return false;
            }
        }
    }
}
