using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

// Main window: folder choice (auto-detect from OBS or manual), watch toggle, startup, tray.
// Theme comes from Theme.cs and the Ui primitives in Ui.cs.
class MainForm : Form {
    internal const string AppName = "JalraTro";

    private const string HelpText =
        "JalraTro - organizes your OBS clips so they show up in the NVIDIA Alt+Z gallery\r\n" +
        "\r\n" +
        "What it does\r\n" +
        "  Sets Explorer > Properties > Details > \"Encoded by\" = NVIDIA APP on new .mp4/.mkv clips\r\n" +
        "  (e.g. OBS replay-buffer saves), so the NVIDIA overlay (Alt+Z) Gallery lists them.\r\n" +
        "  Metadata only: no remux, no re-encode, no rename. Clips already tagged are skipped.\r\n" +
        "\r\n" +
        "Which folder?\r\n" +
        "  Automatic: it reads where OBS saves clips (OBS > Settings > Output > Recording Path;\r\n" +
        "  the Replay Buffer saves there too) and watches that folder. It only reads OBS's\r\n" +
        "  settings, it never changes them. Best setup: OBS saves to Videos\\NVIDIA\\Desktop.\r\n" +
        "  To watch another folder switch the toggle to \"Select manually\" (\"Auto-detect\" undoes it).\r\n" +
        "  Only clips saved directly in that folder are tagged.\r\n" +
        "\r\n" +
        "Alt+Z Gallery tip\r\n" +
        "  In the NVIDIA app, keep the Gallery / Videos location set to the PARENT folder\r\n" +
        "  Videos\\NVIDIA - NOT Videos\\NVIDIA\\Desktop. The gallery expects game folders\r\n" +
        "  (Desktop, game names...) inside that root; pointing it one level too deep shows an\r\n" +
        "  empty gallery even though the clips are tagged. This app never changes that setting.\r\n" +
        "\r\n" +
        "Tray / Startup\r\n" +
        "  Closing the window keeps it watching in the tray (near the clock).\r\n" +
        "  Right-click the tray icon > Exit to quit. \"Run at Windows startup\" starts it\r\n" +
        "  hidden in the tray at login. Settings: %APPDATA%\\JalraTro\r\n" +
        "\r\n" +
        "License\r\n" +
        "  Click License to see your plan and expiry, or \"Deactivate this PC\" to move\r\n" +
        "  your key to another PC. Support: support@mail.example\r\n" +
        "\r\n" +
        "Windows SmartScreen may warn the first time: More info > Run anyway.";

    // refresh the license state (expiry + version window) every 12h while the app runs
    private const int LicenseCheckMs = 12 * 60 * 60 * 1000;
    // re-read OBS's save folder every 30s so changes in OBS are picked up
    private const int ObsDetectMs = 30 * 1000;

    private StatusIcon folderIcon;
    private Label lblFolderHead, lblFolderSub;
    private Segmented modeToggle;
    private FlatBtn btnSelect, btnUseNv;
    private ToolTip folderTip = new ToolTip();
    private FlatBtn btnOpen, btnHow, btnStart, btnHelp, btnLicense;
    private Toggle chkStartup;
    private StatusPill pill;
    private Label lblStatus, lblTip;
    private ActivityList activityList;
    private NotifyIcon tray = new NotifyIcon();

    private Settings settings;
    private Watcher watcher;
    private string watchFolder = "";     // what we're actually watching (for the UI)

    // OBS state (auto-detect mode)
    private ObsInfo obs = new ObsInfo();
    private string obsLogged;            // last logged OBS key, so changes are logged once

    private bool detectReady;            // enables periodic OBS re-checks once startup detection is done

    private bool licenseLocked;          // paywall is showing - watcher stays stopped

    private bool startHidden;            // true = launched at login, start in the tray
    private bool reallyExit;             // set by tray Exit

    private bool loadingUi;               // guard for programmatic control changes
    private bool licChecking;            // a revalidation call is already in flight
    private System.Windows.Forms.Timer licTimer = new System.Windows.Forms.Timer();     // periodic license re-check while running
    private System.Windows.Forms.Timer detectTimer = new System.Windows.Forms.Timer();  // periodic OBS save-folder re-check (auto mode)

