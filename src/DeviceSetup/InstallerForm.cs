/*
 * Runs a Windows Forms installer window that finds TV boxes over ADB on the local network and
 * drives install, stock-home restore, guard scans, purchase or activation and diagnostic reports
 * against the address typed or picked in the address box. Startup loads the bundled kit on a
 * worker thread, builds the shared AdbClient from it and then searches for devices; until the kit
 * loads, the device buttons stay disabled. Each operation brackets its work with SetBusy, which
 * toggles the shared busy flag, the buttons and the progress marquee. Text goes through Log, which
 * marshals to the UI thread and writes both the on-screen log and a per-launch log file. Control
 * texts are message keys translated by Localizer, with the keys kept in Tag so a language switch
 * can retranslate them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;
using System.ComponentModel;
using DeviceAuth;

namespace DeviceSetup {
    /// <summary>
    /// All controls are fields built by their initializers, so they exist before the constructor
    /// arranges them and wires their handlers.
    /// </summary>
    public sealed class InstallerForm: Form {
        /// <summary>
        /// Help texts in Ukrainian, English and Russian; HelpText picks one by the current language
        /// and appends localized extras before WriteReadme saves the result.
        /// </summary>
        private const string HelpUk="LANBERA Home Installer\r\n\r\n1. Завершіть початкове налаштування бокса. Увімкніть USB/мережеве налагодження (ADB 5555).\r\n2. Запустіть EXE, виберіть IP і натисніть Встановити.\r\n3. Дозвольте налагодження з позначкою Завжди на ТБ (окремо для ПК і локального керування).\r\n4. На новому головному екрані підтвердьте Залишити.\r\n\r\nG2 (Android 14) / G2 Next / G2S / GX1 / GB1 / X12 (GT1) / Mi Box (Android 9) / Xiaomi jaws / TV Box S 3rd Gen / Mi TV Stick soul (Android 14) / Dcolor GD2 / GD1 (Android 14) / Homatics Box R Lite 4K / KICKPI KP1 / KP3 (Android 14) / MECOOL KM6 (Android 10, V4.20201026) / KINHANK G1 (Android 14, UKG/20250313) / Tanix W2 (Android 11, 20230316) з перевіреними ідентифікаторами. Root не потрібен. Для UGOOS SK4 і TOX5 Lite на Android 14 потрібні root та Magisk 26+.\r\nЯкщо зв’язок обірвався, перепідключіть Wi-Fi, перевірте IP та натисніть Мережу перепідключено — продовжити у вікні підключення.\r\nЖурнали пристроїв: devices. Не видаляйте їх і Home до повернення штатного HOME.\r\nОновлення: Керування -> Оновлення.\r\nWindows 10/11 x64. Використовується вбудований .NET Framework Windows; Java, SDK, PowerShell не потрібні.\r\nЯкщо встановлення заблоковано політикою організації, воно припиняється: не вимикайте антивірус і захист.\r\n";
        private const string HelpEn="LANBERA Home Installer\r\n\r\n1. Complete initial box setup. Enable USB/network debugging (ADB 5555).\r\n2. Run the EXE, select the IP and click Install.\r\n3. Allow debugging on the TV with Always selected (separately for the PC and local controls).\r\n4. Select Keep on the new home screen.\r\n\r\nG2 (Android 14) / G2 Next / G2S / GX1 / GB1 / X12 (GT1) / Mi Box (Android 9) / Xiaomi jaws / TV Box S 3rd Gen / Mi TV Stick soul (Android 14) / Dcolor GD2 / GD1 (Android 14) / Homatics Box R Lite 4K / KICKPI KP1 / KP3 (Android 14) / MECOOL KM6 (Android 10, V4.20201026) / KINHANK G1 (Android 14, UKG/20250313) / Tanix W2 (Android 11, 20230316) with verified identifiers. Root is not required. UGOOS SK4 and TOX5 Lite running Android 14 require root and Magisk 26+.\r\nIf disconnected, reconnect Wi-Fi, check the IP and choose Network reconnected — continue in the reconnect dialog.\r\nDevice journals: devices. Keep them and the Home app until stock HOME has been restored.\r\nUpdates: Controls -> Updates.\r\nWindows 10/11 x64. Uses the built-in Windows .NET Framework; no Java, SDK or PowerShell required.\r\nSetup stops if blocked by organization policy. Do not disable antivirus or security.\r\n";
        private const string HelpRu="LANBERA Home Installer\r\n\r\n1. Завершите начальную настройку бокса. Включите USB/сетевую отладку (ADB 5555).\r\n2. Запустите EXE, выберите IP и нажмите Установить.\r\n3. Разрешите отладку с отметкой Всегда на ТВ (отдельно ПК и локальному управлению).\r\n4. На новом главном экране подтвердите Оставить.\r\n\r\nG2 (Android 14) / G2 Next / G2S / GX1 / GB1 / X12 (GT1) / Mi Box (Android 9) / Xiaomi jaws / TV Box S 3rd Gen / Mi TV Stick soul (Android 14) / Dcolor GD2 / GD1 (Android 14) / Homatics Box R Lite 4K / KICKPI KP1 / KP3 (Android 14) / MECOOL KM6 (Android 10, V4.20201026) / KINHANK G1 (Android 14, UKG/20250313) / Tanix W2 (Android 11, 20230316) с проверенным набором идентификаторов. Root не нужен. Для UGOOS SK4 и TOX5 Lite на Android 14 нужны root и Magisk 26+.\r\nПри обрыве связи переподключите Wi-Fi, проверьте IP и нажмите Сеть переподключена — продолжить в окне подключения.\r\nЖурналы устройств: devices. Не удаляйте их и не удаляйте Home до возврата штатного HOME.\r\nОбновления: Керування / Управление -> Обновления.\r\nWindows 10/11 x64. Используется встроенный .NET Framework Windows; Java, SDK, PowerShell не нужны.\r\nПри блокировке организационной политикой установка прекращается: антивирус и защиту не отключайте.\r\n";
        private readonly ComboBox addressBox=new ComboBox(){DropDownStyle=ComboBoxStyle.DropDown,Width=290,Font=new Font("Segoe UI",12)};
        private readonly Button guardButton=new Button(){Text="Guard.Scan"};
        /// <summary>
        /// Non-null only while a guard scan runs past its connect step; the guard button's click
        /// handler reads a non-null value as a request to cancel rather than to start.
        /// </summary>
        private CancellationTokenSource guardCancellation;
        private readonly Button findButton=new Button(){Text="Найти бокс",Width=170,Height=38};
        private readonly Button installButton=new Button(){Text="Установить",Width=195,Height=48};
        private readonly Button activateButton=new Button(){Text="Purchase.Activate",Width=215,Height=48};
        private readonly Button phonePurchaseButton=new Button(){Text="Purchase.PhoneTitle",Width=215,Height=48};
        private readonly Button websiteButton=new Button(){Text="Purchase.Website",Height=48};
        private readonly Button restoreButton=new Button(){Text="Вернуть штатный HOME",Width=310,Height=48};
        private readonly Button reportButton=new Button(){Text="Report.Send"};
        /// <summary>
        /// Records stages, command results and failures into a JSON file beside the session log;
        /// SendReportAsync hands it over only after the user accepts the consent prompt.
        /// </summary>
        private readonly DiagnosticsReporter diagnostics;
        private readonly Button helpButton=new Button(){Text="Журнал / помощь",Width=225,Height=38};
        private readonly TextBox logBox=new TextBox(){Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,BackColor=Color.FromArgb(19,31,43),ForeColor=Color.FromArgb(219,232,241),BorderStyle=BorderStyle.None,Font=new Font("Segoe UI",10)};
        private readonly Label statusLabel=new Label(){Text="Подготовка…",AutoSize=true,ForeColor=Color.FromArgb(84,220,210)};
        /// <summary>
        /// A marquee speed of 0 keeps the bar still; SetBusy switches it to 25 while an operation
        /// runs.
        /// </summary>
        private readonly ProgressBar progressBar=new ProgressBar(){Dock=DockStyle.Bottom,Height=5,Style=ProgressBarStyle.Marquee,MarqueeAnimationSpeed=0};
        private readonly ComboBox languageBox=new ComboBox(){DropDownStyle=ComboBoxStyle.DropDownList,Width=185,AccessibleName="Language / Мова / Язык"};
        private readonly string baseDirectory;
        private readonly string logPath;
        /// <summary>
        /// Null until StartupAsync loads the kit; SetBusy keeps the buttons that reach adb disabled
        /// while it is null.
        /// </summary>
        private PayloadInstaller kit;
        private AdbClient adb;
        /// <summary>
        /// Set only through SetBusy; while true it blocks closing the form and makes report and
        /// guard requests return early.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Phone number and endpoint from the last successful phone purchase; InstallAsync reuses
        /// the number without prompting when it targets the same endpoint string.
        /// </summary>
        private string purchasePhone;
        private string purchaseAddress;

        public InstallerForm(string directory) {
            this.baseDirectory=directory;
            // Created up front because both the session log and the diagnostics file are written
            // into it.
            Directory.CreateDirectory(Path.Combine(baseDirectory,"logs"));
            // One log file per launch, named by UTC time; the diagnostic file keeps that name with
            // the extension replaced, so yyyyMMdd-HHmmss.log pairs with
            // yyyyMMdd-HHmmss.diagnostic.json.
            logPath=Path.Combine(baseDirectory,"logs",DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+".log");
            diagnostics=new DiagnosticsReporter(Path.ChangeExtension(logPath,"diagnostic.json"));diagnostics.LogStage("start");
            // Starts at 1280×960 with a 740×560 floor; the Load handler later shrinks it to fit
            // the screen.
            this.Text="LANBERA Home · Установка";this.Size=new Size(1280,960);this.MinimumSize=new Size(740,560);this.StartPosition=FormStartPosition.CenterScreen;
            this.AutoScaleMode=AutoScaleMode.Dpi;this.Font=new Font("Segoe UI",11);
            this.BackColor=Color.FromArgb(10,20,32);this.ForeColor=Color.White;this.Padding=new Padding(28);
            Panel scrollPanel=new Panel(){Dock=DockStyle.Fill,AutoScroll=true};
            // Rows in order: title, intro, preparation note, address row, action row, status, log
            // and a final 42 px row; most sizes set here are replaced further down.
            TableLayoutPanel rootTable=new TableLayoutPanel(){Dock=DockStyle.Top,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,ColumnCount=1,RowCount=8};
            rootTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            rootTable.RowStyles.Add(new RowStyle(SizeType.Absolute,68));
            rootTable.RowStyles.Add(new RowStyle(SizeType.Absolute,96));
            rootTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            rootTable.RowStyles.Add(new RowStyle(SizeType.Absolute,55));
            rootTable.RowStyles.Add(new RowStyle(SizeType.Absolute,65));
            rootTable.RowStyles.Add(new RowStyle(SizeType.Absolute,35));
            rootTable.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            rootTable.RowStyles.Add(new RowStyle(SizeType.Absolute,42));
            FlowLayoutPanel titlePanel=new FlowLayoutPanel(){Dock=DockStyle.Fill};Label titleLabel=new Label(){Text="LANBERA Home",Font=new Font("Segoe UI",25,FontStyle.Bold),AutoSize=true};titlePanel.Controls.Add(titleLabel);
            // The index order must match the code array in the language handler: uk maps to 0, ru
            // to 2 and any other current language to English at 1.
            languageBox.Items.AddRange(new object[]{"Українська","English","Русский"});languageBox.SelectedIndex=Localizer.CurrentLanguage=="uk"?0:(Localizer.CurrentLanguage=="ru"?2:1);languageBox.Margin=new Padding(30,12,0,0);titlePanel.Controls.Add(languageBox);rootTable.Controls.Add(titlePanel);
            Label introLabel=new Label(){Text="Для RockTek G2 (Android 14) / G2 Next, G2S, GX1, GB1, NEXON X11 / X12 / GT1 и Mi Box (Android 9) / Xiaomi jaws / TV Box S 3rd Gen / Mi TV Stick soul (Android 14) / Dcolor GD2 / GD1 (Android 14) / Homatics Box R Lite 4K / KICKPI KP1 / KP3 (Android 14) / MECOOL KM6 (Android 10, V4.20201026) / KINHANK G1 (Android 14, UKG/20250313) / Tanix W2 (Android 11, 20230316) · Windows 10 / 11 (64 бит)\nКомпьютер и бокс — в одной сети. На боксе включите отладку.\nВсе инструменты внутри. Запросы Android подтвердите на телевизоре.",Dock=DockStyle.Fill};rootTable.Controls.Add(introLabel);
            Label preparationLabel=new Label(){Text="Install.PreparationShort",AutoSize=true,Dock=DockStyle.Top,ForeColor=Color.FromArgb(255,211,137),BackColor=Color.FromArgb(38,35,28),Padding=new Padding(12),Margin=new Padding(0,0,0,12)};
            rootTable.Controls.Add(preparationLabel);
            // Caps the wrapping labels at the table width minus 8 px but never below 250, so
            // AutoSize labels wrap instead of widening the layout; a 700 px table gives 692, a 200
            // px table gives 250.
            rootTable.SizeChanged+=delegate{
                int width=Math.Max(250,rootTable.ClientSize.Width-8);preparationLabel.MaximumSize=new Size(width,0);introLabel.MaximumSize=new Size(width,0);statusLabel.MaximumSize=new Size(width,0);
            };

            FlowLayoutPanel addressPanel=new FlowLayoutPanel(){Dock=DockStyle.Fill};addressPanel.Controls.Add(new Label(){Text="IP бокса:",AutoSize=true,Padding=new Padding(0,7,12,0)});addressPanel.Controls.Add(addressBox);addressPanel.Controls.Add(findButton);addressPanel.Controls.Add(guardButton);rootTable.Controls.Add(addressPanel);
            FlowLayoutPanel actionPanel=new FlowLayoutPanel(){Dock=DockStyle.Fill};actionPanel.Controls.Add(installButton);actionPanel.Controls.Add(restoreButton);actionPanel.Controls.Add(phonePurchaseButton);actionPanel.Controls.Add(activateButton);actionPanel.Controls.Add(websiteButton);rootTable.Controls.Add(actionPanel);
            rootTable.Controls.Add(statusLabel);rootTable.Controls.Add(logBox);
            // Every row except the log row now sizes to its content; the log row gets a fixed 220
            // px height below, since the table grows with its content inside the scrolling panel.
            foreach(int row in new[]{0,1,2,3,4,5,7})rootTable.RowStyles[row].SizeType=SizeType.AutoSize;
            foreach(FlowLayoutPanel panel in new[]{titlePanel,addressPanel,actionPanel}){panel.AutoSize=true;panel.Dock=DockStyle.Top;panel.WrapContents=true;}
            // The purchase note appended here is overwritten when the intro label is rebuilt after
            // LocalizeControls.
            introLabel.AutoSize=true;introLabel.Padding=new Padding(0,4,0,12);introLabel.Text+="\n"+Localizer.GetMessage("Purchase.Internet");rootTable.RowStyles[6].SizeType=SizeType.Absolute;rootTable.RowStyles[6].Height=220;
            FlowLayoutPanel footerPanel=new FlowLayoutPanel(){Dock=DockStyle.Bottom};footerPanel.Controls.Add(helpButton);footerPanel.Controls.Add(reportButton);Label footerLabel=new Label(){Text="Штатный лаунчер и данные сохраняются.",AutoSize=true,Padding=new Padding(10,8,0,0),ForeColor=Color.Silver};footerPanel.Controls.Add(footerLabel);
            // Docked controls added later are laid out first, so the progress bar takes the bottom
            // edge, the footer sits above it and the scroll panel fills the rest.
            scrollPanel.Controls.Add(rootTable);this.Controls.Add(scrollPanel);this.Controls.Add(footerPanel);this.Controls.Add(progressBar);footerPanel.AutoSize=true;footerPanel.WrapContents=true;
            this.Load+=delegate{
                // Shrinks the window to the screen's working area and centres it; a 1280×960
                // window on a 1366×728 work area becomes 1280×728 with its left edge 43 px inside
                // the area.
                Rectangle area=Screen.FromControl(this).WorkingArea;Size=new Size(Math.Min(this.Width,area.Width),Math.Min(this.Height,area.Height));this.Location=new Point(area.Left+(area.Width-this.Width)/2,area.Top+(area.Height-this.Height)/2);
            };
            // Shared flat style for these buttons; AutoSize with a 40 px minimum height lets
            // translated captions of any length fit.
            foreach(Button button in new[]{guardButton,findButton,installButton,restoreButton,helpButton,reportButton,activateButton,phonePurchaseButton,websiteButton}){
                button.AutoSize=true;button.AutoSizeMode=AutoSizeMode.GrowAndShrink;button.MinimumSize=new Size(0,40);button.Padding=new Padding(10,6,10,6);        button.FlatStyle=FlatStyle.Flat;button.FlatAppearance.BorderColor=Color.FromArgb(58,101,120);
                button.BackColor=Color.FromArgb(27,55,71);button.ForeColor=Color.White;button.Cursor=Cursors.Hand;
            }
            installButton.BackColor=Color.FromArgb(0,115,125);installButton.Font=new Font(this.Font,FontStyle.Bold);
            // While a scan runs, GuardScanAsync re-enables this button as a cancel button; a click
            // then cancels the token and disables the button until the scan's cleanup restores its
            // caption and state.
            guardButton.Click+=async delegate{if(guardCancellation!=null){guardCancellation.Cancel();guardButton.Enabled=false;return;}await GuardScanAsync();};
            installButton.Click+=async delegate{await InstallAsync(false);};
            restoreButton.Click+=async delegate{await InstallAsync(true);};
            findButton.Click+=async delegate{await FindDevicesAsync();};
            activateButton.Click+=async delegate{await PurchaseAsync(true);};
            phonePurchaseButton.Click+=async delegate{await PurchaseAsync(false);};
            websiteButton.Click+=delegate{PurchaseDialogs.OpenWebsite(this);};
            // Opens the base directory in Explorer, where the logs folder and README live; the
            // path is quoted so spaces stay within one argument.
            helpButton.Click+=delegate{Process.Start("explorer.exe",AdbClient.QuoteArgument(baseDirectory));};
            reportButton.Click+=async delegate{await SendReportAsync();};
            // One pass over the whole form: texts that are message keys are stored in Tag and
            // translated, which the language handler later relies on.
            LocalizeControls(this);
            // The intro label is assembled by hand, with the Russian intro text itself used as the
            // lookup key, and is rebuilt the same way on each language change.
            string introText="Для RockTek G2 (Android 14) / G2 Next, G2S, GX1, GB1, NEXON X11 / X12 / GT1 и Mi Box (Android 9) / Xiaomi jaws / TV Box S 3rd Gen / Mi TV Stick soul (Android 14) / Dcolor GD2 / GD1 (Android 14) / Homatics Box R Lite 4K / KICKPI KP1 / KP3 (Android 14) / MECOOL KM6 (Android 10, V4.20201026) / KINHANK G1 (Android 14, UKG/20250313) / Tanix W2 (Android 11, 20230316) · Windows 10 / 11 (64 бит)\nКомпьютер и бокс — в одной сети. На боксе включите отладку.\nВсе инструменты внутри. Запросы Android подтвердите на телевизоре.";introLabel.Text="X2 Cube (20221007) / TOX1 (20201216) / Ugoos AM6 · Android 9 / Ugoos X3 · Android 9 + ATV module / UGOOS SK1 / AM9 Pro · Android 14 / UGOOS X5M / SK4 / TOX5 Lite · Android 14 · Magisk" +Environment.NewLine +Localizer.GetMessage(introText)+"\n" +Localizer.GetMessage("Purchase.Internet");this.languageBox.SelectedIndexChanged+=delegate{
                // A language switch saves the choice, retranslates tagged controls, rebuilds the
                // intro, rewrites README.txt in the new language and resets the status line to the
                // ready or the preparation-failure message, depending on whether the kit loaded.
                Localizer.SaveLanguage(new[]{"uk","en","ru"}[languageBox.SelectedIndex]);RelocalizeControls(this);introLabel.Text="X2 Cube (20221007) / TOX1 (20201216) / Ugoos AM6 · Android 9 / Ugoos X3 · Android 9 + ATV module / UGOOS SK1 / AM9 Pro · Android 14 / UGOOS X5M / SK4 / TOX5 Lite · Android 14 · Magisk"+Environment.NewLine+Localizer.GetMessage(introText)+"\n"+Localizer.GetMessage("Purchase.Internet");WriteReadme();this.statusLabel.Text=Localizer.GetMessage(this.kit!=null?"Комплект проверен. Выберите найденный адрес или введите IP бокса.":"Ошибка подготовки: ");
            };
            this.FormClosing+=delegate(object sender,FormClosingEventArgs e){
                // Refuses to close while any operation holds busy and explains why in a message
                // box.
                if(busy){e.Cancel=true;MessageBox.Show(this,Localizer.GetMessage("Дождитесь окончания операции. При переключении HOME преждевременное закрытие мешает автоматическому откату."),Localizer.GetMessage("Операция выполняется"),MessageBoxButtons.OK,MessageBoxIcon.Information);}
            };
            // Startup waits for Shown so the window is already visible and can display log lines
            // while the kit loads.
            this.Shown+=async delegate{await StartupAsync();};
        }

        /// <summary>
        /// Loads the kit off the UI thread, builds the AdbClient from the kit's adb executable and
        /// feeds its command and status callbacks into diagnostics. If loading fails, kit stays
        /// null, so after SetBusy(false) the device buttons stay disabled. The device search runs
        /// after the finally block because it sets and clears busy itself.
        /// </summary>
        private async Task StartupAsync(){
            SetBusy(true);
            try{
                Log(Localizer.GetMessage("Проверка встроенного комплекта…"));this.kit=await Task.Run(new Func<PayloadInstaller>(this.LoadKit));this.adb=new AdbClient(this.kit.ResolvePayloadPath("adb/adb.exe"));
                this.adb.CommandCompleted=this.diagnostics.LogCommand;this.adb.StatusChanged=this.diagnostics.LogStage;
                this.WriteReadme();Log(Localizer.GetMessage("Комплект проверен. Выберите найденный адрес или введите IP бокса."));}
            catch(Exception ex){this.diagnostics.LogFailure(ex);Log(Localizer.GetMessage("Ошибка подготовки: ")+ex.Message);}
            finally{SetBusy(false);}
            if(this.kit!=null)await this.FindDevicesAsync();
        }

        /// <summary>
        /// Replaces the address list with the candidates the AdbClient reports. With exactly one
        /// candidate it also fills the address box, with several the user must pick one, and with
        /// none a hint to enter the IP by hand is logged.
        /// </summary>
        private async Task FindDevicesAsync(){
            SetBusy(true);
            try{
                Log(Localizer.GetMessage("Поиск устройств с ADB в локальной сети…"));List<string> addresses=await this.adb.GetCandidateAddressesAsync();addressBox.Items.Clear();
                foreach(string address in addresses)this.addressBox.Items.Add(address);if(addresses.Count==1)addressBox.Text=addresses[0];
                Log(addresses.Count==0?Localizer.GetMessage("Бокс не найден. Включите отладку и введите его IP из настроек сети."):Localizer.GetMessage("Найдено адресов: ")+addresses.Count+Localizer.GetMessage(". Модель будет проверена до установки."));
            }
            catch(Exception ex){diagnostics.LogFailure(ex);Log(ex.Message);}finally{SetBusy(false);}
        }

        /// <summary>
        /// Central switch for operation state: the report button and the address and language boxes
        /// follow busy alone, while the device buttons also need a loaded kit. The help and website
        /// buttons are not touched here and stay usable during operations.
        /// </summary>
        private void SetBusy(bool value){
            this.busy=value;
            this.reportButton.Enabled=!value;this.guardButton.Enabled=!value&&this.kit!=null;this.findButton.Enabled=this.installButton.Enabled=this.restoreButton.Enabled=this.activateButton.Enabled=this.phonePurchaseButton.Enabled=!value&&this.kit!=null;
            this.addressBox.Enabled=this.languageBox.Enabled=!value;progressBar.MarqueeAnimationSpeed=value?25:0;
        }

        private void Log(string message){
            // Lets worker threads log: a call from off the UI thread is re-posted with BeginInvoke
            // and returns at once.
            if(this.InvokeRequired){this.BeginInvoke(new Action<string>(this.Log),message);return;}
            // Each line gets a local-time stamp and goes to both the text box and the session log
            // file.
            message=Localizer.GetMessage(message);string line=DateTime.Now.ToString("HH:mm:ss")+"  "+message;logBox.AppendText(line+Environment.NewLine);
            // A failed file write only adds a notice on screen. The status label shows at most 98
            // characters: a 150-character message becomes its first 97 characters plus an
            // ellipsis.
            try{File.AppendAllText(this.logPath,line+Environment.NewLine);}catch(IOException){logBox.AppendText(Localizer.GetMessage("Не удалось записать лог на ПК. Проверьте свободное место.\r\n"));}statusLabel.Text=message.Length>100? message.Substring(0,97)+"…":message;
        }

        /// <summary>
        /// Declining consent or calling while busy returns without touching diagnostics. A
        /// successful send shows the returned report id in the log and in a message box; a failure
        /// is recorded and logged without its details.
        /// </summary>
        private async Task SendReportAsync(){
            if(this.busy)return;
            if(MessageBox.Show(this,Localizer.GetMessage("Report.Consent"),Localizer.GetMessage("Report.Send"),MessageBoxButtons.OKCancel,MessageBoxIcon.Information)!=DialogResult.OK)return;
            SetBusy(true);
            try{
                string reportId=await this.diagnostics.SendReportAsync();
                Log(Localizer.GetMessage("Report.Done")+" "+reportId);
                MessageBox.Show(this,Localizer.GetMessage("Report.Done")+"\n"+reportId,Localizer.GetMessage("Report.Send"));
            }catch(Exception ex){diagnostics.LogFailure(ex);Log(Localizer.GetMessage("Report.Error"));}
            finally{SetBusy(false);}
        }

        /// <summary>
        /// Validates the address before going busy, so a bad entry only logs an error. After
        /// connecting it publishes its token source through guardCancellation and re-enables the
        /// guard button for cancelling, then runs the audit on a worker thread with Log as its
        /// progress output. On failure, whether the token was cancelled decides between the
        /// cancelled and the incomplete message.
        /// </summary>
        private async Task GuardScanAsync(){
            if(this.busy)return;
            string address;
            try{address=DeviceRules.ParseAdbEndpoint(this.addressBox.Text);}
            catch(Exception ex){diagnostics.LogFailure(ex);Log(ex.Message);return;}
            SetBusy(true);
            CancellationTokenSource cancellation=new CancellationTokenSource();
            try{
                try{
                    Log(Localizer.GetMessage("Guard.Start"));await this.adb.ConnectAsync(address,new Action<string>(Log));
                    this.guardCancellation=cancellation;this.guardButton.Text=Localizer.GetMessage("Guard.Cancel");guardButton.Enabled=true;
                    // The audit gets the bundled adb path, the endpoint, the logs folder for its
                    // output, the cancellation token and the connected serial.
                    string result=await Task.Run(()=>IocScanner.RunAudit(this.kit.ResolvePayloadPath("adb/adb.exe"),address,Path.Combine(this.baseDirectory,"logs"),new Action<string>(this.Log),cancellation.Token,true,null,null,null,false,this.adb.ConnectedSerial));
                    MessageBox.Show(this,result+Environment.NewLine+Path.Combine(this.baseDirectory,"logs"),Localizer.GetMessage("Guard.Scan"),MessageBoxButtons.OK,MessageBoxIcon.Information);
                }catch(BlockedAccessException ex){ShowBlockedAccess(ex);}catch(Exception ex){diagnostics.LogFailure(ex);Log(cancellation.IsCancellationRequested?Localizer.GetMessage("Guard.Cancelled"):Localizer.GetMessage("Guard.Incomplete")+" "+ex.Message);}
                finally{this.guardCancellation=null;this.guardButton.Text=Localizer.GetMessage("Guard.Scan");SetBusy(false);}
            }finally{cancellation.Dispose();}
        }

        /// <summary>
        /// Logs the block message and offers to open a help page; if the shell cannot open it, the
        /// address is shown in a message box so it can be copied.
        /// </summary>
        private void ShowBlockedAccess(BlockedAccessException error){
            Log(error.Message);
            if(MessageBox.Show(this,error.Message+Environment.NewLine+Localizer.GetMessage("Guard.Open"),Localizer.GetMessage("Guard.Scan"),MessageBoxButtons.YesNo,MessageBoxIcon.Exclamation)==DialogResult.Yes){
                try{Process.Start(new ProcessStartInfo("https://lanbera.example/tv-box-guard/uk.html"){UseShellExecute=true});}
                catch(Win32Exception){MessageBox.Show(this,"https://lanbera.example/tv-box-guard/uk.html",Localizer.GetMessage("Guard.Scan"));}
            }
        }

        /// <summary>
        /// Two entry modes share this method: activation first asks for the activation code, phone
        /// purchase first asks for a phone number, and a null answer means the dialog was
        /// cancelled. The device is connected and identified before the activator starts, so the
        /// target can be logged. The activator then pulls the phone number and the activation codes
        /// through its two delegates.
        /// </summary>
        private async Task PurchaseAsync(bool isActivation){
            diagnostics.LogStage(isActivation?"activation":"purchase_phone");
            string code=isActivation?PurchaseDialogs.RequestActivationCode(this,false):PurchaseDialogs.PromptPhoneNumber(this);
            if(code==null)return;
            string address;
            try{address=DeviceRules.ParseAdbEndpoint(this.addressBox.Text);}catch(Exception ex){MessageBox.Show(this,ex.Message,Localizer.GetMessage("Адрес бокса"));return;}
            SetBusy(true);
            try{
                bool useManualOnce=false;
                await this.adb.ConnectAsync(address,new Action<string>(this.Log));
                DeviceProfile device=await new AdbController(this.adb,this.kit,this.baseDirectory,new Action<string>(this.Log),null).GetDeviceAsync();
                if(device.IsTanixW2)diagnostics.LogStage("TANIX_W2");
                Log(Localizer.GetMessage("Purchase.Target")+device.DisplayName+" · "+address);
                useManualOnce=true;
                PurchaseClient progress=new PurchaseClient();progress.TraceHandler=this.diagnostics.LogStageResult;
                // In activation mode the first code request returns the code already typed and
                // later requests open the dialog with the retry flag; in phone mode every code
                // request opens the dialog. The phone delegate returns the number entered up front
                // in phone mode and prompts for one in activation mode.
                DeviceActivator flow=new DeviceActivator(progress,()=>Task.FromResult(isActivation?PurchaseDialogs.PromptPhoneNumber(this):code),retry=>{if(isActivation&&useManualOnce){useManualOnce=false;return Task.FromResult(code);}return Task.FromResult(PurchaseDialogs.RequestActivationCode(this,retry));},isActivation,!isActivation);
                await flow.ExecuteAsync(this.adb,new Action<string>(this.Log));
                // Stored only after a successful phone purchase, so InstallAsync can skip the
                // phone prompt for this endpoint.
                if(!isActivation){this.purchasePhone=code;this.purchaseAddress=address;}
                Log(Localizer.GetMessage("Purchase.Ready"));
            }catch(PurchaseCodeException ex){diagnostics.LogFailure(ex);Log(ex.Message);PurchaseDialogs.ShowActivation(this,ex.Message);}
            catch(OperationCanceledException ex){Log(ex.Message);}
            catch(Exception ex){diagnostics.LogFailure(ex);Log(Localizer.GetMessage("Операция не завершена: ")+ex.Message);}
            finally{SetBusy(false);}
        }

        /// <summary>
        /// Ukrainian gets its own review video and every other language shares the second one.
        /// </summary>
        private static string ReviewVideoUrl{
            get{return Localizer.CurrentLanguage=="uk"?"https://youtu.be/WmBhyZVrBSQ":"https://youtu.be/YvxeM1clh5U";}
        }

        /// <summary>
        /// Shows a modal preparation dialog and returns true only when the check button closes it
        /// with OK; the later button, Escape or closing the window give false. With notReady set,
        /// the not-ready notice sits above the instructions. The review link appears only for
        /// IsTox5 devices, and the using block disposes the dialog after it closes.
        /// </summary>
        private bool ConfirmUgoosModule(DeviceProfile device,bool notReady){
            using(Form dialog=new Form(){Text=device.UgoosLabel+" · Android 14",StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MinimizeBox=false,MaximizeBox=false,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Font=this.Font,Padding=new Padding(18)}){
                FlowLayoutPanel content=new FlowLayoutPanel(){FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoSize=true,Dock=DockStyle.Fill};
                content.Controls.Add(new Label(){AutoSize=true,MaximumSize=new Size(480,0),Text=(notReady?Localizer.GetMessage("Ugoos.NotReady")+Environment.NewLine+Environment.NewLine:"")+Localizer.GetMessage("Ugoos.Prepare")});
                if(device.IsTox5){
                    LinkLabel reviewLink=new LinkLabel(){Text=Localizer.GetMessage("Ugoos.Review"),AutoSize=true,Margin=new Padding(3,14,3,14)};
                    reviewLink.LinkClicked+=delegate{
                        try{Process.Start(new ProcessStartInfo(ReviewVideoUrl){UseShellExecute=true});}
                        catch(Win32Exception){MessageBox.Show(dialog,ReviewVideoUrl,reviewLink.Text);}
                    };
                    content.Controls.Add(reviewLink);
                }
                FlowLayoutPanel buttons=new FlowLayoutPanel(){AutoSize=true};
                Button checkButton=new Button(){Text=Localizer.GetMessage("Ugoos.Check"),AutoSize=true,DialogResult=DialogResult.OK};
                Button laterButton=new Button(){Text=Localizer.GetMessage("Ugoos.Later"),AutoSize=true,DialogResult=DialogResult.Cancel};
                buttons.Controls.Add(checkButton);buttons.Controls.Add(laterButton);content.Controls.Add(buttons);
                dialog.Controls.Add(content);dialog.AcceptButton=checkButton;dialog.CancelButton=laterButton;
                return dialog.ShowDialog(this)==DialogResult.OK;
            }
        }

        /// <summary>
        /// Connects, identifies the device and installs or restores, repeating the whole sequence
        /// after a dropped connection. Each pass builds a fresh activator and controller. Failures
        /// other than not-ready and blocked access are held in failure and rethrown to the outer
        /// handlers unless ConnectionChecker judges the box offline. In that case the reconnect
        /// dialog may supply a new address and the loop starts over. A return from inside the try
        /// still runs the finally block, which clears busy.
        /// </summary>
        private async Task InstallAsync(bool restore){
            diagnostics.LogStage(restore?"restore":"install");
            string pairedAddress;
            try{pairedAddress=DeviceRules.ParseAdbEndpoint(this.addressBox.Text);}catch(Exception ex){MessageBox.Show(this,ex.Message,Localizer.GetMessage("Адрес бокса"),MessageBoxButtons.OK,MessageBoxIcon.Information);return;}
            bool installCompleted=false;
            SetBusy(true);
            try{
                // session and the module flag outlive the loop passes: session registers each
                // identified device, and the flag keeps the preparation dialog to one showing per
                // run plus one after each not-ready report.
                ConnectionChecker session=new ConnectionChecker();bool ugoosModuleReady=false;
                while(true){
                    AdbController installer=null;DeviceProfile device=null;Exception failure=null;
                    try{
                        await this.adb.ConnectAsync(pairedAddress,new Action<string>(this.Log));
                        PurchaseClient progress=new PurchaseClient();progress.TraceHandler=this.diagnostics.LogStageResult;
                        // The phone delegate reuses the remembered purchase number only when the
                        // purchase used this same endpoint string; otherwise it prompts.
                        DeviceActivator flow=new DeviceActivator(progress,()=>Task.FromResult(this.purchaseAddress==pairedAddress&&this.purchasePhone!=null?this.purchasePhone:PurchaseDialogs.PromptPhoneNumber(this)),this.RequestActivationCodeAsync,false,false);
                        installer=new AdbController(this.adb,this.kit,this.baseDirectory,new Action<string>(this.Log),flow);
                        device=await installer.GetDeviceAsync();
                        session.Register(device);
                        if(device.IsTanixW2)diagnostics.LogStage("TANIX_W2");
                        Log(Localizer.GetMessage("Purchase.Target")+device.DisplayName+" · "+pairedAddress);
                        // Declining the preparation dialog ends the run without installing.
                        if(!restore&&device.UsesUgoosModule&&!ugoosModuleReady){if(!ConfirmUgoosModule(device,false))return;ugoosModuleReady=true;}
                        if(restore)await installer.RestoreStockHomeAsync();else await installer.InstallAsync(pairedAddress);
                        installCompleted=true;
                        break;
                    }catch(NotReadyException ex){Log(ex.Message);if(restore||!ConfirmUgoosModule(device,true))return;continue;}
                    catch(BlockedAccessException ex){ShowBlockedAccess(ex);return;}
                    catch(Exception ex){failure=ex;}
                    // IsOfflineAsync also learns whether the controller was mid-reconnect; if it
                    // does not report offline, the failure is rethrown to the outer handlers,
                    // including the purchase-specific ones.
                    if(!await ConnectionChecker.IsOfflineAsync(this.adb,failure,installer!=null&&installer.Reconnecting))throw failure;
                    Log(Localizer.GetMessage("Операция не завершена: ")+failure.Message);Log(Localizer.GetMessage("Reconnect.Hint"));
                    // Cancelling the reconnect dialog pauses instead of failing: the loop ends
                    // with installCompleted still false and no error is logged.
                    string newAddress=ReconnectDialog.ShowReconnect(this,pairedAddress,restore);
                    if(newAddress==null){Log(Localizer.GetMessage("Reconnect.Paused"));break;}
                    // The new address is written back to the address box so later operations use
                    // it too.
                    pairedAddress=newAddress;this.addressBox.Text=pairedAddress;Log(Localizer.GetMessage("Reconnect.Restarting"));
                }
            }catch(PurchaseCodeException ex){diagnostics.LogFailure(ex);Log(ex.Message);PurchaseDialogs.ShowActivation(this,ex.Message);}
            catch(PurchaseDeniedException ex){Log(ex.Message);PurchaseDialogs.ShowLicense(this);}
            catch(OperationCanceledException ex){Log(ex.Message);}
            catch(Exception ex){diagnostics.LogFailure(ex);Log(Localizer.GetMessage("Операция не завершена: ")+ex.Message);Log(Localizer.GetMessage("Подробности сохранены в журнале. Исправьте указанную причину и повторите; данные приложений не удаляются."));}
            finally{
                // Install runs always log the protection-restore reminder, even after failure or
                // cancel; the guard warning is added only when the install finished.
                if(!restore){Log(Localizer.GetMessage("Install.PlayProtectRestore"));if(installCompleted&&!string.IsNullOrEmpty(this.adb.GuardWarning))Log(this.adb.GuardWarning);}
                SetBusy(false);
            }
        }

        /// <summary>
        /// Depth-first: a text that is a known message key is saved in Tag before the children are
        /// visited, then the control's text is replaced by its translation. A control whose Tag
        /// already holds a string is translated the same way.
        /// </summary>
        private static void LocalizeControls(Control control){
            if(Localizer.HasMessage(control.Text))control.Tag=control.Text;
            foreach(Control child in control.Controls)LocalizeControls(child);
            if(control.Tag is string)control.Text=Localizer.GetMessage((string)control.Tag);
        }

        /// <summary>
        /// Retranslates from the keys saved in Tag, so it depends on an earlier LocalizeControls
        /// pass; untagged controls keep their current text.
        /// </summary>
        private static void RelocalizeControls(Control control){
            if(control.Tag is string)control.Text=Localizer.GetMessage((string)control.Tag);
            foreach(Control child in control.Controls)RelocalizeControls(child);
        }

        /// <summary>
        /// Overwrites README.txt in the base directory with the current-language help and the Wi-Fi
        /// hint; if the file cannot be written, only the directory path is logged.
        /// </summary>
        private void WriteReadme(){
            try{File.WriteAllText(Path.Combine(baseDirectory,"README.txt"),HelpText+Environment.NewLine+Localizer.GetMessage("Install.WifiHint"));}
            catch(IOException){Log("Help: "+baseDirectory);}
            catch(UnauthorizedAccessException){Log("Help: "+baseDirectory);}
        }

        public static string HelpText{
            get{
                // uk and en select their own texts and every other language falls back to Russian,
                // followed by localized notes, the website label with its payment link and a
                // channel link.
                return (Localizer.CurrentLanguage=="uk"?HelpUk:(Localizer.CurrentLanguage=="en"?HelpEn:HelpRu))+"\r\n"+Localizer.GetMessage("W2.Help")+"\r\n"+Localizer.GetMessage("Purchase.Internet")+"\r\n"+Localizer.GetMessage("Purchase.Website")+": https://lanbera.example/lanbera-home/#payment\r\nhttps://t.me/example_channel\r\n";
            }
        }

        /// <summary>
        /// Runs on a worker thread from StartupAsync; an exception thrown here surfaces there as a
        /// preparation failure.
        /// </summary>
        private PayloadInstaller LoadKit() {
            return PayloadInstaller.Install(this.baseDirectory);
        }
        /// <summary>
        /// Wraps the synchronous activation-code dialog in an already-completed task to fit the
        /// delegate the activator expects.
        /// </summary>
        private Task<string> RequestActivationCodeAsync(bool retry){return Task.FromResult(PurchaseDialogs.RequestActivationCode(this,retry));}
    }
}
