/*
 * Runs a borderless launcher window that draws almost everything itself on a fixed 1120×676
 * logical canvas, which Setup scales to the screen's DPI. A Stage state machine drives the UI:
 * Change sets button labels, enabled flags, tooltips and notes text, and OnPaint and DrawDock draw
 * the matching status. Sign-in, update check and install, and launch preparation run on the thread
 * pool from async void methods. These share the single `operation` CancellationTokenSource, and a
 * non-null value there stops another operation from starting. Install progress crosses threads
 * through one swapped Sample that a 100 ms UI timer drains. Separate timers poll the running game
 * process and refresh server status once a minute.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace EG
{
    /// <summary>
    /// The main form. Sign-in and the game dock are two layouts of the same window, switched by
    /// AccountPage through control visibility and the loginOpen flag rather than by separate forms.
    /// </summary>
    internal sealed class Shell : Form
    {
        /// <summary>
        /// Layout constants are in logical units, and Box and Px turn them into device pixels.
        /// TopBar is the height of the title strip, DockTop is the y where the bottom status dock
        /// begins, and LoginEdge is the x where the sign-in panel starts, which is also the width
        /// of the login background.
        /// </summary>
        private const int W = 1120, H = 676, TopBar = 60, DockTop = 497, LoginEdge = 664;
        /// <summary>
        /// OnMouseDown uses these two imports together to let the user drag the borderless window
        /// by its background.
        /// </summary>
        [DllImport("user32.dll")][return: MarshalAs(UnmanagedType.Bool)] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr w, IntPtr l);

        /// <summary>
        /// The artwork is loaded from manifest resources while the fields initialise, before the
        /// constructor body runs. Dispose releases these bitmaps.
        /// </summary>
        private readonly Bitmap street = ReadArt("wet.jpg");
        private readonly Bitmap badge = ReadArt("logo.png");
        private readonly Bitmap hangar = ReadArt("hangar.png");
        /// <summary>
        /// The Cmd value chosen when a button is created decides how Command.OnPaint draws it.
        /// Several buttons share a kind, for example both tabs use Tab.
        /// </summary>
        private enum Cmd { Tab, Link, Min, Exit, Primary, Folder, Verify, Login, AccountLink, SignOut, Reset, Eye, Remember, Profile }
        /// <summary>
        /// Only the main-page stages reach Change. SigningIn is set directly by AccountPage while
        /// the login layout is showing.
        /// </summary>
        private enum Stage { SigningIn, Connecting, Offered, Installing, Stopping, Ready, Launching, Running, Error }
        private static readonly Color Muted = Rgb(0x7F909E);
        private static readonly Color Mint = Rgb(0x85DAB2);
        private static readonly Color Ink = Rgb(0x0C1015), PanelColor = Rgb(0x12181E), Line = Rgb(0x2D373E);
        private static readonly Color Gold = Rgb(0xEFC27C), White = Rgb(0xF6F5EF), Grey = Rgb(0xA8B6C2), Red = Rgb(0xFF9A88);
        private const string UiFont = "Segoe UI", DisplayFont = "Segoe UI Black";

        private Stage stage;
        private bool notesOpen, closing, pingRunning;
        /// <summary>
        /// Device pixels per logical unit, set by SizeToScreen; every Px and Box result and every
        /// Setup transform depends on it.
        /// </summary>
        private float scale;
        /// <summary>
        /// Holds the last result of Client.Check. Its version, notes and sizes are shown in the
        /// dock and notes tab, and AccountPage clears it on sign-out.
        /// </summary>
        private Release release;
        private Status status;
        private bool installed;
        private string error = "", folder = "", phase = "";
        /// <summary>
        /// Non-null exactly while Authenticate, Run or Launch is in flight. Each of them returns at
        /// once if it finds it set, and each clears it in its finally block.
        /// </summary>
        private CancellationTokenSource operation;
        /// <summary>
        /// These backgrounds are pre-rendered at the current scale so that OnPaint can blit them
        /// without resampling, and SizeToScreen rebuilds both.
        /// </summary>
        private Bitmap hero, portrait;
        private Process gameProcess;
        /// <summary>
        /// Polls the tracked game process about every 1.4 seconds through PollGame.
        /// </summary>
        private readonly Timer gameTimer = new Timer { Interval = 1400 };
        /// <summary>
        /// paused changes the Offered wording to 'continue'. retryLaunch makes the Error-stage
        /// action call Launch again instead of rerunning the install.
        /// </summary>
        private bool paused, retryLaunch;
        private string driveHint = "";
        /// <summary>
        /// This font is owned by the form and shared by both text boxes. SizeToScreen replaces it
        /// when the scale changes and disposes the old one.
        /// </summary>
        private Font fieldFont;
        private Command game, news, website, report, minimize, close, action, selectFolder, verify;
        private Command signIn, register, activate, signOut, passwordHelp, reveal, remember, profile, help;
        private readonly ToolTip tips = new ToolTip { AutoPopDelay = 15000, InitialDelay = 450, ReshowDelay = 200 };
        /// <summary>
        /// tick drains install progress ten times a second while Run is installing, and heartbeat
        /// refreshes server status every 60 seconds.
        /// </summary>
        private readonly Timer tick = new Timer { Interval = 100 }, heartbeat = new Timer { Interval = 60000 };
        private readonly NotesView changes = new NotesView();
        private readonly TextBox username = new TextBox(), password = new TextBox();
        /// <summary>
        /// authMessage is the red line under the login fields and also the form's tooltip. signing
        /// switches that line to a neutral 'checking' text while a request runs.
        /// </summary>
        private bool loginOpen, signing; private string authMessage;
        private const int WmDpiChanged = 0x02E0;
        /// <summary>
        /// Tells an Error-stage retry whether to install or only check. It is set to true once the
        /// install step of Run has begun.
        /// </summary>
        private bool retryInstall;
        /// <summary>
        /// A snapshot of one progress report: the phase label, the bytes done and the phase total.
        /// </summary>
        private sealed class Sample { public string label; public long count, length; }
        private Sample sample;
        /// <summary>
        /// done and total are the latest progress for the current phase. lastBytes is the count at
        /// the previous speed sample and serves as the baseline for the bytes-per-second figure.
        /// </summary>
        private long done, total, lastBytes;
        private double speed;
        /// <summary>
        /// Measures time since the last speed sample or phase change, so ReadProgress divides bytes
        /// by real elapsed seconds.
        /// </summary>
        private readonly Stopwatch phaseTimer = new Stopwatch();

        /// <summary>
        /// Builds every button through Add, sets an explicit tab order, sizes the window for the
        /// DPI of the screen under the cursor and centres it there, then opens the sign-in page.
        /// The session restore attempt waits for the Shown event.
        /// </summary>
        public Shell()
        {
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            // The working area of the monitor under the mouse pointer, so the launcher opens where
            // the user is looking; it also bounds the scale in SizeToScreen.
            var area = Screen.FromPoint(Cursor.Position).WorkingArea;
            StartPosition = FormStartPosition.Manual;
            Location = area.Location;
            BackColor = Ink;
            Text = "Восточный гамбит";
            DoubleBuffered = true;
            KeyPreview = true;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            game = Add(Cmd.Tab, "Игра", () => Tab(false));
            news = Add(Cmd.Tab, "Что нового", () => Tab(true));
            website = Add(Cmd.Link, "Сайт игры", () => Browse("/"));
            report = Add(Cmd.Link, "Сообщить об ошибке", () => Browse("/#report"));
            help = Add(Cmd.Link, "Поддержка", () => Browse("/#support"));
            profile = Add(Cmd.Profile, "Кабинет", () => Browse("/account.html#activate"));
            minimize = Add(Cmd.Min, "Свернуть", () => WindowState = FormWindowState.Minimized);
            close = Add(Cmd.Exit, "Закрыть", Close);
            action = Add(Cmd.Primary, "Установить", MainAction);
            selectFolder = Add(Cmd.Folder, "Изменить", ChooseDirectory);
            verify = Add(Cmd.Verify, "Проверить файлы", () => Run(false));
            signOut = Add(Cmd.SignOut, "Выйти", () => SignOut(null));
            signIn = Add(Cmd.Login, "Войти", () => Authenticate(false));
            register = Add(Cmd.AccountLink, "Создать аккаунт", () => Browse("/account.html#register"));
            activate = Add(Cmd.AccountLink, "Получить ключ", () => Browse("/account.html#activate"));
            passwordHelp = Add(Cmd.Reset, "Забыли пароль?", () => Browse("/account.html#reset"));
            // UseSystemPasswordChar is true while the password is hidden, so passing it reveals a
            // hidden password and hides a revealed one.
            reveal = Add(Cmd.Eye, "Показать пароль", () => SetReveal(password.UseSystemPasswordChar));
            // A toggle handler for the checkbox-style button; the accessible description is kept
            // in step so screen readers hear the new state.
            remember = Add(Cmd.Remember, "Запомнить меня", () =>
            {
                remember.Active = !remember.Active;
                remember.AccessibleDescription = remember.Active ? "Включено" : "Выключено";
                remember.Invalidate();
            });
            // Remembering the session starts switched on, and the accessible description below
            // matches that.
            remember.Active = true;
            remember.AccessibleRole = AccessibleRole.CheckButton;
            remember.AccessibleDescription = "Включено";
            tips.SetToolTip(remember, "Сохранить защищённый сеанс в этом профиле Windows на срок до 30 дней");
            tips.SetToolTip(activate, "Запросить или активировать ключ в личном кабинете");
            tips.SetToolTip(reveal, "Показать пароль");
            // Hides a revealed password whenever the window loses activation, so it is not left
            // readable behind another window.
            Deactivate += (s, e) => { if (!password.UseSystemPasswordChar) SetReveal(false); };
            gameTimer.Tick += (s, e) => PollGame();
            // The two fields take tab indices 0 and 1, and the buttons continue from 2 so keyboard
            // order runs top to bottom through the login panel.
            PrepareInput(username, "Имя пользователя", 24, 0);
            PrepareInput(password, "Пароль", 256, 1);
            password.UseSystemPasswordChar = true;
            reveal.TabIndex = 2;
            remember.TabIndex = 3;
            passwordHelp.TabIndex = 4;
            signIn.TabIndex = 5;
            register.TabIndex = 6;
            activate.TabIndex = 7;
            action.TabIndex = 8;
            selectFolder.TabIndex = 9;
            verify.TabIndex = 10;
            game.TabIndex = 11;
            news.TabIndex = 12;
            profile.TabIndex = 13;
            signOut.TabIndex = 14;
            website.TabIndex = 15;
            help.TabIndex = 16;
            report.TabIndex = 17;
            minimize.TabIndex = 18;
            close.TabIndex = 19;
            changes.BackColor = Ink;
            changes.ForeColor = White;
            changes.Visible = false;
            changes.AccessibleName = "Изменения в игре";
            changes.TabIndex = 20;
            Controls.Add(changes);
            tick.Tick += (s, e) => ReadProgress();
            heartbeat.Tick += (s, e) => CheckServers();
            // SizeToScreen must run after every button exists, because it positions them all. DpiX
            // of a Graphics created for the form gives the DPI it starts on.
            using (var measure = CreateGraphics()) SizeToScreen(measure.DpiX, area);
            // Centring needs Width and Height, which are known only after SizeToScreen has set
            // ClientSize.
            Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 2);
            // Runs once the window is visible. It starts the status timer, pings at once and tries
            // Authenticate(true) to restore a saved session; that call needs loginOpen, which
            // AccountPage sets just below.
            Shown += (s, e) => { heartbeat.Start(); CheckServers(); Authenticate(true); };
            // Change sets the initial button states, and AccountPage then replaces the stage with
            // SigningIn and hides the dock controls.
            Change(Stage.Connecting);
            AccountPage(true);
        }

        /// <summary>
        /// Switches the password between masked and plain text and keeps the eye button's look,
        /// label and tooltip in step with it.
        /// </summary>
        private void SetReveal(bool visible)
        {
            // The caret and selection are saved and put back after the mask switch, so toggling
            // does not move the user's place in the field.
            var caret = password.SelectionStart;
            var selected = password.SelectionLength;
            password.UseSystemPasswordChar = !visible;
            password.Select(caret, selected);
            reveal.Active = visible;
            reveal.Text = visible ? "Скрыть пароль" : "Показать пароль";
            tips.SetToolTip(reveal, reveal.Text);
            reveal.Invalidate();
        }

        /// <summary>
        /// Gives a text box the launcher's flat look and adds it to the form. The frame, label and
        /// icon around each box are drawn by DrawLogin and InputFrame, not by the box itself.
        /// </summary>
        private void PrepareInput(TextBox input, string name, int length, int index)
        {
            input.BorderStyle = BorderStyle.None;
            input.AccessibleName = name;
            input.MaxLength = length;
            input.BackColor = Ink;
            input.ForeColor = White;
            input.TabIndex = index;
            // This rectangle covers both input frames and the message line, so the gold focus
            // border is repainted on focus changes.
            input.GotFocus += (s, e) => Invalidate(Box(701, 186, 389, 271));
            input.LostFocus += (s, e) => Invalidate(Box(701, 186, 389, 271));
            // Repaints only the message area when Caps Lock is pressed, because DrawLogin shows
            // the Caps Lock warning there.
            input.KeyUp += (s, e) => { if (e.KeyCode == Keys.Capital) Invalidate(Box(711, 392, 362, 65)); };
            Controls.Add(input);
        }

        /// <summary>
        /// Every button is a Command added straight to the form; the given delegate runs on Click,
        /// and Kind later chooses how it is painted.
        /// </summary>
        private Command Add(Cmd kind, string label, Action click)
        {
            var result = new Command { Kind = kind, Text = label };
            result.Click += (s, e) => click();
            Controls.Add(result);
            return result;
        }

        /// <summary>
        /// Math.Round uses round-half-to-even, so 97.5 becomes 98 and 98.5 also becomes 98.
        /// </summary>
        private int Px(int n) { return (int)Math.Round(n * scale); }
        /// <summary>
        /// Width and height come from rounding both edges, not the size, so neighbouring boxes
        /// touch without gaps or overlap. At scale 1.25, Box(78,1,83,59) gets x=98 and
        /// right=Px(161)=201, so width 103, and the next tab starts at 201. Px(83)=104 would have
        /// overlapped by one pixel.
        /// </summary>
        private Rectangle Box(int x, int y, int w, int h)
        {
            return new Rectangle(Px(x), Px(y), Px(x + w) - Px(x), Px(y + h) - Px(y));
        }

        private void Position(Command c, int x, int y, int w, int h)
        {
            c.Zoom = scale;
            c.Bounds = Box(x, y, w, h);
        }

        /// <summary>
        /// Sets the scale, lays out every button, the notes view and the text boxes in device
        /// pixels, replaces the field font if needed and re-renders both backgrounds. It runs at
        /// start-up and on each DPI change.
        /// </summary>
        private void SizeToScreen(float dpi, Rectangle available)
        {
            // The scale is the DPI ratio, capped so the canvas plus a 16 px margin fits the
            // working area. At 144 DPI on a 1366×728 area: 1.5, 1350/1120≈1.205 and 712/676≈1.053,
            // so the window uses 1.053 and comes out 1180×712.
            scale = Math.Min(dpi / 96f, Math.Min((available.Width - 16f) / W, (available.Height - 16f) / H));
            SuspendLayout();
            ClientSize = new Size(Px(W), Px(H));
            Position(game, 78, 1, 83, 59);
            Position(news, 161, 1, 137, 59);
            Position(website, 564, 1, 124, 59);
            Position(help, 688, 1, 129, 59);
            Position(report, 817, 1, 191, 59);
            Position(minimize, 1016, 1, 47, 59);
            Position(close, 1063, 1, 56, 59);
            Position(profile, 309, 1, 179, 59);
            Position(signOut, 488, 1, 69, 59);
            Position(action, 766, 525, 308, 65);
            Position(selectFolder, 553, 621, 119, 44);
            Position(verify, 792, 621, 279, 44);
            Position(signIn, 714, 457, 356, 56);
            Position(register, 706, 575, 185, 44);
            Position(activate, 895, 575, 184, 44);
            Position(passwordHelp, 919, 357, 151, 37);
            Position(remember, 714, 357, 194, 37);
            Position(reveal, 1024, 305, 44, 42);
            changes.Bounds = Box(51, 157, 1007, 306);
            changes.Zoom = scale;
            // The font is replaced only when its pixel size really changes; the tolerance stops
            // float noise from rebuilding it on every call.
            if (fieldFont == null || Math.Abs(fieldFont.Size - 17f * scale) > 0.001f)
            {
                var previous = fieldFont;
                fieldFont = new Font(UiFont, 17f * scale, GraphicsUnit.Pixel);
                username.Font = password.Font = fieldFont;
                // The old font is disposed only after both text boxes hold the new one, so neither
                // keeps a disposed font.
                if (previous != null) previous.Dispose();
            }
            username.Bounds = Box(757, 228, 297, 27);
            password.Bounds = Box(757, 314, 262, 27);
            // The backgrounds are tied to the old scale, so they are freed and redrawn; OnPaint
            // draws nothing while either is null.
            if (hero != null) hero.Dispose();
            if (portrait != null) portrait.Dispose();
            hero = MakeHero(false);
            portrait = MakeHero(true);
            ResumeLayout();
            Invalidate(true);
        }

        /// <summary>
        /// Handles WM_DPICHANGED by rescaling with its own logic instead of accepting the size
        /// Windows suggests. The reveal check skips the message until the constructor has created
        /// the buttons that SizeToScreen positions.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WmDpiChanged && reveal != null)
            {
                // lParam points to the suggested RECT; only its first two ints, left and top, are
                // read and used to pick the target monitor.
                var point = new Point(Marshal.ReadInt32(m.LParam), Marshal.ReadInt32(m.LParam, 4));
                var area = Screen.FromPoint(point).WorkingArea;
                // The low word of wParam carries the new X DPI.
                SizeToScreen(unchecked((ushort)m.WParam.ToInt32()), area);
                // Keeps the window inside the working area. Returning without calling base stops
                // the default handling from resizing the window a second time.
                Location = new Point(Math.Max(area.Left, Math.Min(point.X, area.Right - Width)),
                    Math.Max(area.Top, Math.Min(point.Y, area.Bottom - Height)));
                return;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// A left press on bare form background starts a window drag. Presses on buttons or text
        /// boxes go to those controls and never reach here.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Dragging is allowed above the dock, and only in the top bar when the notes view or
            // the login panel covers the middle of the window.
            if (e.Button == MouseButtons.Left && e.Y < Px(DockTop) && (e.Y < Px(TopBar) || (!notesOpen && !loginOpen)))
            {
                // Capture is released first, so the message sent next is handled by Windows
                // instead of the form's own mouse capture.
                ReleaseCapture();
                SendMessage(Handle, 0xA1, (IntPtr)0x2, IntPtr.Zero);
            }
        }

        /// <summary>
        /// KeyPreview is on, so these shortcuts see keys before the focused control does.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // On the login page every shortcut except Escape is ignored, because they would act on
            // the hidden dock; Escape only re-hides a revealed password.
            if (loginOpen) { if (e.KeyCode == Keys.Escape && reveal.Active) { SetReveal(false); e.Handled = true; } return; }
            if (e.KeyCode == Keys.Escape && notesOpen) { Tab(false); e.Handled = true; return; }
            if (e.KeyCode == Keys.F5 && verify.Enabled) { Run(false); e.Handled = true; return; }
            if (e.KeyCode == Keys.Tab && e.Control) { Tab(!notesOpen); e.Handled = true; }
        }

        /// <summary>
        /// Switches between the game view and the notes view and moves focus to match. Nothing
        /// happens while the login page is open.
        /// </summary>
        private void Tab(bool showNotes)
        {
            if (loginOpen) return;
            notesOpen = showNotes;
            game.Active = !notesOpen; news.Active = notesOpen; changes.Visible = notesOpen;
            if (showNotes) changes.Focus(); else if (action.Enabled) action.Focus();
            Invalidate(true);
        }

        /// <summary>
        /// Shows one layout and hides the other by flipping control visibility. Both fields and
        /// their undo buffers are cleared on every switch, so typed credentials never outlive the
        /// page.
        /// </summary>
        private void AccountPage(bool open, string warning = null)
        {
            loginOpen = open;
            authMessage = warning;
            signing = false;
            notesOpen = false;
            changes.Visible = false;
            // The main-page controls are visible exactly when the login controls are hidden.
            profile.Visible = game.Visible = news.Visible = action.Visible = selectFolder.Visible = verify.Visible = signOut.Visible = !open;
            username.Visible = password.Visible = passwordHelp.Visible = activate.Visible = remember.Visible = reveal.Visible =
                signIn.Visible = register.Visible = open;
            // ClearUndo makes sure Ctrl+Z cannot bring back the cleared text.
            password.Clear(); password.ClearUndo(); username.Clear(); username.ClearUndo();
            // Enter submits sign-in only on the login page. On the main page, Change decides which
            // stages give Enter to the action button.
            AcceptButton = open ? signIn : null;
            // Opening the page resets per-account state: the stage, release, folder, install flag
            // and notes text. Nothing from the previous account stays on screen.
            if (open)
            {
                SetReveal(false);
                stage = Stage.SigningIn;
                release = null;
                paused = retryLaunch = false;
                changes.Text = "";
                folder = "";
                installed = false;
                tips.SetToolTip(this, null);
                tips.SetToolTip(signOut, null);
                LoginBusy(false);
                if (Visible) username.Focus();
            }
            else
            {
                // Falls back to the generic cabinet label when Auth.Username is null.
                profile.Text = Auth.Username ?? "Кабинет";
                tips.SetToolTip(profile, "Личный кабинет · " + Auth.Username);
                tips.SetToolTip(signOut, "Выйти из аккаунта " + Auth.Username);
                heartbeat.Start();
            }
            Invalidate(true);
        }

        /// <summary>
        /// Locks or unlocks the login inputs for a running request. Setting signIn.Active to false
        /// makes DrawAction draw the button as an outline.
        /// </summary>
        private void LoginBusy(bool busy)
        {
            signing = busy;
            // Sign-in, both fields, the remember box and the eye button are all disabled together
            // while busy.
            signIn.Enabled = username.Enabled = password.Enabled = remember.Enabled = reveal.Enabled = signIn.Active = !busy;
            signIn.Text = busy ? "Проверка…" : "Войти";
            tips.SetToolTip(this, authMessage);
            Invalidate();
        }

        /// <summary>
        /// Signs in, either restoring a saved session (restore=true, from Shown) or checking the
        /// typed credentials, on a worker thread. On success it switches to the main page and
        /// starts an update check.
        /// </summary>
        private async void Authenticate(bool restore)
        {
            // This operation shares the `operation` slot with Run and Launch, so it cannot overlap
            // an install or a launch.
            if (closing || !loginOpen || operation != null) return;
            // The values are copied and the password box is cleared before the worker starts, so
            // the password then lives only in the local variable.
            var name = username.Text.Trim();
            var text = password.Text;
            var save = remember.Active;
            SetReveal(false);
            password.Clear();
            password.ClearUndo();
            authMessage = null;
            LoginBusy(true);
            // Setting `operation` blocks Run until this sign-in finishes; Run is called only after
            // the finally block has cleared it again.
            operation = new CancellationTokenSource();
            var token = operation.Token;
            var accepted = false;
            try
            {
                // A restore reports success through its return value. A login counts as accepted
                // when Auth.Login returns without throwing.
                if (restore)
                    accepted = await Task.Run(() => Auth.Restore(token), token);
                else
                {
                    // Any exception from the worker, cancellation included, ends up as
                    // authMessage, which DrawLogin shows in red.
                    await Task.Run(() =>
                    {
                        Auth.Login(name, text, token, save);
                    }, token);
                    accepted = true;
                }
            }
            catch (Exception ex) { authMessage = ex.Message; }
            finally { text = null; operation.Dispose(); operation = null; }
            // The form may have closed while the request ran, so nothing on it is touched then.
            if (IsDisposed || closing) return;
            // Run(false) checks for updates without installing. A first-time user therefore lands
            // on the Offered stage instead of starting a download.
            if (accepted)
            {
                AccountPage(false);
                Run(false);
            }
            else
            {
                LoginBusy(false);
                // Names shorter than three characters send focus back to the username field;
                // otherwise the password field gets it for a retry.
                if (name.Length < 3) username.Focus(); else password.Focus();
            }
        }

        /// <summary>
        /// Signs out and reopens the login page. A non-null warning from the caller is shown there,
        /// for example the reason a session was refused.
        /// </summary>
        private void SignOut(string warning)
        {
            // If removing the saved session fails, the page still opens, with a message about
            // folder permissions in place of any earlier warning.
            try { Auth.Logout(); }
            catch { warning = "Windows не удалось удалить сохранённый сеанс. Проверьте права на папку лаунчера."; }
            AccountPage(true, warning);
        }

        /// <summary>
        /// Opens a page of the game site in the default browser; UseShellExecute sends the address
        /// to the shell.
        /// </summary>
        private void Browse(string suffix)
        {
            try { Process.Start(new ProcessStartInfo("https://www.game-hub.example" + suffix) { UseShellExecute = true }); }
            catch (Exception e)
            {
                MessageBox.Show(this, "Не удалось открыть браузер.\nhttps://www.game-hub.example" + suffix + "\n" + e.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Lets the user pick another game folder, hands it to Client.Root and re-checks it with
        /// Run(false).
        /// </summary>
        private void ChooseDirectory()
        {
            using (var picker = new FolderBrowserDialog
            {
                Description = "Выберите папку игры «Восточный гамбит». Установленные файлы будут проверены.",
                SelectedPath = folder,
                ShowNewFolderButton = true,
            })
            {
                // A close that started while the modal dialog was open makes the choice void.
                if (picker.ShowDialog(this) != DialogResult.OK || closing) return;
                // Client.Root may reject the folder; Fail then shows the reason in the dock.
                try { Client.Root = picker.SelectedPath; }
                catch (Exception e) { Fail(e); return; }
                // paused is cleared because the progress of a paused install belongs to the old
                // folder.
                paused = false;
                Run(false);
            }
        }

        /// <summary>
        /// The single main button does what the current stage offers: focus the game, launch,
        /// pause, install or retry.
        /// </summary>
        private void MainAction()
        {
            if (loginOpen || closing) return;
            // While the game runs, the button brings its window to the front, after PollGame
            // confirms the process is still alive.
            if (stage == Stage.Running)
            {
                // A false result means the game has exited or cannot be queried. In the exited
                // case PollGame has already moved on to an update check.
                if (!PollGame()) return;
                try { Client.BringForward(gameProcess.MainWindowHandle); }
                catch (InvalidOperationException) { PollGame(); }
                catch (Win32Exception) { }
                return;
            }
            // Order matters here: a launch failure (Error with retryLaunch) launches again, while
            // any other Error reruns Run, installing only if the failed run was an install.
            if (stage == Stage.Ready || (stage == Stage.Error && retryLaunch)) Launch();
            else if (stage == Stage.Installing) { Change(Stage.Stopping); operation.Cancel(); }
            else if (stage == Stage.Offered) Run(true);
            else if (stage == Stage.Error) Run(retryInstall);
        }

        /// <summary>
        /// Adopts a game process, either just launched or found already running, and starts polling
        /// it.
        /// </summary>
        private void TrackGame(Process process)
        {
            // Any earlier Process object is disposed before it is replaced.
            if (gameProcess != null) gameProcess.Dispose();
            gameProcess = process;
            Change(Stage.Running);
            gameTimer.Start();
        }

        /// <summary>
        /// Returns true only while the tracked process exists and has not exited. When the game has
        /// ended, it cleans up, restores the window and checks for updates.
        /// </summary>
        private bool PollGame()
        {
            if (gameProcess == null || closing) return false;
            // Refresh drops cached process data so HasExited is read fresh.
            try { gameProcess.Refresh(); if (!gameProcess.HasExited) return true; }
            catch (Win32Exception) { return false; }
            catch (InvalidOperationException) { }
            // An InvalidOperationException falls through to here and counts as an exit. A
            // Win32Exception returns early and keeps the process tracked for the next tick.
            gameTimer.Stop();
            gameProcess.Dispose();
            gameProcess = null;
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            // This matches the dock's 'we will check updates after the game' message for the
            // Running stage.
            Run(false);
            return false;
        }

        /// <summary>
        /// Prepares play on a worker, then starts the game on the UI thread and minimises the
        /// launcher. It uses the shared `operation` slot, so it cannot overlap an install.
        /// </summary>
        private async void Launch()
        {
            // Returns at once while another operation holds the slot.
            if (operation != null) return;
            operation = new CancellationTokenSource();
            var token = operation.Token;
            retryLaunch = false;
            Change(Stage.Launching);
            try
            {
                // PreparePlay runs off the UI thread and can be cancelled by OnFormClosing through
                // the token.
                await Task.Run(() => Client.PreparePlay(token), token);
                if (closing || IsDisposed) return;
                // The process is started here on the UI thread, after the await, so its result can
                // go straight to TrackGame.
                try { TrackGame(Client.Launch(release)); }
                catch (Exception e)
                {
                    // Only a Win32Exception from starting the process makes the retry button
                    // launch again. Other failures make it rerun Run.
                    retryLaunch = e is Win32Exception;
                    Fail(e);
                    return;
                }
                // Minimising happens only after a successful start; PollGame restores the window
                // when the game exits.
                WindowState = FormWindowState.Minimized;
            }
            catch (SessionDeniedException e) { if (!IsDisposed && !closing) SignOut(e.Message); }
            catch (Exception e) { if (!IsDisposed && !closing) { retryLaunch = e is IOException && !(e is InvalidDataException); Fail(e); } }
            finally { operation.Dispose(); operation = null; }
        }

        /// <summary>
        /// Gives the 'free space' hint for the drive that holds a path. Any exception, for example
        /// from a bad path or an unready drive, returns an empty hint, so the line just ends.
        /// </summary>
        private static string FreeSpace(string path)
        {
            try
            {
                var drive = new DriveInfo(Path.GetPathRoot(path));
                return "Свободно " + Bytes(drive.AvailableFreeSpace);
            }
            catch { return ""; }
        }

        /// <summary>
        /// The main update flow. It reads folder state, adopts an already running game, asks the
        /// server for the current release, and then either stops at Offered or installs with live
        /// progress. explicitInstall is true only when the user asked to install.
        /// </summary>
        private async void Run(bool explicitInstall)
        {
            // Returns if another operation is in flight, the form is closing or the login page is
            // open.
            if (operation != null || closing || loginOpen) return;
            operation = new CancellationTokenSource();
            var token = operation.Token;
            retryInstall = explicitInstall;
            retryLaunch = false;
            try
            {
                // These reads are synchronous on the UI thread and set what Change and DrawDock
                // show during Connecting.
                folder = Client.Root;
                installed = Client.Installed;
                driveHint = FreeSpace(folder);
                // A game already running, for example one started before the launcher, is tracked
                // instead of being checked or overwritten.
                var running = Client.RunningGame();
                if (running != null) { TrackGame(running); return; }
                CheckServers();
                Change(Stage.Connecting);
                // The update check runs on a worker. Its result is only stored after the disposal
                // check, because the form may have closed meanwhile.
                var found = await Task.Run(() => Client.Check(token), token);
                if (IsDisposed || closing) return;
                release = found;
                // Without an explicit request, a missing install stops at Offered and waits for
                // the user to press install.
                if (!explicitInstall && !installed)
                {
                    Change(Stage.Offered);
                    return;
                }
                // From here on, a retry after an error installs again instead of only checking.
                retryInstall = true;
                phase = "Подготовка файлов";
                // The progress counters and speed are reset so nothing from an earlier run leaks
                // into the new readout; tick starts draining reports.
                done = total = lastBytes = 0;
                speed = 0;
                sample = null;
                phaseTimer.Restart();
                tick.Start();
                Change(Stage.Installing);
                // The progress callback may run on a worker thread. PostProgress only swaps a
                // reference, so it never touches controls.
                await Task.Run(() => Client.Install(found, token, PostProgress), token);
                if (IsDisposed || closing) return;
                installed = true;
                paused = false;
                Change(Stage.Ready);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // The when filter keeps this branch for cancellation by this run's token (pause,
                // or closing). A stray OperationCanceledException is shown as an ordinary error
                // instead.
                if (!IsDisposed && !closing)
                {
                    installed = Client.Installed;
                    paused = true;
                    Change(Stage.Offered);
                }
            }
            catch (SessionDeniedException e) { if (!IsDisposed && !closing) SignOut(e.Message); }
            catch (Exception e) { if (!IsDisposed && !closing) Fail(e); }
            finally
            {
                // Stops the progress timer whether the run succeeded, paused or failed.
                if (!IsDisposed) tick.Stop();
                operation.Dispose();
                operation = null;
                // OnFormClosing cancels a close that happens mid-install. Once the slot is free,
                // Close is called again so the window finally shuts.
                if (closing && !IsDisposed) Close();
            }
        }

        /// <summary>
        /// Refreshes the status of the match servers on a worker and repaints only the server row.
        /// </summary>
        private async void CheckServers()
        {
            // Skips when a ping is already running, when the form is closing, or while the window
            // is minimised (for example when a launch minimised it).
            if (pingRunning || closing || WindowState == FormWindowState.Minimized) return;
            pingRunning = true;
            // Any failure becomes null, which Mode draws as 'no data'.
            try { status = await Task.Run(() => Client.Ping()); }
            catch { status = null; }
            finally { pingRunning = false; if (!IsDisposed) Invalidate(loginOpen ? Box(24, 572, 603, 100) : Box(24, 378, 609, 112)); }
        }

        /// <summary>
        /// Turns an exception into the dock's error text and enters the Error stage.
        /// </summary>
        private void Fail(Exception ex)
        {
            // Access problems and network failures get fixed, readable messages; a WebException
            // overrides the access text. Anything else shows its own Message.
            error = ex is UnauthorizedAccessException ? "Нет доступа к папке игры. Выберите другую папку или проверьте права на запись." : ex.Message;
            if (ex is System.Net.WebException) error = "Связь с сервером прервалась. Проверьте интернет и повторите попытку.";
            Change(Stage.Error);
        }

        /// <summary>
        /// Applies a stage to every control that depends on it and then repaints. Every main-page
        /// state change goes through here.
        /// </summary>
        private void Change(Stage next)
        {
            stage = next;
            // Busy stages lock the folder, verify and sign-out buttons; Running also locks them,
            // so files cannot change under the game.
            bool busy = stage == Stage.Connecting || stage == Stage.Installing || stage == Stage.Stopping || stage == Stage.Launching;
            verify.Enabled = signOut.Enabled = !busy && !(stage == Stage.Running);
            selectFolder.Enabled = verify.Enabled;
            if (!loginOpen)
                AcceptButton = next == Stage.Ready || next == Stage.Offered || next == Stage.Error ? action : null;
            verify.Text = installed ? "Проверить файлы" : "Проверить обновления";
            tips.SetToolTip(verify, installed ? "Проверить файлы и восстановить повреждённые (F5)" : "Проверить обновления (F5)");
            tips.SetToolTip(selectFolder, folder);
            tips.SetToolTip(this, next == Stage.Error ? error : null);
            // During Installing the button stays enabled so it can pause, but Active is false, so
            // DrawAction draws it as an outline.
            action.Enabled = !busy || next == Stage.Installing;
            action.Active = !busy;
            action.State = next;
            switch (next)
            {
                case Stage.Running: action.Text = "К игре"; break;
                case Stage.Ready: action.Text = "Играть"; break;
                // The stop label is shown during the phase labelled as installation, and the pause
                // label during the other phases. ReadProgress updates this label when the phase
                // changes.
                case Stage.Installing: action.Text = phase == "Установка" ? "Остановить" : "Пауза"; break;
                case Stage.Stopping: action.Text = "Остановка…"; break;
                case Stage.Connecting: action.Text = "Проверка…"; break;
                case Stage.Launching: action.Text = "Запуск…"; break;
                case Stage.Error: action.Text = "Повторить"; break;
                // The default case covers Offered: 'continue' when some files exist or the install
                // was paused, 'install' otherwise.
                default: action.Text = installed || paused ? "Продолжить" : "Установить"; break;
            }
            // When the release has no notes, a stage-specific placeholder takes their place.
            var notes = release == null ? null : release.notes;
            if (string.IsNullOrWhiteSpace(notes))
                notes = next == Stage.Error ? "Список изменений недоступен."
                    : next == Stage.Connecting ? "Загружаем список изменений…"
                    : "Для этой версии ещё нет описания.";
            // Setting Text on NotesView resets its scroll and reflows it, so the text is only
            // assigned when it really differs.
            if (changes.Text != notes)
                changes.Text = notes;
            game.Active = !notesOpen; news.Active = notesOpen;
            Invalidate(true);
        }

        /// <summary>
        /// Marks the form as closing so no new work starts, and cancels whatever is running.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            closing = true;
            heartbeat.Stop();
            if (operation != null)
            {
                // A user close during an install is postponed: the stage shows Stopping, and Run's
                // finally block calls Close again once cancellation completes. Other close reasons
                // go ahead immediately.
                if (e.CloseReason == CloseReason.UserClosing && (stage == Stage.Installing || stage == Stage.Stopping))
                {
                    e.Cancel = true;
                    Change(Stage.Stopping);
                }
                // The token is cancelled in both cases, so a sign-in, launch preparation or
                // install stops promptly.
                operation.Cancel();
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Frees the resources the form creates outside its Controls collection. The base call
        /// disposes the child buttons, text boxes and notes view.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                heartbeat.Dispose();
                gameTimer.Dispose();
                if (gameProcess != null) gameProcess.Dispose();
                if (street != null) street.Dispose();
                if (badge != null) badge.Dispose();
                if (hero != null) hero.Dispose();
                if (hangar != null) hangar.Dispose();
                if (portrait != null) portrait.Dispose();
                if (fieldFont != null) fieldFont.Dispose();
                tick.Dispose();
                tips.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Latest-wins handoff from the install callback. Reports between two ticks overwrite each
        /// other, and only the newest one is displayed.
        /// </summary>
        private void PostProgress(string label, long count, long length)
        {
            Interlocked.Exchange(ref sample, new Sample { label = label, count = count, length = length });
        }

        /// <summary>
        /// Runs every 100 ms on the UI thread. It takes the newest progress snapshot, keeps a
        /// smoothed download speed and repaints the progress area.
        /// </summary>
        private void ReadProgress()
        {
            if (stage != Stage.Installing) return;
            // Swapping in null both reads and consumes the snapshot, so a report is applied only
            // once.
            var latest = Interlocked.Exchange(ref sample, null);
            if (latest != null)
            {
                // A new phase, or a count that went backwards, starts a fresh speed baseline, so
                // bytes from different phases are never mixed into one rate.
                if (phase != latest.label || latest.count < done)
                {
                    speed = 0;
                    lastBytes = latest.count;
                    phaseTimer.Restart();
                }
                // The pause or stop label follows the phase as soon as it changes, without waiting
                // for a Change call.
                if (phase != latest.label)
                    action.Text = latest.label == "Установка" ? "Остановить" : "Пауза";
                phase = latest.label; total = latest.length; done = latest.count;
            }
            var elapsed = phaseTimer.Elapsed.TotalSeconds;
            // Speed is sampled about every 0.75 s or more, which smooths the 100 ms ticks.
            if (elapsed > 0.75)
            {
                // Example: 6 MB read in 0.8 s gives 7.5 MB/s. With a previous 10 MB/s, the
                // smoothed speed is 0.6×10 + 0.4×7.5 = 9 MB/s.
                double bps = (done - lastBytes) / elapsed;
                // A quiet release stage must not retain its peak rate, and the
                // first tick must not average against a seeded value.
                speed = bps <= 0 || speed <= 0 ? bps : 0.6 * speed + 0.4 * bps;
                lastBytes = done;
                phaseTimer.Restart();
            }
            // Only the dock's progress block is invalidated, and OnPaint's clip checks then skip
            // the background and top bar.
            Invalidate(Box(35, 500, 706, 109));
        }

        /// <summary>
        /// Formats a byte count with binary thresholds of 1024. For example 1536 gives '1.5 КБ' and
        /// 3.5e9 gives '3.26 ГБ'; the decimal separator follows the current culture.
        /// </summary>
        private static string Bytes(double b)
        {
            if (b >= 1024L * 1024.0 * 1024.0) return (b / (1024.0 * 1024.0 * 1024.0)).ToString("0.##") + " ГБ";
            if (b >= 1024.0 * 1024.0) return (b / (1024.0 * 1024.0)).ToString("0.#") + " МБ";
            if (b >= 1024.0) return (b / 1024.0).ToString("0.#") + " КБ";
            // Below 1 KB, negative values show as 0.
            return Math.Max(0, (int)b) + " Б";
        }

        /// <summary>
        /// Builds the progress line. It shows done and total, and during download phases also the
        /// speed and the time left.
        /// </summary>
        private string Details()
        {
            var text = Bytes(done) + (total > 0 ? " из " + Bytes(total) : "");
            // Speed and time left appear only while the phase label starts with the download
            // prefix.
            if (speed > 0 && phase.StartsWith("Загруз", StringComparison.OrdinalIgnoreCase))
            {
                text += "     •     " + Bytes(speed) + "/с";
                if (done < total)
                {
                    // Seconds left are capped at 360000 (100 hours), and at the cap no estimate is
                    // shown.
                    var left = (int)Math.Min(100 * 60 * 60, Math.Ceiling((total - done) / speed));
                    // Example: 7384 s left shows as '2:03:04', while 120 s shows as '02:00'
                    // without an hour part.
                    if (left < 100 * 60 * 60) text += "     •     Осталось " + (left >= 3600 ? left / 3600 + ":" : "") + ((left / 60) % 60).ToString("00") + ":" + (left % 60).ToString("00");
                }
            }
            return text;
        }

        /// <summary>
        /// Fills a rectangle with a two-colour gradient at the given angle, in logical units.
        /// </summary>
        private static void Gradient(Graphics g, int x, int y, int width, int height, Color a, Color b, int angle = 90)
        {
            // The brush rectangle is one unit larger on every side, so the edge rows do not pick
            // up the wrapped colour GDI+ can draw at a gradient boundary.
            using (var brush = new LinearGradientBrush(new Rectangle(x - 1, y - 1, width + 2, height + 2), a, b, angle)) g.FillRectangle(brush, x, y, width, height);
        }

        /// <summary>
        /// Renders the main or login background once at the current scale, with artwork, darkening
        /// gradients, wordmark and rule. OnPaint then only copies it.
        /// </summary>
        private Bitmap MakeHero(bool login)
        {
            var width = login ? LoginEdge : W;
            var content = (login ? H : DockTop) - TopBar;
            // The height uses the same edge rounding as Box, so the bitmap meets the top bar and
            // the dock without a seam.
            var result = new Bitmap(Px(width), Px(TopBar + content) - Px(TopBar));
            using (var g = Graphics.FromImage(result))
            {
                Setup(g, scale);
                g.Clear(Ink);
                var linen = Rgb(0x070E15);
                if (login)
                {
                    // The login art is a fixed crop of the source image stretched into the
                    // panel-left area, which is 664 wide and 616 tall.
                    g.DrawImage(street, new Rectangle(0, 0, width, content), 553, 0, 604, 560, GraphicsUnit.Pixel);
                    Gradient(g, 0, 0, width, content / 3, Color.FromArgb(36, linen), Color.FromArgb(0, linen));
                    Gradient(g, 0, 190, width, 225, Color.FromArgb(0, linen), Color.FromArgb(175, linen));
                    Gradient(g, 0, 415, width, content - 415, Color.FromArgb(175, linen), Color.FromArgb(249, linen));
                    Gradient(g, 0, 0, 210, content, Color.FromArgb(74, linen), Color.FromArgb(0, linen), 0);
                    Wordmark(g, 41, 351, 412f);
                    Stroke(g, Color.FromArgb(55, White), 46, 513, width - 46, 513);
                }
                else
                {
                    // The crop height matches the area's aspect ratio, and the crop sits 52% of
                    // the way down the spare height. A 2000-wide image into 1120×437 takes a
                    // 780-tall slice.
                    var sourceHeight = (int)((float)hangar.Width * content / width);
                    g.DrawImage(hangar, new Rectangle(0, 0, width, content), 0, (hangar.Height - sourceHeight) * 0.52f, hangar.Width, sourceHeight, GraphicsUnit.Pixel);
                    Gradient(g, 0, 0, 777, content, Color.FromArgb(250, linen), Color.FromArgb(0, linen), 0);
                    Gradient(g, 0, 140, width, content - 140, Color.FromArgb(0, linen), Color.FromArgb(213, linen));
                    Gradient(g, 0, 0, width, 84, Color.FromArgb(60, linen), Color.FromArgb(0, linen));
                    Wordmark(g, 45, 107, 475f);
                    Stroke(g, Color.FromArgb(62, White), 49, 323, 478, 323);
                }
            }
            return result;
        }

        /// <summary>
        /// Paints the form in layers: the pre-rendered background, the top bar, then either the
        /// login panel or the main content and dock, and finally the outer border.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // Both backgrounds must exist, otherwise there is nothing to paint yet.
            if (hero == null || portrait == null) return;
            // The backgrounds are already at device scale, so they are drawn before Setup applies
            // the scale transform.
            if (loginOpen) g.DrawImageUnscaled(portrait, 0, Px(TopBar));
            else if (!notesOpen && e.ClipRectangle.Top < Px(DockTop)) g.DrawImageUnscaled(hero, 0, Px(TopBar));
            Setup(g, scale);
            // The clip checks skip regions that were not invalidated, for example the top bar
            // during a progress repaint.
            if (e.ClipRectangle.Top <= Px(TopBar))
            {
                g.DrawImage(badge, 24, 11, 32, 38);
                if (loginOpen)
                {
                    Stroke(g, Line, 75, 18, 75, 41);
                    Write(g, "Восточный гамбит", White, 17, 96, 1, 238, 59, true);
                    Write(g, "БЕТА   0.6", Gold, 12, 263, 1, 124, 59, true);
                }
                else
                {
                    Stroke(g, Line, 560, 18, 560, 41);
                }
                Stroke(g, Line, 1012, 18, 1012, 41);
                Stroke(g, Line, 0, TopBar - 0.5f, W, TopBar - 0.5f);
            }
            if (loginOpen)
            {
                DrawLogin(g);
            }
            else
            {
                // The hero area and the dock are each painted only when the clip rectangle reaches
                // them.
                if (e.ClipRectangle.Top < Px(DockTop))
                {
                    var version = release == null ? "" : release.version;
                    if (notesOpen)
                    {
                        Write(g, "Что нового", White, 30, 48, 73, 580, 72, true);
                        if (version.Length > 0) Write(g, "Версия " + version, Gold, 17, 732, 82, 329, 53, true, StringAlignment.Far);
                        Stroke(g, Line, 50, 140, W - 58, 140);
                    }
                    else
                    {
                        Stroke(g, Gold, 51, 143, 83, 143, 2);
                        Write(g, version.Length > 0 ? "БЕТА    /    " + version : "БЕТА", Gold, 14, 95, 125, 340, 36, true);
                        ServerRow(g, 51, 410);
                    }
                }
                if (e.ClipRectangle.Bottom >= Px(DockTop))
                    DrawDock(g);
            }
            // The border is drawn last so no layer covers it.
            using (var border = new Pen(Rgb(0x36414A))) g.DrawRectangle(border, 0.5f, 0.5f, W - 1, H - 1);
        }

        /// <summary>
        /// Draws the static parts of the sign-in page. The text boxes and buttons on top of it are
        /// real controls.
        /// </summary>
        private void DrawLogin(Graphics g)
        {
            ServerRow(g, 48, 600);
            Fill(g, PanelColor, LoginEdge, TopBar, W - LoginEdge, H - TopBar);
            Stroke(g, Line, LoginEdge, TopBar, LoginEdge, H);
            Stroke(g, Gold, LoginEdge, TopBar, 721, TopBar, 3);
            Write(g, "Вход в игру", White, 34, 712, 95, 367, 50, true);
            Write(g, "Используйте аккаунт «Восточного гамбита».", Grey, 15, 714, 146, 363, 27);
            Write(g, "Логин", White, 14, 714, 185, 342, 26, true);
            Write(g, "Пароль", White, 14, 714, 271, 342, 26, true);
            InputFrame(g, 216, username.Focused, false);
            InputFrame(g, 302, password.Focused || reveal.Focused, true);
            // Message priority: the checking text while signing, then the error, then a Caps Lock
            // warning for the focused password field, then the default first-sign-in hint.
            var help = authMessage;
            var color = Red;
            // While a request runs, the neutral checking text replaces any error.
            if (signing) { help = "Проверяем доступ к игре…"; color = Grey; }
            else if (string.IsNullOrEmpty(help) && password.Focused && Control.IsKeyLocked(Keys.Capital)) { help = "Включён Caps Lock"; color = Gold; }
            if (string.IsNullOrEmpty(help)) { help = "Для первого входа активируйте ключ на сайте."; color = Grey; }
            if (!string.IsNullOrEmpty(help)) Write(g, help, color, 14, 714, 393, 356, 61, false, StringAlignment.Near, false, StringTrimming.EllipsisCharacter, true);
            Stroke(g, Line, 714, 540, 1070, 540);
            Write(g, "Впервые здесь?", Grey, 14, 714, 544, 356, 36, false, StringAlignment.Center);
            Stroke(g, Line, 892, 587, 892, 606);
        }

        /// <summary>
        /// Draws the frame and icon behind one text box; the box itself sits inside the frame to
        /// the right of the icon.
        /// </summary>
        private static void InputFrame(Graphics g, int top, bool focus, bool secure)
        {
            Fill(g, Ink, 714, top, 356, 48);
            using (var border = new Pen(focus ? Gold : Rgb(0x394752), 1.2f))
                g.DrawRectangle(border, 714, top, 356, 48);
            // The border and icon turn gold with focus; DrawLogin also treats a focused eye button
            // as focus on the password field.
            var tint = focus ? Gold : Muted;
            var cy = top + 24f;
            using (var icon = new Pen(tint, 1.7f))
            {
                // A padlock for the password field, a person outline for the username field.
                if (secure)
                {
                    g.DrawRectangle(icon, 729, cy - 2, 14, 10);
                    g.DrawArc(icon, 731, cy - 10, 10, 11, 180, 180);
                    Stroke(g, tint, 731, cy - 5, 731, cy - 2, 1.7f);
                    Stroke(g, tint, 741, cy - 5, 741, cy - 2, 1.7f);
                    Stroke(g, tint, 736, cy + 1, 736, cy + 5, 1.7f);
                }
                else
                {
                    g.DrawEllipse(icon, 732, cy - 9, 8, 8);
                    g.DrawArc(icon, 728, cy + 2, 16, 13, 180, 180);
                }
            }
        }

        /// <summary>
        /// Draws the server location and the two mode indicators at a logical position; it appears
        /// on the login page and on the main page.
        /// </summary>
        private void ServerRow(Graphics g, int x, int y)
        {
            using (var globe = new Pen(Grey, 1.5f))
            {
                g.DrawEllipse(globe, x + 1, y + 6, 17, 17);
                g.DrawEllipse(globe, x + 5.5f, y + 6, 8, 17);
                g.DrawLine(globe, x + 1, y + 14.5f, x + 18, y + 14.5f);
            }
            Write(g, "Хельсинки", White, 15, x + 30, y, 108, 28, true);
            Stroke(g, Color.FromArgb(80, Grey), x + 135, y + 5, x + 135, y + 24);
            // A null status, after a failed or pending ping, shows both modes as unknown.
            Mode(g, x + 159, y, "1×1", status == null ? (bool?)null : status.duel);
            Mode(g, x + 302, y, "3×3", status == null ? (bool?)null : status.team);
        }

        /// <summary>
        /// Draws one mode's status as a dot and a word.
        /// </summary>
        private void Mode(Graphics g, int x, int y, string label, bool? live)
        {
            var dot = live.HasValue ? (live.Value ? Mint : Red) : Grey;
            // There are three states: true is online in mint, false is unavailable in red, and
            // null is grey, reading 'checking' while a ping runs and 'no data' otherwise.
            var text = live.HasValue ? (live.Value ? "В сети" : "Недоступен") : (pingRunning ? "Проверка" : "Нет данных");
            using (var brush = new SolidBrush(dot)) g.FillEllipse(brush, x, y + 11, 7, 7);
            Write(g, label, White, 15, x + 17, y, 35, 28, true);
            Write(g, text, dot, 14, x + 55, y, 85, 28);
        }

        /// <summary>
        /// Draws the bottom dock: the folder line, and then either the progress readout or a status
        /// title, icon and detail for the current stage.
        /// </summary>
        private void DrawDock(Graphics g)
        {
            Fill(g, PanelColor, 0, DockTop, W, H - DockTop);
            Stroke(g, Rgb(0x37414A), 0, DockTop, W, DockTop);
            Stroke(g, Line, 48, 612, 1071, 612);
            using (var pen = new Pen(Grey, 1.5f))
            {
                g.DrawPolygon(pen, new[] { new Point(50, 637), new Point(57, 637), new Point(60, 640), new Point(69, 640), new Point(69, 651), new Point(50, 651) });
            }
            // Path trimming keeps the start and the end of a long folder path and puts the
            // ellipsis in the middle.
            Write(g, folder, Grey, 14.5f, 82, 626, 463, 34, false, StringAlignment.Near, false, StringTrimming.EllipsisPath);
            if (stage == Stage.Installing)
            {
                // The fraction is clamped to 0–1 and is 0 when the total is unknown.
                double arc = total > 0 ? Math.Max(0, Math.Min(1, (double)done / total)) : 0;
                Write(g, phase, White, 20, 48, 510, 550, 36, true);
                // The percentage is floored, so 99.6% shows as 99 % until the phase is complete.
                if (total > 0) Write(g, Math.Floor(arc * 100) + " %", Gold, 18, 612, 511, 99, 35, true, StringAlignment.Far);
                Fill(g, Line, 49, 556, 662, 5);
                if (arc > 0)
                {
                    // At 0.75 the bar is 496 units wide and the white tip sits at 48 + 496.5.
                    Gradient(g, 49, 556, Math.Max(1, (int)(662 * arc)), 5, Rgb(0xB27B37), Gold, 0);
                    Fill(g, White, 48 + (float)arc * 662, 556, 2, 5);
                }
                Write(g, Details(), Grey, 15, 49, 566, 675, 37);
            }
            else
            {
                string title = "", details = "";
                var c = Grey;
                switch (stage)
                {
                    case Stage.Connecting: title = "Проверяем обновления"; details = "Получаем список файлов с сервера."; break;
                    case Stage.Launching: title = "Запуск игры"; details = "Проверяем доступ к игре."; break;
                    case Stage.Running: title = "Игра запущена"; details = "После выхода из игры проверим обновления."; c = Mint; break;
                    case Stage.Stopping: title = "Останавливаем установку"; details = "Завершаем запись файлов."; break;
                    case Stage.Error: title = retryLaunch ? "Не удалось запустить игру" : "Не удалось завершить операцию"; details = error; c = Red; break;
                    // Offered shows the download and install sizes and the free-space hint for a
                    // fresh install, or a resume note when files exist or the install was paused.
                    case Stage.Offered: title = paused || installed ? "Установка приостановлена" : "Установка игры"; details = paused || installed ? "При продолжении проверим уже загруженные файлы." : "Загрузка  " + Bytes(release.download) + "     /     На диске  " + Bytes(release.size) + "     /     " + driveHint; c = Gold; break;
                    case Stage.Ready: title = "Можно играть"; details = "Установлена актуальная версия " + release.version; c = Mint; break;
                }
                bool problem = stage == Stage.Error;
                // The error layout moves the title up and lets the details wrap over two lines.
                int line = problem ? 537 : 543;
                using (var pen = new Pen(c, 1.8f))
                {
                    g.DrawEllipse(pen, 50, line - 11, 22, 22);
                    // The icon is a tick for Ready and Running, an exclamation mark for Error, and
                    // a down arrow for the other stages.
                    if (stage == Stage.Ready || stage == Stage.Running) g.DrawLines(pen, new[] { new PointF(55, line), new PointF(60, line + 4), new PointF(67, line - 5) });
                    else if (problem) { g.DrawLine(pen, 61, line - 6, 61, line + 1); g.DrawLine(pen, 61, line + 4, 61, line + 6); }
                    else { g.DrawLine(pen, 61, line - 6, 61, line + 6); g.DrawLine(pen, 56, line + 1, 61, line + 6); g.DrawLine(pen, 66, line + 1, 61, line + 6); }
                }
                Write(g, title, problem ? Red : White, 22, 86, line - 19, 636, 35, true);
                // Details wrap only for errors; other stages get a single trimmed line.
                Write(g, details, Grey, 15, 50, problem ? 550 : 565, 672, problem ? 55 : 31, false, StringAlignment.Near, false, StringTrimming.EllipsisCharacter, problem);
            }
        }

        /// <summary>
        /// Color.FromArgb(int) takes alpha from the high byte, which is zero for 0xRRGGBB literals,
        /// so alpha is forced to 255.
        /// </summary>
        private static Color Rgb(int rgb) { return Color.FromArgb(255, Color.FromArgb(rgb)); }

        /// <summary>
        /// Copies the decoded image into a new Bitmap, because an Image made by FromStream needs
        /// its stream kept open while the copy does not.
        /// </summary>
        private static Bitmap ReadArt(string name)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (var source = Image.FromStream(stream))
                return new Bitmap(source);
        }

        /// <summary>
        /// Scales the drawing surface so that callers can use logical coordinates, and turns on
        /// antialiased, high-quality rendering.
        /// </summary>
        private static void Setup(Graphics g, float zoom)
        {
            g.ScaleTransform(zoom, zoom);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        }
        private static void Fill(Graphics g, Color c, float x, float y, float w, float h) { using (var b = new SolidBrush(c)) g.FillRectangle(b, x, y, w, h); }
        private static void Stroke(Graphics g, Color c, float x, float y, float ex, float ey, float width = 1) { using (var p = new Pen(c, width)) g.DrawLine(p, x, y, ex, ey); }
        /// <summary>
        /// Draws text in a logical rectangle, vertically centred, with the font size in logical
        /// pixels. A new font, brush and format are made and disposed on each call.
        /// </summary>
        private static void Write(Graphics g, string s, Color c, float size, float x, float y, float w, float h, bool bold = false, StringAlignment alignment = StringAlignment.Near, bool heading = false, StringTrimming trim = StringTrimming.EllipsisCharacter, bool wrap = false)
        {
            using (var font = new Font(heading ? DisplayFont : UiFont, size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel))
            using (var brush = new SolidBrush(c))
            using (var format = new StringFormat(StringFormat.GenericTypographic) { Trimming = trim, Alignment = alignment, LineAlignment = StringAlignment.Center })
            {
                // The typographic format normally includes NoClip; removing it keeps text inside
                // its rectangle.
                format.FormatFlags &= ~StringFormatFlags.NoClip;
                if (!wrap) format.FormatFlags |= StringFormatFlags.NoWrap;
                g.DrawString(s, font, brush, new RectangleF(x, y, w, h), format);
            }
        }

        /// <summary>
        /// Adds a polygon from flat x,y pairs; an odd trailing value is ignored.
        /// </summary>
        private static void Contour(GraphicsPath shape, params int[] vertices)
        {
            var points = new PointF[vertices.Length / 2];
            // Each call adds a separate figure. Under the path's default alternate fill mode, a
            // contour inside another one cuts a hole.
            for (int i = 0; i < points.Length; i++) points[i] = new PointF(vertices[2 * i], vertices[2 * i + 1]);
            shape.AddPolygon(points);
        }

        /// <summary>
        /// Draws the two-line game wordmark from fixed polygons in a 630-unit design space, scaled
        /// to the requested width.
        /// </summary>
        private static void Wordmark(Graphics g, float x, float y, float width)
        {
            var restore = g.Save();
            g.TranslateTransform(x, y);
            // Design units map to the target width, so 412 gives a factor of about 0.654.
            g.ScaleTransform(width / 630f, width / 630f);
            // The matrix shears x by -0.065 per unit of y and shifts the shape by (13, 18), which
            // slants the lettering.
            using (var slant = new Matrix(1, 0, -0.065f, 1, 13, 18)) g.MultiplyTransform(slant);
            using (var shape = new GraphicsPath())
            {
                Contour(shape, 0, 0, 48, 0, 57, 9, 57, 30, 50, 37, 59, 45, 59, 67, 50, 76, 0, 76);
                Contour(shape, 17, 14, 17, 30, 38, 30, 40, 28, 40, 16, 38, 14);
                Contour(shape, 17, 44, 17, 62, 40, 62, 42, 60, 42, 46, 40, 44);
                Contour(shape, 77, 0, 116, 0, 126, 10, 126, 66, 116, 76, 77, 76, 67, 66, 67, 10);
                Contour(shape, 86, 15, 84, 17, 84, 59, 86, 61, 107, 61, 109, 59, 109, 17, 107, 15);
                Contour(shape, 145, 0, 183, 0, 193, 10, 193, 26, 176, 26, 176, 17, 174, 15, 154, 15, 152, 17, 152, 59, 154, 61, 174, 61, 176, 59, 176, 50, 193, 50, 193, 66, 183, 76, 145, 76, 135, 66, 135, 10);
                Contour(shape, 199, 0, 256, 0, 256, 15, 236, 15, 236, 76, 219, 76, 219, 15, 199, 15);
                Contour(shape, 272, 0, 311, 0, 321, 10, 321, 66, 311, 76, 272, 76, 262, 66, 262, 10);
                Contour(shape, 281, 15, 279, 17, 279, 59, 281, 61, 302, 61, 304, 59, 304, 17, 302, 15);
                Contour(shape, 330, 0, 347, 0, 347, 32, 349, 34, 371, 34, 371, 0, 388, 0, 388, 76, 371, 76, 371, 49, 340, 49, 330, 39);
                Contour(shape, 398, 0, 415, 0, 415, 30, 439, 30, 439, 0, 456, 0, 456, 76, 439, 76, 439, 46, 415, 46, 415, 76, 398, 76);
                Contour(shape, 466, 0, 483, 0, 483, 26, 513, 26, 523, 36, 523, 66, 513, 76, 466, 76);
                Contour(shape, 483, 41, 483, 61, 504, 61, 506, 59, 506, 43, 504, 41);
                Contour(shape, 530, 0, 547, 0, 547, 76, 530, 76);
                Contour(shape, 557, 0, 574, 0, 574, 46, 599, 0, 616, 0, 616, 76, 599, 76, 599, 30, 574, 76, 557, 76);
                Contour(shape, 568, -17, 581, -17, 581, -13, 593, -13, 593, -17, 606, -17, 606, -9, 601, -4, 573, -4, 568, -9);
                using (var brush = new LinearGradientBrush(new Rectangle(0, -19, 620, 97), Rgb(0xFFFEF7), Rgb(0xE3E2D9), 90))
                    g.FillPath(brush, shape);
                // The second line reuses the same path under an extra transform: 88 units lower
                // and 1.17 times larger, filled with a warmer gradient.
                shape.Reset();
                // The saved graphics state restored at the end undoes all these transforms for the
                // caller.
                g.TranslateTransform(0, 88);
                g.ScaleTransform(1.17f, 1.17f);
                Contour(shape, 0, 0, 52, 0, 52, 15, 17, 15, 17, 76, 0, 76);
                Contour(shape, 68, 0, 90, 0, 113, 76, 95, 76, 91, 61, 67, 61, 63, 76, 45, 76);
                Contour(shape, 71, 47, 87, 47, 79, 18);
                Contour(shape, 119, 0, 140, 0, 155, 42, 170, 0, 191, 0, 191, 76, 175, 76, 175, 30, 161, 67, 149, 67, 135, 30, 135, 76, 119, 76);
                Contour(shape, 201, 0, 256, 0, 256, 15, 218, 15, 218, 27, 249, 27, 259, 37, 259, 66, 249, 76, 201, 76);
                Contour(shape, 218, 41, 218, 61, 240, 61, 242, 59, 242, 43, 240, 41);
                Contour(shape, 268, 0, 285, 0, 285, 46, 310, 0, 327, 0, 327, 76, 310, 76, 310, 30, 285, 76, 268, 76);
                Contour(shape, 334, 0, 391, 0, 391, 15, 371, 15, 371, 76, 354, 76, 354, 15, 334, 15);
                using (var brush = new LinearGradientBrush(new Rectangle(0, -1, 400, 78), Rgb(0xFFE0A0), Rgb(0xD39E51), 90))
                    g.FillPath(brush, shape);
            }
            g.Restore(restore);
        }

        /// <summary>
        /// A scrollable release-notes view. It splits its Text into numbered blocks of heading and
        /// body and draws its own scrollbar; all geometry is in logical units derived from Zoom.
        /// </summary>
        private sealed class NotesView : Control
        {
            /// <summary>
            /// offset is the scroll position and total is the content height. dragY and dragOffset
            /// record where a thumb drag started.
            /// </summary>
            private float offset, total, dragY, dragOffset;
            private bool dragging;
            private struct Block { public string Caption, Body; public float Top, Height; }
            private readonly List<Block> blocks = new List<Block>();
            private float scale = 1;

            /// <summary>
            /// A new zoom changes the logical width, so the text is reflowed.
            /// </summary>
            public float Zoom { get { return scale; } set { scale = value; Reflow(); } }

            public NotesView()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable |
                    ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                TabStop = true;
                AccessibleRole = AccessibleRole.Document;
            }

            /// <summary>
            /// New text scrolls back to the top before it is reflowed.
            /// </summary>
            protected override void OnTextChanged(EventArgs e)
            {
                base.OnTextChanged(e);
                AccessibleDescription = Text;
                offset = 0;
                Reflow();
            }

            protected override void OnSizeChanged(EventArgs e)
            {
                base.OnSizeChanged(e);
                Reflow();
            }

            /// <summary>
            /// Null is stored as empty so Reflow can always split the text.
            /// </summary>
            public override string Text { get { return base.Text; } set { base.Text = value ?? ""; } }
            private float Wd { get { return Width / scale; } }
            private float Ht { get { return Height / scale; } }
            /// <summary>
            /// The greatest scroll offset, 0 when the content fits.
            /// </summary>
            private float Limit { get { return Math.Max(0, total - Ht); } }
            /// <summary>
            /// The thumb is proportional, with a minimum of 24: 306 visible out of 918 total gives
            /// 102.
            /// </summary>
            private float Thumb { get { return total <= 0 ? Ht : Math.Min(Ht, Math.Max(24, Ht * Ht / total)); } }
            /// <summary>
            /// Continuing that example, an offset of 306 out of a limit of 612 puts the thumb at
            /// 0.5 × (306 − 102) = 102.
            /// </summary>
            private float ThumbY { get { return Limit <= 0 ? 0 : offset / Limit * (Ht - Thumb); } }

            /// <summary>
            /// Rebuilds the blocks from Text: each line is classed as a heading or a body line,
            /// each body is measured at the current width, and the block tops and total height add
            /// up as it goes.
            /// </summary>
            private void Reflow()
            {
                // Below 100 pixels the control is not laid out yet; OnSizeChanged calls Reflow
                // again once it is.
                if (Width < 100 || blocks == null) return;
                blocks.Clear();
                total = 0;
                string caption = "", body = "";
                using (var bitmap = new Bitmap(1, 1))
                using (var g = Graphics.FromImage(bitmap))
                using (var font = new Font(UiFont, 16, GraphicsUnit.Pixel))
                using (var fmt = new StringFormat(StringFormat.GenericTypographic))
                {
                    // Closes the pending block. A heading followed at once by another heading
                    // gives a block with no body and a height of 0.
                    Action flush = () =>
                    {
                        if (caption.Length == 0 && body.Length == 0) return;
                        // The body is measured 96 units narrower than the view, leaving room for
                        // the number column and the scrollbar, plus 6 units of slack.
                        float h = body.Length <= 0 ? 0 : (float)Math.Ceiling(g.MeasureString(body, font, (int)(Wd - 96), fmt).Height) + 6;
                        blocks.Add(new Block { Caption = caption, Body = body, Top = total, Height = h });
                        // Each block takes its body height, 32 more if it has a heading, and a
                        // 24-unit gap.
                        total += h + (caption.Length == 0 ? 0 : 32) + 24;
                        caption = body = "";
                    };
                    foreach (var raw in Text.Replace("\r", "").Split('\n'))
                    {
                        var line = raw.Trim();
                        if (line.Length == 0) continue;
                        // A line becomes a heading when it is at most 53 characters, has no '.',
                        // '!' or '?', and does not start with a dash or bullet. 'Balance changes'
                        // is a heading, and '- Faster reload.' joins the body.
                        if (line.Length <= 53 && line.IndexOfAny(new[] { '.', '!', '?' }) < 0 && !line.StartsWith("-") && !line.StartsWith("•"))
                        {
                            flush();
                            caption = line;
                        }
                        else body += (body.Length == 0 ? "" : "\n") + line;
                    }
                    flush();
                }
                // Removes most of the trailing gap after the last block.
                total = Math.Max(0, total - 14);
                // Re-clamps the current offset to the new limit.
                ScrollTo(offset);
            }

            /// <summary>
            /// Clamps the offset to 0..Limit and repaints.
            /// </summary>
            private void ScrollTo(float y)
            {
                offset = Math.Max(0, Math.Min(Limit, y));
                Invalidate();
            }

            /// <summary>
            /// Claims the navigation keys so the form's focus handling does not take them from the
            /// view.
            /// </summary>
            protected override bool IsInputKey(Keys keyData)
            {
                switch (keyData & Keys.KeyCode)
                {
                    case Keys.Up: case Keys.Down: case Keys.PageUp: case Keys.PageDown: case Keys.Home: case Keys.End: return true;
                    default: return base.IsInputKey(keyData);
                }
            }

            /// <summary>
            /// Arrows scroll 48 units, page keys 80% of the view, and Home and End jump to the
            /// ends. Ctrl+C copies the whole text.
            /// </summary>
            protected override void OnKeyDown(KeyEventArgs e)
            {
                switch (e.KeyCode)
                {
                    case Keys.Up: ScrollTo(offset - 48); break;
                    case Keys.Down: ScrollTo(offset + 48); break;
                    case Keys.PageUp: ScrollTo(offset - Ht * 0.8f); break;
                    case Keys.PageDown: ScrollTo(offset + Ht * 0.8f); break;
                    case Keys.Home: ScrollTo(0); break;
                    case Keys.End: ScrollTo(Limit); break;
                    // ExternalException, which the clipboard can throw when another program holds
                    // it, is ignored.
                    case Keys.C when e.Control:
                        try { Clipboard.SetText(Text); }
                        catch (ExternalException) { }
                        break;
                    default: base.OnKeyDown(e); return;
                }
                e.Handled = true;
            }

            /// <summary>
            /// One standard wheel notch of 120 moves the view by 78 units.
            /// </summary>
            protected override void OnMouseWheel(MouseEventArgs e)
            {
                ScrollTo(offset - e.Delta * 0.65f);
                base.OnMouseWheel(e);
            }

            /// <summary>
            /// The view takes focus on any click so the keyboard works. A left click in the
            /// rightmost 23 units acts on the scrollbar.
            /// </summary>
            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                Focus();
                // Clicks elsewhere, or on content that does not scroll, do nothing more.
                if (e.Button != MouseButtons.Left || Limit <= 0 || e.X / scale < Wd - 23) return;
                float pos = e.Y / scale;
                // A click above or below the thumb pages by 80%; a click on the thumb starts a
                // captured drag.
                if (pos < ThumbY || pos > ThumbY + Thumb) ScrollTo(offset + (pos < ThumbY ? -Ht : Ht) * 0.8f);
                else { dragging = true; dragY = pos; dragOffset = offset; Capture = true; }
            }

            /// <summary>
            /// Moves the view while dragging and shows a hand cursor over the scrollbar strip.
            /// </summary>
            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                // The thumb movement is scaled by Limit/(Ht−Thumb), the inverse of ThumbY. In the
                // example above, 51 units of movement scroll by 153.
                if (dragging && Ht > Thumb) ScrollTo(dragOffset + (e.Y / scale - dragY) * Limit / (Ht - Thumb));
                // The hand cursor appears only when the content scrolls.
                Cursor = (Limit > 0 && e.X / scale >= Wd - 23) ? Cursors.Hand : Cursors.Default;
            }

            /// <summary>
            /// A drag ends whenever capture is lost, by release or by another window taking it.
            /// </summary>
            protected override void OnMouseCaptureChanged(EventArgs e)
            {
                if (!Capture) dragging = false;
                base.OnMouseCaptureChanged(e);
            }

            /// <summary>
            /// Draws the visible blocks, each with a two-digit number and a gold tick, and then the
            /// scrollbar.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                Setup(g, scale);
                g.Clear(Ink);
                for (int index = 0; index < blocks.Count; index++)
                {
                    var block = blocks[index];
                    float y = block.Top - offset;
                    // Blocks wholly outside the view are skipped; the extra 40 covers a heading's
                    // height.
                    if (y > Ht || y + block.Height + 40 < 0) continue;
                    Write(g, (index + 1).ToString("00"), Muted, 14, 0, y, 32, 28, true);
                    Stroke(g, Gold, 34, y + 13, 49, y + 13, 1.5f);
                    if (block.Caption.Length > 0)
                    {
                        Write(g, block.Caption, Gold, 19, 66, y, Wd - 100, 28, true);
                        y += 32;
                    }
                    if (block.Height > 0)
                        Write(g, block.Body, Rgb(0xCAD4DB), 16, 66, y - 2, Wd - 94, block.Height, false, StringAlignment.Near, false, StringTrimming.EllipsisCharacter, true);
                }
                // The track and thumb are drawn only when there is something to scroll.
                if (Limit > 0)
                {
                    Fill(g, Line, Wd - 6, 0, 3, Ht);
                    Fill(g, Gold, Wd - 7, ThumbY, 5, Thumb);
                }
            }
        }

        /// <summary>
        /// A button whose look is drawn entirely in OnPaint. Kind selects the drawing, and Active
        /// means a selected tab, a checked box, a revealed password or a filled main button,
        /// depending on the kind.
        /// </summary>
        private sealed class Command : Button
        {
            public Cmd Kind;
            /// <summary>
            /// Set by Change on the main button so DrawAction can pick the icon for the stage.
            /// </summary>
            public Stage State;
            /// <summary>
            /// Plain fields: whoever sets them also calls Invalidate or triggers a repaint.
            /// </summary>
            public bool Active;
            private bool hover, held;
            public float Zoom = 1f;

            public Command()
            {
                FlatStyle = FlatStyle.Flat;
                FlatAppearance.BorderSize = 0;
                UseVisualStyleBackColor = false;
                Cursor = Cursors.Hand;
                DoubleBuffered = true;
            }

            protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
            protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }
            protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); held = true; Invalidate(); }
            protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); held = false; Invalidate(); }

            /// <summary>
            /// Draws the button in logical units: background, hover overlay, the kind-specific
            /// face, then a dotted focus cue for keyboard focus.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                Setup(g, Zoom);
                // w and h are the button's logical size, and cx, cy its centre.
                float w = Width / Zoom, h = Height / Zoom, cx = w / 2, cy = h / 2;
                bool hot = Enabled && hover;
                bool action = Kind == Cmd.Primary || Kind == Cmd.Login;
                // Buttons on the dock or the login panel use the panel colour; top-bar buttons use
                // the window's ink colour.
                Color back = Kind == Cmd.Folder || action || Kind == Cmd.Verify || Kind == Cmd.AccountLink || Kind == Cmd.Remember || Kind == Cmd.Reset ? PanelColor : Ink;
                g.Clear(back);
                // Hover gives a faint white overlay, darker while pressed, or a red fill for the
                // close button.
                if (!action && hot) Fill(g, Kind == Cmd.Exit ? Rgb(0xAC4742) : Color.FromArgb(held ? 29 : 12, White), 0, 0, w, h);
                // Label colour priority: disabled grey, then white on hover, then gold when active
                // or for the folder button, otherwise grey.
                Color label = !Enabled ? Rgb(0x76807E) : hot ? White : Active || Kind == Cmd.Folder ? Gold : Grey;
                switch (Kind)
                {
                    case Cmd.Profile:
                        using (var iconPen = new Pen(hot ? Gold : Grey, 1.5f))
                        {
                            g.DrawEllipse(iconPen, 13, cy - 8, 7, 7);
                            g.DrawArc(iconPen, 9, cy + 2, 15, 12, 180, 180);
                        }
                        Write(g, Text, White, 14, 33, 0, w - 42, h, true);
                        break;
                    case Cmd.Remember:
                        using (var pen = new Pen(Enabled ? (Active ? Gold : Grey) : Line, 1.4f)) g.DrawRectangle(pen, 1, cy - 8, 16, 16);
                        if (Active)
                        {
                            Fill(g, Enabled ? Gold : Muted, 1, cy - 8, 16, 16);
                            Stroke(g, Ink, 4, cy, 8, cy + 4, 2);
                            Stroke(g, Ink, 8, cy + 4, 14, cy - 4, 2);
                        }
                        Write(g, Text, hot ? White : Grey, 14, 27, 0, w - 28, h);
                        break;
                    case Cmd.Reset:
                        Write(g, Text, hot ? White : Gold, 14, 0, 0, w - 1, h, false, StringAlignment.Far);
                        break;
                    case Cmd.Eye:
                        using (var pen = new Pen(label, 1.55f))
                        {
                            g.DrawBezier(pen, cx - 10, cy, cx - 4, cy - 9, cx + 4, cy - 9, cx + 10, cy);
                            g.DrawBezier(pen, cx - 10, cy, cx - 4, cy + 9, cx + 4, cy + 9, cx + 10, cy);
                            g.DrawEllipse(pen, cx - 3, cy - 3, 6, 6);
                            if (Active) g.DrawLine(pen, cx - 9, cy + 9, cx + 9, cy - 9);
                        }
                        break;
                    case Cmd.Tab:
                        Write(g, Text, label, 16, 0, 0, w, h, true, StringAlignment.Center);
                        if (Active) Fill(g, Gold, 16, h - 3, w - 32, 3);
                        break;
                    case Cmd.Link:
                    case Cmd.AccountLink:
                        bool strong = Kind == Cmd.AccountLink;
                        if (strong && !hot) label = Gold;
                        Write(g, Text, label, 14, 0, 0, w - 16, h, strong, StringAlignment.Center);
                        // The text is centred in w−16, so its right edge is at (w−16+tw)/2. The
                        // arrow starts 8 units after that, at (w+tw)/2.
                        float right = (w + Measure(g, Text, 14, strong)) / 2;
                        Stroke(g, label, right, cy + 4, right + 8, cy - 4, 1.4f);
                        Stroke(g, label, right + 1, cy - 4, right + 8, cy - 4, 1.4f);
                        Stroke(g, label, right + 8, cy - 4, right + 8, cy + 3, 1.4f);
                        break;
                    case Cmd.Min:
                        Stroke(g, label, cx - 6, cy + 2, cx + 6, cy + 2, 1.6f);
                        break;
                    case Cmd.Exit:
                        Stroke(g, label, cx - 6, cy - 6, cx + 6, cy + 6, 1.6f);
                        Stroke(g, label, cx - 6, cy + 6, cx + 6, cy - 6, 1.6f);
                        break;
                    case Cmd.Folder:
                        Write(g, Text, label, 14, 0, 0, w, h, true, StringAlignment.Center);
                        break;
                    case Cmd.SignOut:
                        Write(g, Text, Enabled && !hot ? Gold : label, 14, 0, 0, w, h, true, StringAlignment.Center);
                        break;
                    case Cmd.Verify:
                        {
                            // The refresh mark is centred 23 units left of where the right-aligned
                            // text begins, so it stays beside the text whatever the label is.
                            float verifyX = w - 13 - Measure(g, Text, 15, true);
                            RefreshMark(g, label, verifyX - 20, cy, 7.5f);
                            Write(g, Text, label, 15, 0, 0, w - 10, h, true, StringAlignment.Far);
                        }
                        break;
                    case Cmd.Primary:
                    case Cmd.Login:
                        DrawAction(g, w, h, hot);
                        break;
                }
                // Keyboard users need a clear location cue without adding extra chrome to pointer users.
                if (Focused && ShowFocusCues)
                {
                    // Filled main buttons get an ink-coloured cue so it stays visible on the gold
                    // fill.
                    using (var focus = new Pen(action && Active ? Ink : Gold)
                    {
                        DashStyle = DashStyle.Dot
                    }) g.DrawRectangle(focus, 8, 6, w - 16, h - 12);
                }
            }

            /// <summary>
            /// Measures with the same typographic format and font family as Write, so measured
            /// widths match the drawn text.
            /// </summary>
            private static float Measure(Graphics g, string text, float size, bool bold)
            {
                using (var font = new Font(UiFont, size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel))
                    return g.MeasureString(text, font, 1000, StringFormat.GenericTypographic).Width;
            }

            /// <summary>
            /// Draws a 307° circular arrow of radius r centred at (x, y), with an arrowhead near
            /// the upper right.
            /// </summary>
            private static void RefreshMark(Graphics g, Color c, float x, float y, float r)
            {
                using (var pen = new Pen(c, 1.8f))
                {
                    g.DrawArc(pen, x - r, y - r, r * 2, r * 2, 25, 307);
                    g.DrawLines(pen, new[] { new PointF(x + r - 5, y - r * .44f), new PointF(x + r, y - r * .44f), new PointF(x + r, y - r * .44f - 5) });
                }
            }

            /// <summary>
            /// Draws the main or sign-in button as a chamfered shape: filled with a gradient when
            /// Active, outlined otherwise, with an uppercase label and a stage icon.
            /// </summary>
            private void DrawAction(Graphics g, float w, float h, bool hot)
            {
                // The outline is cut at the top-left and bottom-right corners by 9 units.
                var shape = new[] { new PointF(1, 10), new PointF(10, 1), new PointF(w - 1, 1), new PointF(w - 1, h - 10), new PointF(w - 10, h - 1), new PointF(1, h - 1) };
                Color top = hot ? Rgb(0xFFEBB9) : Rgb(0xF3D99E), bottom = hot ? Rgb(0xE0B772) : Rgb(0xD1A765);
                if (Active)
                {
                    // Pressing moves the gradient's start colour to the darker end, so the button
                    // looks pushed in.
                    using (var brush = new LinearGradientBrush(new RectangleF(0, 0, w, h), held ? bottom : top, bottom, 65))
                        g.FillPolygon(brush, shape);
                }
                else if (hot) using (var brush = new SolidBrush(Color.FromArgb(17, Gold))) g.FillPolygon(brush, shape);
                using (var pen = new Pen(Active ? Rgb(0xFFE7BB) : (!Enabled ? Line : (hot ? White : Gold)), 1.3f))
                    g.DrawPolygon(pen, shape);

                Color label = Active ? Ink : (Enabled ? Gold : Grey);
                string heading = Text.ToUpperInvariant();
                // The filled state uses larger type than the outlined busy state.
                float textSize = Active ? 21 : 17;
                // The sign-in button never shows an icon, and a disabled outlined button shows
                // none either.
                bool showIcon = Kind != Cmd.Login && (Active || Enabled);
                // Keep the symbol attached to its label instead of stranding it at
                // the far edge of the action's maximum width.
                float x = (w - Measure(g, heading, textSize, true) - (showIcon ? 34 : 0)) / 2 + 8, cy = h / 2 + (held ? 1 : 0);
                if (showIcon)
                {
                    // The stage picks the icon: a play triangle for Ready and Running, a download
                    // arrow for Offered, the refresh mark for Error, pause bars while the pause
                    // label shows, and a cross otherwise.
                    if (State == Stage.Ready || State == Stage.Running)
                    {
                        using (var brush = new SolidBrush(label)) g.FillPolygon(brush, new[] { new PointF(x - 6, cy - 10), new PointF(x + 10, cy), new PointF(x - 6, cy + 10) });
                    }
                    else if (State == Stage.Offered)
                    {
                        Stroke(g, label, x, cy - 10, x, cy + 3, 2.2f);
                        Stroke(g, label, x - 6, cy - 2, x, cy + 4, 2.2f);
                        Stroke(g, label, x + 6, cy - 2, x, cy + 4, 2.2f);
                        Stroke(g, label, x - 9, cy + 9, x + 9, cy + 9, 2.2f);
                    }
                    else if (State == Stage.Error)
                    {
                        RefreshMark(g, label, x, cy, 9);
                    }
                    else if (State == Stage.Installing && Text == "Пауза")
                    {
                        // The pause bars are used only while the label is the pause text; the stop
                        // label falls through to the cross.
                        Fill(g, label, x - 6, cy - 7, 4, 15);
                        Fill(g, label, x + 2, cy - 7, 4, 15);
                    }
                    else
                    {
                        // The cross is the fallback for every other case, including the stop label
                        // during installation.
                        Stroke(g, label, x - 6, cy - 6, x + 6, cy + 6, 2);
                        Stroke(g, label, x - 6, cy + 6, x + 6, cy - 6, 2);
                    }
                }
                // When an icon is shown, the text is centred in the area right of a 34-unit icon
                // column, moving with cy by one unit while pressed.
                Write(g, heading, label, textSize, showIcon ? 34 : 0, cy - h / 2, w - (showIcon ? 34 : 0), h, true, StringAlignment.Center);
            }
        }
    }
}