    public MainForm(bool startHidden) {
        this.startHidden = startHidden;
        settings = Settings.Load();
        obs = ObsConfig.Detect();


        Text = AppName + "  v1.3";
        Ui.StyleForm(this);
        // scaled for this monitor's DPI
        ClientSize = Ui.Z(720, 656);
        MinimumSize = SizeFromClientSize(Ui.Z(680, 576));
        StartPosition = FormStartPosition.CenterScreen;
        Icon = Ui.AppIcon(Size.Empty);

        // This is the design width in unscaled units. Every position below is given in these units
        // and scaled through Ui.S/Ui.P/Ui.Z.
        int ww = 720;

        // ---- header ----
        Brand brand = new Brand();
        brand.Location = Ui.P(22, 16);
        Label sub = Ui.Lbl("Gets your OBS clips into the NVIDIA Alt+Z gallery", Ui.P(23, 58), Ui.F(9.75f), Theme.Muted);
        pill = new StatusPill();
        pill.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // The right edge is 22 units from the 720 design width. The pill's scaled width is
        // subtracted so it is right-aligned.
        pill.Location = new Point(Ui.S(ww - 22) - Ui.S(120), Ui.S(24));
        pill.Width = Ui.S(120);
        pill.SetState("Paused", Theme.Amber);

        // ---- folder card ----
        int cardW = ww - 44;
        Card fc = new Card();
        fc.Location = Ui.P(22, 92);
        fc.Size = Ui.Z(cardW, 196);
        fc.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        Label cap = Ui.Lbl("CLIPS FOLDER", Ui.P(18, 19), Ui.F(8.25f, FontStyle.Bold), Theme.Muted);

        modeToggle = new Segmented(new[] { "Auto-detect", "Select manually" });
        modeToggle.Size = Ui.Z(320, 36);
        // fc.Width is already scaled, so only the margin is passed through Ui.S here.
        modeToggle.Location = new Point(fc.Width - Ui.S(14) - modeToggle.Width, Ui.S(10));
        modeToggle.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        modeToggle.Selected = settings.AutoFolder ? 0 : 1;
        modeToggle.SelectedChanged += delegate { SetMode(modeToggle.Selected == 0); };

        // status line: icon + two text lines. The buttons below keep the same positions in both
        // modes, so switching modes never shifts the layout.
        folderIcon = new StatusIcon();
        folderIcon.Location = Ui.P(18, 56);
        lblFolderHead = new Label(); lblFolderHead.Location = Ui.P(50, 54); lblFolderHead.Size = Ui.Z(cardW - 68, 26);
        lblFolderHead.Font = Ui.F(10.5f, FontStyle.Bold); lblFolderHead.ForeColor = Theme.Text;
        lblFolderHead.AutoEllipsis = true; lblFolderHead.TextAlign = ContentAlignment.MiddleLeft;
        lblFolderHead.BackColor = Color.Transparent;
        lblFolderHead.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        lblFolderSub = new Label(); lblFolderSub.Location = Ui.P(50, 80); lblFolderSub.Size = Ui.Z(cardW - 68, 20);
        lblFolderSub.Font = Ui.F(9.0f); lblFolderSub.ForeColor = Theme.Muted;
        lblFolderSub.AutoEllipsis = true; lblFolderSub.TextAlign = ContentAlignment.MiddleLeft;
        lblFolderSub.BackColor = Color.Transparent;
        lblFolderSub.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        btnSelect = Ui.Button("Select folder...", Ui.P(18, 110), Ui.Z(176, 40), true);
        btnSelect.Font = Ui.F(10f, FontStyle.Bold);
        btnSelect.Click += delegate { Browse(); };
        btnUseNv = Ui.Button("Use Videos\\NVIDIA\\Desktop", Ui.P(202, 113), Ui.Z(196, 34), false);
        btnUseNv.Font = Ui.F(9f);
        btnUseNv.Click += delegate { UseSuggested(); };
        btnOpen = Ui.Button("Open clips folder", Ui.P(18, 110), Ui.Z(176, 40), false);
        btnOpen.Click += delegate { OpenFolder(); };

        // shown only in auto mode when OBS isn't saving clips to Videos\NVIDIA - opens the how-to
        btnHow = Ui.Button("Show me how", Ui.P(202, 110), Ui.Z(176, 40), true);
        btnHow.Font = Ui.F(9.75f, FontStyle.Bold);
        btnHow.Fill = Theme.Amber;
        btnHow.HoverFill = Theme.Blend(Theme.Amber, Color.White, 0.80);
        btnHow.DownFill = Theme.Blend(Theme.Amber, Color.Black, 0.85);
        btnHow.TextColor = Theme.OnAccent;
        btnHow.Visible = false;
        btnHow.Click += delegate { ShowHowTo(); };

        chkStartup = new Toggle("Run at Windows startup (in tray)");
        chkStartup.Location = Ui.P(18, 160);

        fc.Controls.Add(cap);
        fc.Controls.Add(modeToggle);
        fc.Controls.Add(folderIcon);
        fc.Controls.Add(lblFolderHead);
        fc.Controls.Add(lblFolderSub);
        fc.Controls.Add(btnSelect);
        fc.Controls.Add(btnUseNv);
        fc.Controls.Add(btnOpen);
        fc.Controls.Add(btnHow);
        fc.Controls.Add(chkStartup);

        // ---- start row ----
        btnStart = Ui.Button("Start watching", Ui.P(22, 304), Ui.Z(210, 50), true);
        btnStart.Click += delegate { if (watcher == null) StartWatching(true); else StopWatching(); };

        btnHelp = Ui.Button("Help", Ui.P(ww - 22 - 100, 304), Ui.Z(100, 50), false);
        btnHelp.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnHelp.Click += delegate { ShowHelp(); };

        btnLicense = Ui.Button("License", Ui.P(ww - 22 - 100 - 10 - 116, 304), Ui.Z(116, 50), false);
        btnLicense.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnLicense.Click += delegate { ShowLicense(); };

        // status text shares the row with the buttons; it must not cover the right edge.
        lblStatus = new Label();
        lblStatus.Text = "Not watching yet";
        lblStatus.AutoSize = false;
        lblStatus.AutoEllipsis = true;
        lblStatus.TextAlign = ContentAlignment.MiddleLeft;
        lblStatus.Location = Ui.P(248, 304);
        // The width ends 12 units before License: 720-22-100-10-116-12-248 = 212 design units, so
        // the status text never runs under the right-hand buttons.
        lblStatus.Size = Ui.Z(ww - 22 - 100 - 10 - 116 - 12 - 248, 50);
        lblStatus.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        lblStatus.Font = Ui.F(10f, FontStyle.Bold);
        lblStatus.ForeColor = Theme.Muted;
        lblStatus.BackColor = Color.Transparent;

        lblTip = new Label();
        lblTip.Text = "Tip: keep the NVIDIA app Gallery location at Videos\\NVIDIA (the parent)."
                    + " Clips can live in Videos\\NVIDIA\\Desktop.";
        lblTip.Location = Ui.P(22, 362);
        lblTip.Size = Ui.Z(ww - 44, 36);
        lblTip.Font = Ui.F(9f);
        lblTip.ForeColor = Theme.Muted;
        lblTip.BackColor = Color.Transparent;
        lblTip.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        // ---- log card ----
        Card lc = new Card();
        lc.Location = Ui.P(22, 402);
        lc.Size = Ui.Z(ww - 44, 232);
        lc.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        Label lcap = Ui.Lbl("RECENT ACTIVITY", Ui.P(18, 14), Ui.F(8.25f, FontStyle.Bold), Theme.Muted);
        Label lhint = Ui.Lbl("Newest first  -  right-click to copy",
            Point.Empty, Ui.F(8.25f), Theme.Blend(Theme.Muted, Theme.Panel, 0.75));
        lhint.AutoSize = false;
        lhint.TextAlign = ContentAlignment.MiddleRight;
        lhint.Size = Ui.Z(260, 20);
        lhint.Location = new Point(lc.Width - Ui.S(18) - lhint.Width, Ui.S(12));
        lhint.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        activityList = new ActivityList();
        activityList.Location = Ui.P(10, 40);
        // The list fills the card below the 40-unit caption band, with a 10-unit margin on each
        // side and at the bottom.
        activityList.Size = new Size(lc.Width - Ui.S(20), lc.Height - Ui.S(40) - Ui.S(10));
        activityList.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        lc.Controls.Add(lcap); lc.Controls.Add(lhint); lc.Controls.Add(activityList);

        Controls.Add(brand); Controls.Add(sub); Controls.Add(pill);
        Controls.Add(fc); Controls.Add(btnStart); Controls.Add(lblStatus);
        Controls.Add(btnLicense); Controls.Add(btnHelp);
        Controls.Add(lblTip); Controls.Add(lc);
        ActiveControl = btnStart;

        // ---- tray (used by all close / launch paths) ----
        loadingUi = true;
        // loadingUi is set around this assignment so that setting the initial state does not count
        // as a user toggle. ToggleStartup reuses the same guard when it rolls back a failed
        // change.
        chkStartup.Checked = StartupLink.Exists;
        loadingUi = false;
        chkStartup.CheckedChanged += delegate { if (!loadingUi) ToggleStartup(); };

        UpdateFolderUi();
        // If the startup shortcut already exists, it is rewritten to the current executable path,
        // so a moved exe still launches at login. Failure here is not worth surfacing.
        if (StartupLink.Exists) { try { StartupLink.Create(Application.ExecutablePath); } catch { } }

        // The small-icon lookup may return null. The chain falls back to the form icon and then
        // the stock application icon, so the tray icon is never empty.
        tray.Icon = Ui.AppIcon(SystemInformation.SmallIconSize) ?? this.Icon ?? SystemIcons.Application;

        tray.Text = AppName;
        tray.Visible = true;

        ContextMenu menu = new ContextMenu();
        menu.MenuItems.Add("Open", delegate { ShowFromTray(); });
        menu.MenuItems.Add("Open clips folder", delegate { OpenFolder(); });
        menu.MenuItems.Add("License...", delegate { ShowFromTray(); ShowLicense(); });
        menu.MenuItems.Add("-");
        menu.MenuItems.Add("Exit", delegate { reallyExit = true; Close(); });
        tray.ContextMenu = menu;
        tray.DoubleClick += delegate { ShowFromTray(); };

        AddLog("Sets Windows \"Encoded by\" = NVIDIA APP on new .mp4/.mkv clips. No remux, no rename.");
        AddLog("Closing the window keeps it running in the tray. Right-click tray icon > Exit to quit.");

        // expiry can lapse while running - re-check the license periodically
        licTimer.Interval = LicenseCheckMs;
        licTimer.Tick += delegate { RevalidateLicense(); };
        licTimer.Start();

        // OBS save folder can change while running - re-check periodically / when focused
        detectTimer.Interval = ObsDetectMs;
        detectTimer.Tick += delegate { Detect(false); };
        this.Activated += delegate { Detect(false); };
    }

