/*
 * Builds the form's privacy-policy view: a hidden panel that fills its parent and holds a title
 * label, a caption label and a strip docked along the bottom. Inside that strip, a read-only rich
 * text box shows the fixed policy text. The controls nest three deep: a transparent outer panel, a
 * white inner panel, then the text box, so the paddings of the two panels frame the text in a
 * white card. The result is kept in the panelPrivacy and rtbPrivacyPolicy fields of the partial
 * form class. The method neither attaches panelPrivacy to a parent nor makes it visible, so both
 * are left to its caller.
 */
using AForge.Video;
using AForge.Video.DirectShow;
using GardeVio;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using NAudio.Wave;
using QRCoder;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.Mail;
using System.ServiceProcess;
using System.Windows.Forms;
using Windows.Services.Store;
using File = System.IO.File;

namespace GardeVio
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Reads the form's shared colour and font fields, such as transparentColor, textColor and
        /// sectionTitleFont, so they need to be set before this runs. Calling it a second time
        /// builds a new panel and text box and overwrites both fields.
        /// </summary>
        private void InitializePrivacyPanel()
        {
            // Starts hidden. Dock Fill makes it take the whole client area of whatever container
            // it is added to, and with zero padding the labels' fixed locations are measured from
            // that area's top-left corner.
            panelPrivacy = new Panel
            {
                BackColor = transparentColor,
                Visible = false,
                Dock = DockStyle.Fill,
                Padding = new Padding(0),
                AutoScroll = true
            };

            // Add headers
            Label lblPrivacyTitle = new Label
            {
                Text = "Privacy Policy",
                Font = sectionTitleFont,
                ForeColor = textColor,
                Location = new Point(20, 10),
                AutoSize = true,
                Visible = true
            };
            // The labels are not docked, so their Location values place them absolutely: the title
            // 10 pixels from the top and the caption 30 pixels below it, both 20 from the left.
            // AutoSize sizes each label to its text.
            Label lblPrivacyCaption = new Label
            {
                Text = "Review our privacy policy to understand data handling",
                Font = captionFont,
                ForeColor = textSecondaryColor,
                Location = new Point(20, 40),
                AutoSize = true,
                Visible = true
            };

            // Create scrollable panel for RichTextBox
            Panel scrollablePanel = new Panel
            {
                BackColor = transparentColor,
                Padding = new Padding(25, 0, 0, 30),
                AutoScroll = true,
                Location = new Point(10, 50),
                Height = 437,
                Dock = DockStyle.Bottom
            };

            // Inner panel for background
            Panel innerPanel = new Panel
            {
                BackColor = whiteColor,
                Padding = new Padding(20, 10, 10, 20),
                AutoScroll = true,
                Dock = DockStyle.Fill
            };

            // Filling innerPanel, the text box sits inside that panel's padding, so white shows as
            // a margin of 20 pixels left, 10 top, 10 right and 20 bottom. innerPanel in turn sits
            // inside the transparent scrollablePanel's padding, which moves the white card 25
            // pixels in from the left and lifts it 30 pixels from the bottom of the 437-pixel-high
            // strip. ReadOnly lets the reader select and copy text but not edit it, and long text
            // scrolls through the box's own vertical scroll bar.
            rtbPrivacyPolicy = new RichTextBox
            {
                Dock = DockStyle.Fill,
                BackColor = whiteColor,
                Font = inputFont,
                ForeColor = textColor,
                ReadOnly = true,
                Padding = new Padding(20),
                BorderStyle = BorderStyle.None,
                ScrollBars = RichTextBoxScrollBars.Vertical,
                Visible = true
            };
            // Assigning Text fills the box as plain text with no formatting. The string is
            // verbatim, so the backslashes in the folder paths stay as typed, and the literal's
            // own line breaks become the lines and blank separators the reader sees. A double
            // quote inside it would have to be doubled; the quoted terms here use single quotes,
            // which need no escaping.
            rtbPrivacyPolicy.Text = @"Login AlertX Privacy Policy
Version 1.0
Last Updated: July 1, 2025

At Login AlertX, developed by Login AlertX ('the Developer'), we are committed to protecting your privacy. This Privacy Policy explains how Login AlertX ('the Software') handles your data, including what information is collected, how it is used, and how it is stored. By installing or using the Software, you acknowledge that you have read and understood this Privacy Policy.

1. No Data Collection by the Developer
The Software operates entirely on your local computer and does not collect, transmit, or store any personal or non-personal data on the Developer's servers, except as described in Section 3 (Premium Feature Validation). All data generated or processed by the Software, including webcam images, audio recordings, and network information, remains under your control and is stored locally on your device.

2. Data Handled by the Software
The Software may process the following types of data, all of which are stored locally on your computer:

2.1 Session State Data
The Software saves session state information (e.g., the time of the last emailed notification) in a file named 'session.dat' located in the directory %LocalAppData%\GardeVio. This data is used to prevent duplicate email notifications and is not transmitted to any external servers.

2.2 Log Files
The Software generates logs to track its operations, such as login detection and email sending status. These logs are stored locally in the %LocalAppData%\GardeVio directory or the Software's installation directory and are retained until manually deleted or overwritten. The Developer does not access or collect these logs.

2.3 Email Notifications
The Software allows you to configure email notifications to be sent when a Windows login event is detected. You provide the SMTP server details, sender email, sender password, and recipient email address. These notifications are sent directly from your computer to the specified email server using the provided credentials. The Developer does not access, store, or process your email credentials, email content, or any attachments.

2.4 Webcam and Audio Capture (Premium Feature)
If you are a premium user and enable these features, the Software may capture webcam images and audio recordings to include as email attachments. These captures are stored temporarily on your local device and are only included in emails if you explicitly enable this functionality in the Software's settings. The Developer does not access, store, or process these captures.

2.5 System and Network Information (Premium Feature)
If enabled by premium users, the Software may collect system information (e.g., OS version, machine name) and network information (e.g., IP address, network adapter details) to include in email notifications. The Software may also fetch approximate location data (e.g., city, country) from a third-party service, IP-API (https://ip-api.com), based on your IP address. This data is gathered and stored temporarily on your device and is only sent as part of email notifications if you configure the Software to do so. The Developer does not access or store this information.

3. Premium Feature Validation
To activate premium features, the Software performs a one-time validation by sending your serial key, license email, and machine name to a validation server. This data is used solely to verify your license and enable premium features. The Developer does not store or retain this information after the validation process is complete. No other data is sent to the validation server.

4. Your Control Over Data
You have full control over the data processed by the Software:
- You can configure whether to enable webcam capture, audio recording, or system/network/location information in email notifications through the Software's settings.
- You can delete the %LocalAppData%\GardeVio directory to remove session state and log files.
- Uninstalling the Software will automatically delete the %LocalAppData%\GardeVio directory, as specified in the installer.

5. Data Security
The Software stores all data locally on your device, and it is your responsibility to secure your computer to protect this data. The Developer recommends using strong passwords for your email accounts and ensuring your computer is protected against unauthorized access. The Software does not encrypt local files (e.g., session.dat, logs, or temporary webcam/audio files), so you should take appropriate measures to secure your device.

6. Third-Party Services
The Software integrates with the following third-party services:
- Your configured SMTP server for email notifications. The Developer is not responsible for the privacy practices of your email provider.
- A one-time premium validation server to verify your license.
- IP-API (https://ip-api.com) to fetch approximate location data (e.g., city, country) for notifications, if enabled. See their Privacy Policy at https://ip-api.com/docs/legal.

The Developer is not responsible for the privacy practices of these third-party services.

7. No Sharing of Data
The Developer does not share, sell, or disclose any data processed by the Software to any third parties, except as required by law. Since all data is stored locally and not transmitted to the Developer, there is no data to share.

8. Children's Privacy
The Software is not intended for use by individuals under the age of 16. The Developer does not knowingly collect or process data from children.

9. Changes to This Privacy Policy
The Developer may update this Privacy Policy to reflect changes in the Software's functionality or legal requirements. The latest version will be included with the Software installer and available at https://www.product-site.example. By continuing to use the Software after updates, you agree to the revised Privacy Policy.

10. Contact Information
If you have questions or concerns about this Privacy Policy or the Software's data practices, please contact the Developer at:
Email: contact@product-site.example
Website: https://www.product-site.example

By using Login AlertX, you confirm your understanding that all data is processed and stored locally on your device, and the Developer does not collect or access any of your information. Your privacy is our priority, and we are committed to maintaining transparency in how the Software handles your data.

Thank you for using Login AlertX. Your trust is important to us.";

            // Children are added innermost first: the text box goes into innerPanel, then
            // innerPanel into scrollablePanel. Each docked child follows its parent's padding, so
            // this nesting produces the framed layout.
            innerPanel.Controls.Add(rtbPrivacyPolicy);
            scrollablePanel.Controls.Add(innerPanel);
            // Among the three children of panelPrivacy only scrollablePanel is docked, so their
            // order in AddRange does not change the docking. The labels keep their absolute
            // positions, and whether they overlap the bottom strip depends on how tall
            // panelPrivacy ends up.
            panelPrivacy.Controls.AddRange(new Control[] { lblPrivacyTitle, lblPrivacyCaption, scrollablePanel });
        }
    }
}
