/*
 * Builds the modal WinForms dialogs of the setup tool: purchase and activation prompts, a prompt
 * for the device address, and a risk notice that must be accepted, plus two non-UI helpers. The
 * purchase dialogs share small builders. CreateDialog makes an auto-sizing form with a top-down
 * panel, the Add helpers append controls in call order, and AddButtons wires the Enter and Escape
 * keys. Each prompt stores the validated value in a local variable from a Click handler and
 * returns it only when the dialog ends with OK, otherwise null. RiskNotice reads its localized
 * texts once from an embedded JSON resource, and both HomeDialog and IsAllowed depend on its
 * version and texts.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using DeviceAuth;

namespace DeviceSetup
{
    /// <summary>
    /// Every dialog here is built in code with localized captions looked up by key, and is disposed
    /// by a using block once ShowDialog returns.
    /// </summary>
    static class PurchaseDialogs
    {
        public const string HomepageUrl = "https://vendor.example/product/#payment";

        const string SupportChatUrl = "https://t.me/vendor_support";

        /// <summary>
        /// Opens the homepage through the shell so the default handler for the URL is used. If the
        /// launch throws, the URL is shown in a message box so the user can open it by hand.
        /// </summary>
        public static void OpenWebsite(IWin32Window owner)
        {
            try { Process.Start(new ProcessStartInfo(HomepageUrl) { UseShellExecute = true }); }
            catch (Exception) { MessageBox.Show(owner, Localizer.GetMessage("Purchase.OpenWebsiteManually") + Environment.NewLine + HomepageUrl, Localizer.GetMessage("Purchase.Website")); }
        }

        static void AddWebsiteLink(Form dialog, FlowLayoutPanel panel)
        {
            var link = new LinkLabel { Text = Localizer.GetMessage("Purchase.Website"), AutoSize = true, Margin = new Padding(0, 8, 0, 8) };
            link.LinkClicked += delegate { OpenWebsite(dialog); };
            panel.Controls.Add(link);
        }

        /// <summary>
        /// The form auto-sizes with GrowAndShrink, so its final size comes from whatever controls
        /// callers later add to the returned panel. The panel is handed back through the out
        /// parameter because every Add helper needs it.
        /// </summary>
        static Form CreateDialog(string titleKey, out FlowLayoutPanel panel)
        {
            Form dialog = new Form { Text = Localizer.GetMessage(titleKey), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Font = new Font("Segoe UI", 11F), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(20) };
            panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill };
            dialog.Controls.Add(panel);
            return dialog;
        }

        /// <summary>
        /// A MaximumSize height of 0 leaves the height free, so long descriptions wrap at 560
        /// pixels instead of widening the dialog.
        /// </summary>
        static void AddDescription(FlowLayoutPanel panel, string textKey) { panel.Controls.Add(new Label { Text = Localizer.GetMessage(textKey), AutoSize = true, MaximumSize = new Size(560, 0), Margin = new Padding(0, 0, 0, 18) }); }
        static TextBox AddTextBox(FlowLayoutPanel panel, string accessibleKey, int maxLength) { TextBox box = new TextBox { Width = 560, MaxLength = maxLength, AccessibleName = Localizer.GetMessage(accessibleKey), Margin = new Padding(0, 0, 0, 12) }; panel.Controls.Add(box); return box; }
        static void AddSupportChatLink(Form dialog, FlowLayoutPanel panel)
        {
            var link = new LinkLabel { Text = Localizer.GetMessage("Purchase.SupportChat"), AutoSize = true, Margin = new Padding(0, 8, 0, 18) };
            link.LinkClicked += delegate
            {
                try { Process.Start(new ProcessStartInfo(SupportChatUrl) { UseShellExecute = true }); }
                catch (Exception) { MessageBox.Show(dialog, SupportChatUrl); }
            };
            panel.Controls.Add(link);
        }
        /// <summary>
        /// The accept button gets no DialogResult here, so callers must either set one or close the
        /// dialog from a Click handler. Assigning AcceptButton and CancelButton makes Enter press
        /// accept and Escape cancel.
        /// </summary>
        static Button AddButtons(Form dialog, FlowLayoutPanel panel, string acceptKey)
        {
            FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0, 10, 0, 0) };
            Button acceptButton = new Button { Text = Localizer.GetMessage(acceptKey), AutoSize = true, MinimumSize = new Size(200, 40) };
            Button cancelButton = new Button { Text = Localizer.GetMessage("Purchase.Cancel"), AutoSize = true, MinimumSize = new Size(160, 40), DialogResult = DialogResult.Cancel };
            buttons.Controls.Add(acceptButton); buttons.Controls.Add(cancelButton); panel.Controls.Add(buttons); dialog.AcceptButton = acceptButton; dialog.CancelButton = cancelButton; return acceptButton;
        }

        /// <summary>
        /// Returns the normalized phone number, or null if the user cancels or closes the dialog.
        /// </summary>
        public static string PromptPhoneNumber(IWin32Window owner)
        {
            FlowLayoutPanel panel; using (Form dialog = CreateDialog("Purchase.PhoneTitle", out panel))
            {
                AddDescription(panel, "Purchase.PhoneDescription"); TextBox phoneBox = AddTextBox(panel, "Purchase.PhoneTitle", 40); string phone = null;
                AddWebsiteLink(dialog, panel); Button verifyButton = AddButtons(dialog, panel, "Purchase.Verify");
                // Setting DialogResult on a modal form closes it. When NormalizePhone throws an
                // IOException, the dialog stays open, a message is shown and focus goes back to
                // the text box.
                verifyButton.Click += delegate { try { phone = DeviceActivator.NormalizePhone(phoneBox.Text); dialog.DialogResult = DialogResult.OK; } catch (IOException) { MessageBox.Show(dialog, Localizer.GetMessage("Purchase.PhoneInvalid")); phoneBox.Focus(); } };
                return dialog.ShowDialog(owner) == DialogResult.OK ? phone : null;
            }
        }

        /// <summary>
        /// The close button is given DialogResult.OK so it closes the dialog without a handler. The
        /// result is not used.
        /// </summary>
        public static void ShowLicense(IWin32Window owner)
        {
            FlowLayoutPanel panel; using (Form dialog = CreateDialog("Purchase.License", out panel)) { AddDescription(panel, "Purchase.Denied"); AddWebsiteLink(dialog, panel); AddSupportChatLink(dialog, panel); Button closeButton = AddButtons(dialog, panel, "Purchase.Close"); closeButton.DialogResult = DialogResult.OK; dialog.ShowDialog(owner); }
        }

        /// <summary>
        /// messageKey selects the localized body text. Apart from that, the layout matches
        /// ShowLicense but has no website link.
        /// </summary>
        public static void ShowActivation(IWin32Window owner, string messageKey)
        {
            FlowLayoutPanel panel; using (Form dialog = CreateDialog("Purchase.Activate", out panel)) { AddDescription(panel, messageKey); AddSupportChatLink(dialog, panel); Button closeButton = AddButtons(dialog, panel, "Purchase.Close"); closeButton.DialogResult = DialogResult.OK; dialog.ShowDialog(owner); }
        }

        /// <summary>
        /// retry switches the description to the invalid-code text and leaves out the website link.
        /// The support-chat link is added in both cases.
        /// </summary>
        public static string RequestActivationCode(IWin32Window owner, bool retry)
        {
            FlowLayoutPanel panel; using (Form dialog = CreateDialog("Purchase.Activate", out panel))
            {
                // The code is masked by default. The checkbox below turns the mask off while it is
                // checked.
                AddDescription(panel, retry ? "Purchase.CodeInvalid" : "Purchase.CodeDescription"); TextBox codeBox = AddTextBox(panel, "Purchase.Activate", 100); codeBox.UseSystemPasswordChar = true;
                CheckBox showCodeBox = new CheckBox { Text = Localizer.GetMessage("Purchase.ShowCode"), AutoSize = true, Margin = new Padding(0, 0, 0, 10) };
                showCodeBox.CheckedChanged += delegate { codeBox.UseSystemPasswordChar = !showCodeBox.Checked; }; panel.Controls.Add(showCodeBox); if (!retry) AddWebsiteLink(dialog, panel); AddSupportChatLink(dialog, panel); Button activateButton = AddButtons(dialog, panel, "Purchase.Activate");
                // Only the trimmed length is checked. For example, "  12345 " trims to 5
                // characters and is rejected, while "123456" is accepted and returned trimmed.
                activateButton.Click += delegate { if (codeBox.Text.Trim().Length >= 6) dialog.DialogResult = DialogResult.OK; else MessageBox.Show(dialog, Localizer.GetMessage("Purchase.CodeInvalid")); };
                return dialog.ShowDialog(owner) == DialogResult.OK ? codeBox.Text.Trim() : null;
            }
        }
    }

    /// <summary>
    /// Remembers the first device profile it is given, so every later profile can be compared
    /// against it.
    /// </summary>
    public sealed class ConnectionChecker
    {
        DeviceProfile registeredProfile;

        /// <summary>
        /// RequireSupportedDevice runs on every profile, including the first. The first profile is
        /// only stored, and each later one is checked against it with RequireSameDevice.
        /// </summary>
        public void Register(DeviceProfile profile)
        {
            profile.RequireSupportedDevice();
            if (registeredProfile == null) { registeredProfile = profile; return; }
            registeredProfile.RequireSameDevice(profile);
        }

        /// <summary>
        /// Decides whether a failure counts as the device being offline. Any exception other than
        /// an IOException gives false.
        /// </summary>
        public static async Task<bool> IsOfflineAsync(IRemoteCall connection, Exception failure, bool allowRetry)
        {
            if (!(failure is IOException)) return false;
            // When a retry is allowed, an IOException counts as offline without asking the device.
            if (allowRetry) return true;
            // Otherwise the connection is queried with "get-state" and a timeout argument of 3000,
            // and the result is true only if the trimmed reply is exactly "offline". If the query
            // itself throws an IOException, the device counts as offline unless the message
            // contains "unauthorized", compared case-insensitively. Other exceptions from the
            // query propagate to the caller.
            try { return (await connection.RunAsync(3000, new[] { "get-state" })).Trim() == "offline"; }
            catch (IOException error) { return error.Message.IndexOf("unauthorized", StringComparison.OrdinalIgnoreCase) < 0; }
        }
    }

    static class ReconnectDialog
    {
        /// <summary>
        /// Asks for the device address, prefilled with address. Returns the endpoint parsed by
        /// DeviceRules.ParseAdbEndpoint, or null on cancel. restore only changes the body text and
        /// the retry button caption.
        /// </summary>
        public static string ShowReconnect(IWin32Window owner, string address, bool restore)
        {
            using (Form dialog = new Form
            {
                Text = Localizer.GetMessage("Reconnect.Title"),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                Font = new Font("Segoe UI", 11F),
                AutoScaleMode = AutoScaleMode.Dpi,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(20)
            })
            {
                FlowLayoutPanel panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Dock = DockStyle.Fill };
                dialog.Controls.Add(panel);
                panel.Controls.Add(new Label { Text = Localizer.GetMessage(restore ? "Reconnect.RestoreBody" : "Reconnect.Body"), AutoSize = true, MaximumSize = new Size(550, 0), Margin = new Padding(0, 0, 0, 18) });
                panel.Controls.Add(new Label { Text = Localizer.GetMessage("IP бокса:"), AutoSize = true });
                TextBox ipBox = new TextBox { Text = address, Width = 550, MaxLength = 64, AccessibleName = Localizer.GetMessage("IP бокса:") }; panel.Controls.Add(ipBox);
                Label errorLabel = new Label { AutoSize = true, MaximumSize = new Size(550, 0), ForeColor = Color.DarkRed }; panel.Controls.Add(errorLabel);
                FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, MaximumSize = new Size(550, 0), WrapContents = true, Margin = new Padding(0, 16, 0, 0) }; panel.Controls.Add(buttons);
                Button retryButton = new Button { Text = Localizer.GetMessage(restore ? "Reconnect.Restore" : "Reconnect.Retry"), AutoSize = true, Padding = new Padding(12, 8, 12, 8) };
                Button cancelButton = new Button { Text = Localizer.GetMessage("Reconnect.Cancel"), AutoSize = true, Padding = new Padding(12, 8, 12, 8), DialogResult = DialogResult.Cancel };
                buttons.Controls.Add(retryButton); buttons.Controls.Add(cancelButton); dialog.AcceptButton = retryButton; dialog.CancelButton = cancelButton; string result = null;
                // An ArgumentException from the parser keeps the dialog open and shows its message
                // in the red label under the text box. Any earlier error text stays until the next
                // failure replaces it.
                retryButton.Click += delegate { try { result = DeviceRules.ParseAdbEndpoint(ipBox.Text); dialog.DialogResult = DialogResult.OK; dialog.Close(); } catch (ArgumentException error) { errorLabel.Text = error.Message; ipBox.Focus(); } };
                return dialog.ShowDialog(owner) == DialogResult.OK ? result : null;
            }
        }
    }

    public static class RiskNotice
    {
        /// <summary>
        /// Loaded once, when the class is first used, from the embedded resource
        /// "risk-notice.json". The JSON holds a "version" string and one object of texts per
        /// language code.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, object> Notice = Load();

        static System.Collections.Generic.Dictionary<string, object> Load()
        {
            using (StreamReader reader = new StreamReader(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("risk-notice.json")))
                return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(reader.ReadToEnd());
        }

        public static string Version { get { return (string)Notice["version"]; } }

        /// <summary>
        /// Looks up the language object under Localizer.CurrentLanguage, then the text under key,
        /// so both must exist in the JSON.
        /// </summary>
        public static string GetText(string key)
        {
            return (string)((System.Collections.Generic.Dictionary<string, object>)Notice[Localizer.CurrentLanguage])[key];
        }

        /// <summary>
        /// Commands other than --install and --restore are always allowed. Those two need an
        /// argument that exactly matches the current version. For example, with version "3" the
        /// argument "--accept-risk=3" passes but "--accept-risk=2" does not.
        /// </summary>
        public static bool IsAllowed(string command, string[] args)
        {
            return (command != "--install" && command != "--restore") || Array.IndexOf(args, "--accept-risk=" + Version) >= 0;
        }
    }

    static class HomeDialog
    {
        /// <summary>
        /// Returns true only if the form ends with OK and the agreement box is still checked.
        /// </summary>
        public static bool ShowRiskNotice()
        {
            using (Form form = new Form
            {
                Text = "LANBERA Home",
                StartPosition = FormStartPosition.CenterScreen,
                ClientSize = new Size(740, 670),
                MinimumSize = new Size(640, 550),
                Font = new Font("Segoe UI", 11F),
                AutoScaleMode = AutoScaleMode.Dpi
            })
            {
                TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 5 };
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                ComboBox languageBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 185 };
                languageBox.Items.AddRange(new object[] { "Українська", "English", "Русский" });
                // Maps the language code to the list order uk, en, ru. Any code other than "uk" or
                // "ru" selects English.
                languageBox.SelectedIndex = Localizer.CurrentLanguage == "uk" ? 0 : (Localizer.CurrentLanguage == "ru" ? 2 : 1);
                Label titleLabel = new Label { AutoSize = true, Dock = DockStyle.Top, Font = new Font("Segoe UI", 13F, FontStyle.Bold), Padding = new Padding(0, 14, 0, 12) };
                RichTextBox bodyText = new RichTextBox { ReadOnly = true, DetectUrls = false, ScrollBars = RichTextBoxScrollBars.Vertical, Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = form.BackColor };
                CheckBox agreeBox = new CheckBox { AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(0, 16, 0, 12), Checked = false };
                FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top };
                Button continueButton = new Button { AutoSize = true, MinimumSize = new Size(180, 42), Enabled = false };
                Button cancelButton = new Button { AutoSize = true, MinimumSize = new Size(150, 42), DialogResult = DialogResult.Cancel };
                buttons.Controls.Add(continueButton); buttons.Controls.Add(cancelButton);
                // Re-reads every text through RiskNotice.GetText, which looks them up by
                // Localizer.CurrentLanguage. The body's line feeds are converted to CRLF before
                // display, and the caret is moved to the start so the text shows from the top.
                Action refresh = delegate
                {
                    titleLabel.Text = RiskNotice.GetText("title");
                    bodyText.Text = RiskNotice.GetText("body").Replace("\n", "\r\n");
                    bodyText.Select(0, 0); bodyText.ScrollToCaret();
                    agreeBox.Text = RiskNotice.GetText("agree");
                    continueButton.Text = RiskNotice.GetText("continue");
                    cancelButton.Text = RiskNotice.GetText("cancel");
                };
                refresh();
                // The array order must match the combo box items. Changing the language also
                // clears the agreement, which disables the continue button through CheckedChanged,
                // so the user has to accept the text again in the new language.
                languageBox.SelectedIndexChanged += delegate { Localizer.SaveLanguage(new[] { "uk", "en", "ru" }[languageBox.SelectedIndex]); agreeBox.Checked = false; refresh(); };
                agreeBox.CheckedChanged += delegate { continueButton.Enabled = agreeBox.Checked; };
                continueButton.Click += delegate { if (agreeBox.Checked) form.DialogResult = DialogResult.OK; };
                form.CancelButton = cancelButton;
                layout.Controls.Add(languageBox); layout.Controls.Add(titleLabel); layout.Controls.Add(bodyText);
                layout.Controls.Add(agreeBox); layout.Controls.Add(buttons);
                form.Controls.Add(layout);
                // Keeps the title and the agreement text wrapping inside the layout, with a floor
                // of 200 pixels. For example, a client width of 700 gives a maximum width of 644.
                Action updateLayout = delegate { titleLabel.MaximumSize = new Size(Math.Max(200, layout.ClientSize.Width - 56), 0); agreeBox.MaximumSize = titleLabel.MaximumSize; };
                form.Resize += delegate { updateLayout(); };
                // Layout sizes are only final once the form is shown, so the wrap width is set
                // again here and the body is scrolled back to the top.
                form.Shown += delegate { updateLayout(); bodyText.Select(0, 0); bodyText.ScrollToCaret(); languageBox.Focus(); };
                return form.ShowDialog() == DialogResult.OK && agreeBox.Checked;
            }
        }
    }
}