    // ---------------- folder selection ----------------
    // The folder the watcher will use: OBS's Recording Path (auto) or the user's pick (manual).
    private string EffectiveFolder {
        get {
            // Manual mode never falls back to OBS or the suggested folder. An unset folder becomes
            // "" so callers can test the length.
            if (!settings.AutoFolder) return settings.Folder ?? "";
            if (obs != null && obs.Found) return obs.Folder;
            // In auto mode with OBS not found, Videos\NVIDIA\Desktop is watched if it exists;
            // otherwise "" means nothing to watch.
            return Directory.Exists(Paths.SuggestedClips) ? Paths.SuggestedClips : "";
        }
    }

    // Directory.Exists can throw (e.g. the OBS path string is invalid), so guard it.
    private static bool FolderExists(string f) {
        try { return !string.IsNullOrEmpty(f) && Directory.Exists(f); } catch { return false; }
    }

    // Replay-buffer state from OBS's profile config, for the folder-line subtitle.
    private string ReplayText() {
        if (!obs.ReplayAvailable) return "OBS Recording Type is Custom Output (FFmpeg), which has no replay buffer.";
        if (!obs.ReplayOn) return "Replay buffer is off in OBS (Settings > Output > Replay Buffer).";
        return "Replay buffer saves here too. New clips show up in Alt+Z.";
    }

    // Style + tooltip for the two-line status block. Also decides whether "Show me how" is shown.
    private void SetFolderLine(StatusIcon.Kind kind, string head, string subText, Color subColor) {
        folderIcon.State = kind;
        lblFolderHead.Text = head;
        lblFolderHead.ForeColor = kind == StatusIcon.Kind.Ok ? Theme.Text : StatusIcon.ColorOf(kind);
        lblFolderSub.Text = subText;
        lblFolderSub.ForeColor = subColor;
        folderTip.SetToolTip(lblFolderHead, head);
        folderTip.SetToolTip(lblFolderSub, subText);
        // "Show me how" only makes sense for fixing OBS, so it appears in auto mode and only when
        // the state is not Ok.
        btnHow.Visible = settings.AutoFolder && kind != StatusIcon.Kind.Ok;
    }

    // Show only the controls that apply to the chosen mode, and describe the current folder.
    private void UpdateFolderUi() {
        bool auto = settings.AutoFolder;
        modeToggle.Selected = auto ? 0 : 1;
        btnSelect.Visible = !auto;
        btnUseNv.Visible = !auto;
        // "Open" sits under "Show me how" in auto mode, next to the suggested folder in manual
        btnOpen.Left = auto ? Ui.S(18) : btnUseNv.Right + Ui.S(8);

        if (auto) {
            if (obs.Found) {
                string f = obs.Folder;
                // OBS is saving somewhere, but that folder isn't actually there
                if (!FolderExists(f)) {
                    SetFolderLine(StatusIcon.Kind.Error,
                        "OBS saves clips to a folder that doesn't exist",
                        "OBS saves clips to: " + f, Theme.Muted);
                    return;
                }
                if (Paths.IsInNvidia(f)) {
                    SetFolderLine(StatusIcon.Kind.Ok, "OBS saves clips to: " + f,
                        ReplayText(), obs.ReplayOn ? Theme.Muted : Theme.Amber);
                } else {
                    SetFolderLine(StatusIcon.Kind.Warn,
                        "OBS isn't saving to your NVIDIA folder, so clips won't show in Alt+Z",
                        "OBS saves clips to: " + f, Theme.Muted);
                }
            } else {
                string fb = FolderExists(Paths.SuggestedClips)
                    ? " Watching Videos\\NVIDIA\\Desktop for now." : " Or switch to \"Select manually\" to pick a folder.";
                SetFolderLine(StatusIcon.Kind.Warn, "Couldn't find where OBS saves clips", obs.Note + fb, Theme.Muted);
            }
        } else {
            string f = settings.Folder ?? "";
            string also = obs.Found
                ? (ObsConfig.SamePath(obs.Folder, f) ? "  OBS saves here too." : "  OBS saves to: " + obs.Folder)
                : "";
            if (f.Length == 0) {
                SetFolderLine(StatusIcon.Kind.Error, "No folder selected yet",
                    "Click \"Select folder...\" to pick the folder your clips are saved into.", Theme.Muted);
            } else if (!FolderExists(f)) {
                SetFolderLine(StatusIcon.Kind.Error, "Folder: " + f, "This folder is missing. Select another one.", Theme.Red);
            } else if (Paths.IsInNvidia(f)) {
                SetFolderLine(StatusIcon.Kind.Ok, "Folder: " + f, "Selected manually." + also, Theme.Muted);
            } else {
                SetFolderLine(StatusIcon.Kind.Warn, "Folder: " + f, "Not under Videos\\NVIDIA, so clips won't show in Alt+Z." + also, Theme.Amber);
            }
        }
    }

    private void LogObs() {
        string key = obs.Key;
        // obs.Key summarises the detected OBS state. The log gets a line only when that key
        // changes, not on every 30s pass.
        if (key == obsLogged) return;
        obsLogged = key;
        if (obs.Found) AddLog("OBS saves clips to: " + obs.Folder + "  (profile \"" + obs.Profile + "\", replay buffer "
                              + (!obs.ReplayAvailable ? "not available" : (obs.ReplayOn ? "on" : "off")) + ")"
                              + (obs.Note.Length > 0 ? " " + obs.Note : ""));
        else AddLog("OBS not found: " + obs.Note);
    }

    // Re-read OBS's save folder; update the UI on change and, if safe, move the watcher along.
    // startup=true forces a full pass (log + UI) and disables the change-handling below because
    // StartWatching() hasn't run yet.
    private void Detect(bool startup) {
        // Activated can fire before the deferred startup pass runs. Ignoring those calls keeps the
        // startup flow in OnHandleCreated as the only thing that decides the first watch.
        if (!startup && !detectReady) return;        // wait until startup detection is done
        string oldEffective = EffectiveFolder;
        string oldStateKey = obs.Key;
        obs = ObsConfig.Detect();
        LogObs();
        string newEffective = EffectiveFolder;
        // The UI is redrawn only when OBS state changes. The timer and the Activated event call
        // this often, so most passes skip the relabelling.
        if (obs.Key != oldStateKey || startup) UpdateFolderUi();

        // On the startup pass the caller decides what to watch. Manual mode does not follow OBS. A
        // locked license or a pending exit must never start a watcher.
        if (startup || !settings.AutoFolder || licenseLocked || reallyExit) return;

        // Only a change in the effective folder restarts the watcher. If OBS changes only, for
        // example, replay-buffer state, the key differs but the path does not, so watching carries
        // on.
        if (!ObsConfig.SamePath(newEffective, oldEffective) && watcher != null) {
            AddLog("OBS save folder changed - now watching " + newEffective);
            StopWatching(false);
            StartWatching(true);
        } else if (watcher == null && settings.AutoStart && FolderExists(newEffective)) {
            StartWatching(false);
        }
    }

    // Toggle handler: switch folder selection mode (auto-detect vs. manual). Idempotent.
    private void SetMode(bool auto) {
        // Reselecting the current mode only refreshes the labels. It does not save or restart the
        // watcher.
        if (settings.AutoFolder == auto) { UpdateFolderUi(); return; }
        string oldEffective = EffectiveFolder;
        settings.AutoFolder = auto;
        if (auto) {
            obs = ObsConfig.Detect();
            LogObs();
            AddLog("Auto-detect: following the folder OBS saves to" + (EffectiveFolder.Length > 0 ? " (" + EffectiveFolder + ")." : "."));
        } else {
            // When switching to manual with no usable saved folder, the folder that was just being
            // watched is carried over, so the watcher does not stop for no reason.
            if (!FolderExists(settings.Folder) && oldEffective.Length > 0) settings.Folder = oldEffective;
            AddLog("Select manually: " + (string.IsNullOrEmpty(settings.Folder)
                                          ? "no folder selected yet." : "watching " + settings.Folder + "."));
        }
        settings.Save();
        UpdateFolderUi();

        string newEffective = EffectiveFolder;
        if (watcher != null) {
            if (!ObsConfig.SamePath(newEffective, oldEffective)) { StopWatching(false); StartWatching(true); }
        } else if (settings.AutoStart && !licenseLocked && FolderExists(newEffective)) {
            StartWatching(false);
        }
    }

    private void ShowHowTo() {
        using (HowToForm dlg = new HowToForm(obs.Found ? obs.Folder : "")) {
            if (this.Visible) dlg.ShowDialog(this);
            else { dlg.StartPosition = FormStartPosition.CenterScreen; dlg.ShowDialog(); }
        }
        // Runs after the dialog closes, whatever the result, so a fix made in OBS meanwhile shows
        // up at once without waiting 30s.
        Detect(false);      // the user may have fixed OBS - pick it up right away
    }

    private void ShowLicense() {
        bool deactivated;
        using (LicenseForm dlg = new LicenseForm(Program.Lic)) {
            if (this.Visible) dlg.ShowDialog(this);
            else { dlg.StartPosition = FormStartPosition.CenterScreen; dlg.ShowDialog(); }
            // Read while the dialog is still inside the using block, before it is disposed.
            deactivated = dlg.Deactivated;
        }
        // a deactivated PC is unlicensed - exit so it can't keep watching with an unbound license
        if (deactivated) { reallyExit = true; Close(); }
    }

    // Periodic, background license re-check. Only a failed result stops the watcher and
    // surfaces the paywall; errors during the check count as skipped and are retried next cycle.
    private void RevalidateLicense() {
        // Only one background check at a time. The 12h timer and a slow network could otherwise
        // overlap.
        if (licChecking) return;
        licChecking = true;
        Thread t = new Thread(delegate () {
            LicResult r;
            try { r = Program.Lic.CheckOnStartup(); }
            catch (Exception ex) { r = new LicResult(true, "License check skipped (" + ex.Message + ")."); }
            // BeginInvoke throws if the form's handle is already gone, for example after exit. The
            // result is dropped then, and licChecking stays set, which no longer matters.
            try { this.BeginInvoke((MethodInvoker)delegate { licChecking = false; OnLicenseChecked(r); }); }
            catch { }
        });
        t.IsBackground = true;
        t.Start();
    }

    private void OnLicenseChecked(LicResult r) {
        if (reallyExit) return;
        if (r.Ok) { AddLog("License check: " + r.Message); return; }
        // hard-fail while we're already running: stop watching and show the paywall now
        licTimer.Stop();
        licenseLocked = true;
        bool wasWatching = (watcher != null);
        // The watcher is stopped directly, not through StopWatching, so the saved AutoStart flag
        // is kept and watching can resume after activation.
        if (watcher != null) { watcher.Stop(); watcher = null; }
        btnStart.Text = "Start watching";
        Ui.Primary(btnStart);
        pill.SetState("No license", Theme.Red);
        lblStatus.Text = "Locked - license needed";
        lblStatus.ForeColor = Theme.Red;
        tray.Text = AppName + " (locked)";
        AddLog("License problem: " + r.Message + " Stopped watching.");
        bool ok;
        using (ActivateForm dlg = new ActivateForm(Program.Lic, r.Message)) { dlg.ShowDialog(); ok = dlg.Success; }
        // Closing the paywall without activating quits the app instead of leaving an unlicensed
        // instance in the tray.
        if (!ok) { reallyExit = true; Close(); return; }      // cancelled -> exit
        licenseLocked = false;
        AddLog("License activated.");
        licTimer.Start();
        if (wasWatching || settings.AutoStart) {
            // resume watching now that we're licensed
            StartWatching(false);
        } else {
            pill.SetState("Paused", Theme.Amber);
            lblStatus.Text = "Paused";
            lblStatus.ForeColor = Theme.Muted;
        }
    }

    // Launched at login -> create hidden (stay in the tray without flashing the window).
    protected override void SetVisibleCore(bool value) {
        // Login launches must still create the window handle, because OnHandleCreated queues all
        // startup detection and auto-start. Creating it here and forcing value to false runs that
        // work without the window ever flashing on screen.
        if (startHidden && !this.IsHandleCreated) { this.CreateHandle(); value = false; }
        base.SetVisibleCore(value);
    }

    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        Ui.DarkTitleBar(this);
        // everything below runs after the window loop starts
        this.BeginInvoke((MethodInvoker)delegate {
            Detect(true);   // auto-detect: read OBS's save folder + decide what to watch

            if (settings.AutoFolder) {
                string eff = EffectiveFolder;
                UpdateFolderUi();
                if (FolderExists(eff)) {
                    // watch OBS's folder (or the suggested default): only clips directly in it
                    if (settings.AutoStart) StartWatching(false);
                } else {
                    // A hidden login launch is surfaced so the user sees that no folder could be
                    // found.
                    if (startHidden) { startHidden = false; Show(); }   // surface the problem
                    ShowNoFolder();
                }
            } else if (string.IsNullOrEmpty(settings.Folder) || !Directory.Exists(settings.Folder)) {
                // manual mode without a usable folder: show the window and ask for a pick
                if (startHidden) { startHidden = false; Show(); }
                AddLog("Your chosen folder is missing - pick the folder where your clips are saved (suggested: "
                       + Paths.SuggestedClips + ").");
                // Watching starts only if the user actually picks a folder. Cancelling leaves the
                // app paused.
                if (Browse()) StartWatching(true);
            } else if (settings.AutoStart) {
                StartWatching(false);
            }
            // Set only after the startup pass is done. Until then, the Activated event and the
            // timer cannot start a second detection pass, which could start a duplicate watcher.
            detectReady = true;
            detectTimer.Start();        // periodic OBS save-folder re-check (auto mode)
        });
    }

    // ---------------- tray / close ----------------
    private void ShowFromTray() { startHidden = false; Show(); WindowState = FormWindowState.Normal; Activate(); }

    protected override void OnFormClosing(FormClosingEventArgs e) {
        // Only a user close is turned into hide-to-tray. Windows shutdown, Task Manager and
        // Application.Exit fall through and really close, so logoff is never blocked.
        if (!reallyExit && e.CloseReason == CloseReason.UserClosing) {
            e.Cancel = true;                       // keep running: just hide to tray
            this.Hide();
            tray.ShowBalloonTip(2500, "Still running",
                                AppName + " keeps watching in the tray. Right-click > Exit to quit.", ToolTipIcon.Info);
            return;
        }
        // The watcher and timers stop before the base close, so no timer tick or watcher callback
        // reaches a form that is closing.
        if (watcher != null) watcher.Stop();
        licTimer.Stop();
        detectTimer.Stop();
        tray.Visible = false;
        base.OnFormClosing(e);
    }

    // ---------------- actions ----------------
    private void ShowHelp() { MessageBox.Show(this, HelpText, AppName + " - Help", MessageBoxButtons.OK, MessageBoxIcon.Information); }

    // Open the folder in use (or the suggested one if it hasn't been created yet).
    private void OpenFolder() {
        string eff = EffectiveFolder;
        string open = FolderExists(eff) ? eff : (Directory.Exists(Paths.SuggestedClips) ? Paths.SuggestedClips : Paths.Videos);
        try { System.Diagnostics.Process.Start("explorer.exe", "\"" + open + "\""); } catch { }
    }

    // Select (creating if needed) the suggested OBS capture folder.
    private void UseSuggested() {
        string p = Paths.SuggestedClips;
        if (!Directory.Exists(p)) {
            DialogResult d = MessageBox.Show(this,
                p + "\r\n\r\ndoesn't exist yet. Create it?\r\n(Point your OBS replay buffer / recording path here too.)",
                AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (d != DialogResult.Yes) return;
            try { Directory.CreateDirectory(p); }
            catch (Exception ex) { AddLog("Could not create folder: " + ex.Message); return; }
        }
        SetFolder(p);
    }

    private bool Browse() {
        using (FolderBrowserDialog fb = new FolderBrowserDialog()) {
            fb.Description = "Choose the folder your clips are saved into.\nSuggested: Videos\\NVIDIA\\Desktop (any folder works).";
            fb.ShowNewFolderButton = true;
            string eff = EffectiveFolder;
            string start = FolderExists(eff) ? eff
                          : (Directory.Exists(Paths.SuggestedClips) ? Paths.SuggestedClips
                             : (Directory.Exists(Paths.NvidiaRoot) ? Paths.NvidiaRoot : Paths.Videos));
            fb.SelectedPath = start;
            if (fb.ShowDialog(this) == DialogResult.OK) { SetFolder(fb.SelectedPath); return true; }
            return false;
        }
    }

    // Switches to manual mode (picking a folder is overriding OBS detection).
    private void SetFolder(string p) {
        settings.Folder = p;
        settings.AutoFolder = false;
        // The watcher is not recursive, so picking the NVIDIA root would miss clips saved in its
        // Desktop subfolder.
        if (Paths.IsNvidiaRoot(p)) AddLog("Note: only clips saved directly in Videos\\NVIDIA are tagged. OBS usually saves to " + Paths.SuggestedClips + ".");
        settings.Save();
        AddLog("Folder set (manual): " + p + "  - switch to Auto-detect to follow OBS again.");
        if (!settings.TipShown) {
            settings.TipShown = true; settings.Save();
            AddLog("Tip: in the NVIDIA app keep the Gallery location at " + Paths.NvidiaRoot + " (parent), not " + Paths.SuggestedClips + ".");
        }
        UpdateFolderUi();
        // SetFolder never starts a watcher that was paused. It only restarts a running one on the
        // new path.
        if (watcher != null) { StopWatching(false); StartWatching(true); }
    }

    private void ShowNoFolder() {
        pill.SetState("No folder", Theme.Red);
        lblStatus.Text = settings.AutoFolder ? "Waiting for OBS's save folder" : "Choose your clips folder first";
        lblStatus.ForeColor = Theme.Red;
    }

    private void StartWatching(bool userAction) {
        string target = EffectiveFolder;
        if (!FolderExists(target)) {
            if (!settings.AutoFolder) AddLog("Folder not set or missing. Click \"Select folder...\" to pick one.");
            else if (obs.Found) AddLog("OBS's save folder doesn't exist: " + target + ". Fix it in OBS (Show me how) or switch to \"Select manually\".");
            else AddLog("Couldn't find where OBS saves clips. Switch to \"Select manually\" to pick a folder.");
            ShowNoFolder();
            return;
        }
        // New watcher per folder change.
        watcher = new Watcher(target, false);
        watchFolder = target;
        watcher.Log += AddLog;
        watcher.Changed += UpdateStatus;
        watcher.Start();
        // Starting saves AutoStart=true, and pausing in StopWatching saves false. The next launch
        // restores whichever state the user left.
        settings.AutoStart = true; settings.Save();
        btnStart.Text = "Pause";
        Ui.Secondary(btnStart);
        UpdateStatus();
    }

    // A restart on a moved folder is no pause (pause=false): AutoStart stays saved, so if the new
    // folder doesn't exist yet, Detect or the next launch starts watching once it does.
    private void StopWatching(bool pause = true) {
        if (watcher != null) { watcher.Stop(); watcher = null; }
        if (pause) { settings.AutoStart = false; settings.Save(); }
        btnStart.Text = "Start watching";
        Ui.Primary(btnStart);
        pill.SetState("Paused", Theme.Amber);
        lblStatus.Text = "Paused";
        lblStatus.ForeColor = Theme.Muted;
        tray.Text = AppName + " (stopped)";
    }

    private void UpdateStatus() {
        // Watcher events can arrive on a worker thread, so they are marshalled onto the UI thread.
        // BeginInvoke fails once the handle is destroyed, which is why its exception is swallowed.
        if (this.InvokeRequired) { try { this.BeginInvoke((MethodInvoker)UpdateStatus); } catch { } return; }
        // The field is read once into a local so a concurrent StopWatching that sets it to null
        // cannot break the lines below.
        Watcher w = watcher; if (w == null) return;
        lblStatus.Text = w.Stamped + " tagged  ·  " + w.Already + " already OK" + (w.Failed > 0 ? "  ·  " + w.Failed + " failed" : "");
        lblStatus.ForeColor = w.Failed > 0 ? Theme.Amber : Theme.Text;
        if (FolderExists(watchFolder)) pill.SetState("Watching", Theme.Accent);
        else pill.SetState("Folder missing", Theme.Red);
        string tip = AppName + " - " + w.Stamped + " tagged";
        // In .NET Framework, NotifyIcon.Text throws for strings longer than 63 characters, so long
        // counts are trimmed.
        tray.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
    }

    private void AddLog(string m) {
        // Log lines come from the watcher and the license thread as well, so the same marshalling
        // applies here.
        if (this.InvokeRequired) { try { this.BeginInvoke((Action<string>)AddLog, m); } catch { } return; }
        activityList.Add(m);
    }

    // Adds / removes the Startup-folder shortcut (starts hidden in tray at login).
    private void ToggleStartup() {
        try {
            if (chkStartup.Checked) { StartupLink.Create(Application.ExecutablePath); AddLog("Startup shortcut added (starts in tray at login)."); }
            else { StartupLink.Remove(); AddLog("Startup shortcut removed."); }
        } catch (Exception ex) {
            AddLog("Startup change failed: " + ex.Message);
            loadingUi = true; chkStartup.Checked = StartupLink.Exists; loadingUi = false;
        }
    }
}
