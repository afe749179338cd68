/*
 * A borderless, always-on-top countdown window built with Windows Forms that starts at five
 * minutes. The constructor builds the controls, then wires hover colors, dragging, keyboard
 * shortcuts and a 100 ms UI timer, and finally draws the first time and progress bar. The running,
 * paused and done flags, together with remaining and total seconds, form the state that Toggle,
 * Reset, SetCustom and Timer_Tick change. Each of those then refreshes the label, bar, status text
 * and start button together. Elapsed time comes from wall-clock differences between ticks, not
 * from counting ticks.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

public class CountdownTimer {
    /// <summary>
    /// Shared palette for controls and painting; SUCCESS marks the finished state and WARN marks
    /// the last ten seconds while running.
    /// </summary>
    static readonly Color OCEAN_DEEP = Color.FromArgb(6, 14, 43);
    static readonly Color OCEAN_TEAL = Color.FromArgb(30, 158, 142);
    static readonly Color OCEAN_CYAN = Color.FromArgb(0, 212, 170);
    static readonly Color WARN = Color.FromArgb(240, 160, 80);
    static readonly Color SUCCESS = Color.FromArgb(74, 222, 128);
    static readonly Color SURFACE = Color.FromArgb(15, 22, 53);
    static readonly Color SURFACE_LIGHT = Color.FromArgb(21, 29, 66);
    static readonly Color TEXT = Color.FromArgb(232, 244, 248);
    static readonly Color TEXT_DIM = Color.FromArgb(122, 158, 170);
    static readonly Color AUTHOR_COLOR = Color.FromArgb(0, 229, 255);
    static readonly Color TITLE_BG = Color.FromArgb(10, 20, 48);
    static readonly Color TITLE_FG = Color.FromArgb(85, 102, 136);

    /// <summary>
    /// Layout sizes in pixels: the fixed client area, the title bar and settings strip heights, and
    /// the outer padding.
    /// </summary>
    const int W = 290, H = 235;
    const int TITLE_H = 30;
    const int SETTINGS_H = 26;
    const int PAD = 8;

    bool running, paused, done;
    /// <summary>
    /// Both values are seconds; remaining drops by fractional seconds each tick, and total is what
    /// Reset and a finished restart go back to. The 300 matches the initial "05:00" text and the
    /// "5" in the minutes box.
    /// </summary>
    double remaining = 300, total = 300;
    /// <summary>
    /// Set whenever the timer starts, so the first tick subtracts only the time since starting and
    /// not any time spent paused.
    /// </summary>
    DateTime lastTick;
    System.Windows.Forms.Timer timer;

    Form form;
    Panel titleBar, settingsPanel, timeCard, barPanel, btnRow, botRow;
    Label timeLabel, statusLabel, authorLabel;
    Button startBtn, resetBtn, gearBtn, closeBtn, okBtn;
    TextBox minBox;
    int barPanelW;

    /// <summary>
    /// Windows Forms needs the UI thread to run in a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Run shows the form and pumps messages until the form closes, which ends the program.
        Application.Run(new CountdownTimer().form);
    }

    /// <summary>
    /// BuildUI must run first because every later step uses the controls it creates; InitTimer must
    /// run before any Toggle or Reset touches the timer.
    /// </summary>
    public CountdownTimer() {
        BuildUI();
        ApplyHoverColors();
        AttachDrag();
        AttachKeys();
        InitTimer();
        ShowTime();
        ShowBar();
    }

    void BuildUI() {
        form = new Form();
        form.Text = "Harbor Timer";
        form.ClientSize = new Size(W, H);
        // With no border there is no system caption, so the custom title bar, close button and
        // drag handler take its place.
        form.FormBorderStyle = FormBorderStyle.None;
        form.TopMost = true;
        form.StartPosition = FormStartPosition.CenterScreen;
        form.BackColor = OCEAN_DEEP;
        form.ShowInTaskbar = true;
        form.Paint += Form_Paint;

        // 标题栏
        titleBar = new Panel();
        titleBar.Bounds = new Rectangle(0, 0, W, TITLE_H);
        titleBar.BackColor = TITLE_BG;

        var titleLabel = new Label();
        titleLabel.Text = "⏱ 倒计时";
        titleLabel.Font = new Font("Microsoft YaHei UI", 7);
        titleLabel.ForeColor = TITLE_FG;
        titleLabel.Location = new Point(10, 8);
        titleLabel.AutoSize = true;
        titleBar.Controls.Add(titleLabel);

        closeBtn = MakeFlatBtn("✕", new Point(W - 22, 7), 16, 16, 7);
        closeBtn.Click += CloseBtn_Click;
        titleBar.Controls.Add(closeBtn);

        // 设置面板
        settingsPanel = new Panel();
        settingsPanel.Bounds = new Rectangle(0, TITLE_H, W, SETTINGS_H);
        settingsPanel.BackColor = Color.FromArgb(8, 18, 36);
        // Hidden at start; ToggleSettings shows it and pushes the panels below it down.
        settingsPanel.Visible = false;

        var minLabel = new Label();
        minLabel.Text = "分";
        minLabel.Font = new Font("Microsoft YaHei UI", 8, FontStyle.Bold);
        minLabel.ForeColor = TEXT;
        minLabel.Location = new Point(14, 4);
        minLabel.AutoSize = true;
        settingsPanel.Controls.Add(minLabel);

        minBox = new TextBox();
        minBox.Bounds = new Rectangle(38, 3, 46, 18);
        minBox.Font = new Font("Segoe UI", 9, FontStyle.Bold);
        minBox.Text = "5";
        minBox.TextAlign = HorizontalAlignment.Center;
        minBox.BackColor = SURFACE;
        minBox.ForeColor = TEXT;
        minBox.BorderStyle = BorderStyle.FixedSingle;
        settingsPanel.Controls.Add(minBox);

        okBtn = MakeTextBtn("✓", OCEAN_TEAL, Color.White, new Rectangle(90, 2, 28, 20), 9);
        okBtn.Click += OkBtn_Click;
        settingsPanel.Controls.Add(okBtn);

        // 时间卡片
        int contentY = TITLE_H + PAD + 2;
        timeCard = new Panel();
        // The card is 290 - 16 = 274 wide; the label fills y 4 to 62 and the bar sits below at y
        // 70.
        timeCard.Bounds = new Rectangle(PAD, contentY, W - PAD*2, 82);
        timeCard.BackColor = SURFACE;
        timeCard.Paint += TimeCard_Paint;

        timeLabel = new Label();
        timeLabel.Text = "05:00";
        timeLabel.Font = new Font("Segoe UI", 36, FontStyle.Bold);
        timeLabel.ForeColor = TEXT;
        timeLabel.BackColor = SURFACE;
        timeLabel.TextAlign = ContentAlignment.MiddleCenter;
        timeLabel.AutoSize = false;
        timeLabel.Bounds = new Rectangle(0, 4, timeCard.Width, 58);
        timeCard.Controls.Add(timeLabel);

        barPanel = new Panel();
        barPanel.Bounds = new Rectangle(12, 70, timeCard.Width - 24, 4);
        barPanel.BackColor = SURFACE;
        barPanel.Paint += BarPanel_Paint;
        timeCard.Controls.Add(barPanel);

        // 按钮行
        int btnY = timeCard.Bottom + 10;
        btnRow = new Panel();
        btnRow.Bounds = new Rectangle(PAD + 2, btnY, W - PAD*2 - 4, 36);
        btnRow.BackColor = OCEAN_DEEP;

        // The row is 270 wide, so hw = (270 - 3) / 2 = 133: two 133 px buttons with a 3 px gap.
        int hw = (btnRow.Width - 3) / 2;
        startBtn = MakeTextBtn("RUN", OCEAN_TEAL, Color.White, new Rectangle(0, 6, hw, 24), 11);
        resetBtn = MakeTextBtn("RESET", SURFACE, Color.White, new Rectangle(hw + 3, 6, hw, 24), 11);
        startBtn.Click += StartBtn_Click;
        resetBtn.Click += ResetBtn_Click;
        btnRow.Controls.Add(startBtn);
        btnRow.Controls.Add(resetBtn);

        // 底部行
        int botY = btnRow.Bottom + 10;
        botRow = new Panel();
        botRow.Bounds = new Rectangle(PAD + 2, botY, W - PAD*2 - 4, 34);
        botRow.BackColor = OCEAN_DEEP;

        statusLabel = new Label();
        statusLabel.Text = "就绪";
        statusLabel.Font = new Font("Microsoft YaHei UI", 8);
        statusLabel.ForeColor = TEXT_DIM;
        statusLabel.Location = new Point(0, 10);
        statusLabel.AutoSize = true;
        botRow.Controls.Add(statusLabel);

        gearBtn = MakeFlatBtn("⚙", new Point(botRow.Width - 24, 7), 20, 20, 10);
        gearBtn.BackColor = OCEAN_DEEP;
        gearBtn.ForeColor = AUTHOR_COLOR;
        gearBtn.Click += GearBtn_Click;
        botRow.Controls.Add(gearBtn);
        // Keeps the gear drawn above the label placed just to its left.
        gearBtn.BringToFront();

        authorLabel = new Label();
        authorLabel.Text = "Kestrel 🔥";
        authorLabel.Font = new Font("Microsoft YaHei UI", 10, FontStyle.Bold);
        authorLabel.ForeColor = AUTHOR_COLOR;
        authorLabel.TextAlign = ContentAlignment.MiddleRight;
        authorLabel.AutoSize = true;
        // PreferredWidth is measured from the text and font, so the label's right edge lands 6 px
        // left of the gear.
        authorLabel.Location = new Point(gearBtn.Left - authorLabel.PreferredWidth - 6, 9);
        botRow.Controls.Add(authorLabel);

        form.Controls.Add(titleBar);
        form.Controls.Add(settingsPanel);
        form.Controls.Add(timeCard);
        form.Controls.Add(btnRow);
        form.Controls.Add(botRow);
    }

    /// <summary>
    /// Borderless flat button in title bar colors; callers override the colors where needed, as the
    /// gear does.
    /// </summary>
    static Button MakeFlatBtn(string txt, Point loc, int w, int h, float fs) {
        return new Button {
            Text = txt, Location = loc, Size = new Size(w, h),
            Font = new Font("Segoe UI", fs),
            FlatStyle = FlatStyle.Flat, BackColor = TITLE_BG, ForeColor = TITLE_FG,
            FlatAppearance = { BorderSize = 0 },
            TextAlign = ContentAlignment.MiddleCenter,
            UseVisualStyleBackColor = false,
            Cursor = Cursors.Hand
        };
    }

    static Button MakeTextBtn(string txt, Color bg, Color fg, Rectangle bounds, float fs) {
        return new Button {
            Text = txt, Bounds = bounds,
            FlatStyle = FlatStyle.Flat,
            BackColor = bg, ForeColor = fg,
            Font = new Font("Segoe UI", fs, FontStyle.Bold),
            FlatAppearance = { BorderSize = 0 },
            TextAlign = ContentAlignment.MiddleCenter,
            UseVisualStyleBackColor = false,
            Cursor = Cursors.Hand
        };
    }

    /// <summary>
    /// Runs after BuildUI because it needs the buttons to exist; flat buttons use these colors
    /// under the mouse.
    /// </summary>
    void ApplyHoverColors() {
        startBtn.FlatAppearance.MouseOverBackColor = Color.FromArgb(42, 154, 128);
        resetBtn.FlatAppearance.MouseOverBackColor = Color.FromArgb(30, 40, 70);
        gearBtn.FlatAppearance.MouseOverBackColor = Color.FromArgb(30, 40, 70);
        closeBtn.FlatAppearance.MouseOverBackColor = Color.FromArgb(192, 57, 43);
        okBtn.FlatAppearance.MouseOverBackColor = Color.FromArgb(42, 154, 128);
    }

    void Form_Paint(object sender, PaintEventArgs e) {
        using (var brush = new SolidBrush(OCEAN_DEEP)) {
            // Fills the whole fixed client area with the background color.
            e.Graphics.FillRectangle(brush, 0, 0, W, H);
        }
    }

    void TimeCard_Paint(object sender, PaintEventArgs e) {
        // 绘制时间卡片的边框
        using (var pen = new Pen(Color.FromArgb(26, 42, 85), 1)) {
            // Width - 1 and Height - 1 keep the 1 px right and bottom edges inside the card.
            e.Graphics.DrawRectangle(pen, 0, 0, timeCard.Width - 1, timeCard.Height - 1);
        }
    }

    void BarPanel_Paint(object sender, PaintEventArgs e) {
        // Painting happens only here, after ShowBar invalidates the panel.
        barPanelW = barPanel.Width;
        DrawBar(e.Graphics);
    }

    // ---- 拖拽 ----
    bool dragging;
    /// <summary>
    /// Drag state lives on the outer object and is written by DragHandler: the cursor's screen
    /// position at the press and the form's position then.
    /// </summary>
    int dragX, dragY, origX, origY;

    /// <summary>
    /// One handler is shared by four controls. It uses screen coordinates from Cursor.Position, so
    /// the result does not depend on which control gets the events.
    /// </summary>
    void AttachDrag() {
        var drag = new DragHandler(this);
        titleBar.MouseDown += drag.MouseDown;
        titleBar.MouseMove += drag.MouseMove;
        titleBar.MouseUp += drag.MouseUp;
        timeCard.MouseDown += drag.MouseDown;
        timeCard.MouseMove += drag.MouseMove;
        timeCard.MouseUp += drag.MouseUp;
        timeLabel.MouseDown += drag.MouseDown;
        timeLabel.MouseMove += drag.MouseMove;
        timeLabel.MouseUp += drag.MouseUp;
        barPanel.MouseDown += drag.MouseDown;
        barPanel.MouseMove += drag.MouseMove;
        barPanel.MouseUp += drag.MouseUp;
    }

    void AttachKeys() {
        // KeyPreview lets the form see Space, R and Esc before the focused control does. Setting
        // Handled on the key-down and the key-up keeps Space from also clicking a focused button.
        form.KeyPreview = true;
        form.KeyDown += Form_KeyDown;
        form.KeyUp += Form_KeyUp;
    }

    void Form_KeyDown(object sender, KeyEventArgs e) {
        // Space toggles run and pause, R resets, and Escape closes the window.
        if (e.KeyCode == Keys.Space)  { Toggle(); e.Handled = true; return; }
        if (e.KeyCode == Keys.R)      { Reset(); e.Handled = true; return; }
        if (e.KeyCode == Keys.Escape) { form.Close(); }
    }

    void Form_KeyUp(object sender, KeyEventArgs e) {
        if (e.KeyCode == Keys.Space) e.Handled = true;
    }

    void InitTimer() {
        timer = new System.Windows.Forms.Timer();
        // The interval only sets how often the display refreshes; accuracy comes from the DateTime
        // difference in Timer_Tick.
        timer.Interval = 100;
        timer.Tick += Timer_Tick;
    }

    void Timer_Tick(object sender, EventArgs e) {
        // Subtracts real elapsed time, e.g. 0.103 s moves 300 to 299.897, which FmtTime already
        // shows as 04:59.
        remaining -= (DateTime.Now - lastTick).TotalSeconds;
        lastTick = DateTime.Now;
        if (remaining <= 0) {
            // Clamps at zero so the label and bar never show negative time, then stops and
            // switches to the finished state.
            remaining = 0; running = false; done = true;
            timer.Stop();
            ShowTime(); ShowBar();
            UpdateStatus("⏰ 时间到！", SUCCESS);
            startBtn.Text = "RUN"; startBtn.BackColor = OCEAN_TEAL;
            Flash();
            return;
        }
        ShowTime(); ShowBar();
    }

    string FmtTime(double s) {
        // The cast truncates: 299.9 becomes 299, giving m = 4 and sec = 59, shown as "04:59". D2
        // pads to at least two digits, so 6000 s shows as "100:00".
        int m = (int)s / 60, sec = (int)s % 60;
        return $"{m:D2}:{sec:D2}";
    }

    void ShowTime() {
        timeLabel.Text = FmtTime(remaining);
        // Done wins and shows green; otherwise WARN shows only while running with 10 s or less, so
        // a paused timer keeps the normal color.
        timeLabel.ForeColor = done ? SUCCESS : (running && remaining <= 10 ? WARN : TEXT);
    }

    void ShowBar() {
        // Invalidate only schedules a repaint; DrawBar does the drawing from BarPanel_Paint.
        barPanel.Invalidate();
    }

    void DrawBar(Graphics g) {
        int w = barPanel.Width, h = barPanel.Height;
        if (w < 4) return;
        // The fraction left is clamped at 0; e.g. 150 of 300 s gives 0.5, so on the 250 px bar fw
        // = 125.
        double pct = total > 0 ? Math.Max(remaining / total, 0) : 0;
        Color c = done ? SUCCESS : (running && remaining <= 10 ? WARN : OCEAN_CYAN);
        using (var back = new SolidBrush(SURFACE_LIGHT)) {
            g.FillRectangle(back, 0, 0, w, h);
        }
        int fw = Math.Max((int)(pct * w), 0);
        // Skips the fill when nothing is left, leaving only the background track.
        if (fw > 0) {
            using (var fill = new SolidBrush(c)) {
                g.FillRectangle(fill, 0, 0, fw, h);
            }
        }
    }

    void UpdateStatus(string text, Color color) {
        statusLabel.Text = text;
        statusLabel.ForeColor = color;
    }

    void GearBtn_Click(object sender, EventArgs e) { ToggleSettings(); }
    void CloseBtn_Click(object sender, EventArgs e) { form.Close(); }
    void OkBtn_Click(object sender, EventArgs e) { SetCustom(); }
    void StartBtn_Click(object sender, EventArgs e) { Toggle(); }
    void ResetBtn_Click(object sender, EventArgs e) { Reset(); }

    void ToggleSettings() {
        settingsPanel.Visible = !settingsPanel.Visible;
        gearBtn.ForeColor = settingsPanel.Visible ? AUTHOR_COLOR : TEXT_DIM;
        if (settingsPanel.Visible) minBox.Focus();
        // When the panel shows, the card moves to 30 + 26 + 4 = 60, the buttons to 152 and the
        // bottom row to 198, ending at 232; otherwise the card goes back to 40.
        int cardY = settingsPanel.Visible ? settingsPanel.Bottom + 4 : TITLE_H + PAD + 2;
        timeCard.Top = cardY;
        btnRow.Top = timeCard.Bottom + 10;
        botRow.Top = btnRow.Bottom + 10;
    }

    void SetCustom() {
        double v;
        // Text that does not parse, zero or a negative number is ignored and leaves the panel
        // open.
        if (double.TryParse(minBox.Text, out v) && v > 0) {
            // Minutes become whole seconds with at least one: 1.5 gives 90, and 0.005 gives 0.3,
            // which truncates to 0 and is raised to 1.
            int secs = Math.Max((int)(v*60), 1);
            remaining = total = secs;
            running = paused = done = false;
            timer.Stop(); ShowTime(); ShowBar();
            UpdateStatus("就绪", TEXT_DIM);
            startBtn.Text = "RUN"; startBtn.BackColor = OCEAN_TEAL;
            if (settingsPanel.Visible) ToggleSettings();
        }
    }

    /// <summary>
    /// Three cases: finished restarts from total, running pauses, and anything else starts or
    /// resumes from the current remaining.
    /// </summary>
    void Toggle() {
        if (done) {
            done = false; remaining = total; ShowTime(); ShowBar();
            // Resetting lastTick here and in the resume branch keeps paused time from being
            // subtracted on the next tick.
            running = true; lastTick = DateTime.Now;
            timer.Start();
            UpdateStatus("倒计时中…", OCEAN_CYAN);
            startBtn.Text = "STOP"; startBtn.BackColor = WARN;
        } else if (running) {
            running = false; paused = true;
            timer.Stop(); ShowTime(); ShowBar();
            UpdateStatus("已暂停", WARN);
            startBtn.Text = "RUN"; startBtn.BackColor = OCEAN_TEAL;
        } else {
            running = true; paused = false;
            lastTick = DateTime.Now;
            timer.Start();
            UpdateStatus("倒计时中…", OCEAN_CYAN);
            startBtn.Text = "STOP"; startBtn.BackColor = WARN;
        }
    }

    /// <summary>
    /// Keeps total, so the timer returns to the last chosen length.
    /// </summary>
    void Reset() {
        running = paused = done = false;
        timer.Stop(); remaining = total; ShowTime(); ShowBar();
        UpdateStatus("就绪", TEXT_DIM);
        startBtn.Text = "RUN"; startBtn.BackColor = OCEAN_TEAL;
    }

    /// <summary>
    /// A separate 350 ms timer alternates the label color six times, ending on cyan, then stops and
    /// disposes itself. It also stops at its next tick if Reset, Toggle or SetCustom has cleared
    /// done.
    /// </summary>
    void Flash() {
        var ft = new System.Windows.Forms.Timer();
        ft.Interval = 350;
        int count = 0;
        ft.Tick += delegate {
            if (!done || count >= 6) { ft.Stop(); ft.Dispose(); return; }
            timeLabel.ForeColor = (count % 2 == 0) ? SUCCESS : OCEAN_CYAN;
            count++;
        };
        ft.Start();
    }

    // 拖拽处理
    class DragHandler
    {
        /// <summary>
        /// As a nested class, it can set the outer object's private drag fields and reach its form.
        /// </summary>
        CountdownTimer app;
        public DragHandler(CountdownTimer a) { app = a; }
        public void MouseDown(object sender, MouseEventArgs e) {
            // Only the left button starts a drag.
            if (e.Button != MouseButtons.Left) return;
            app.dragging = true;
            app.dragX = Cursor.Position.X;
            app.dragY = Cursor.Position.Y;
            app.origX = app.form.Left;
            app.origY = app.form.Top;
        }
        public void MouseMove(object sender, MouseEventArgs e) {
            if (!app.dragging) return;
            // New position is the start position plus the cursor's move, e.g. pressing at (500,
            // 300) with the form at (100, 100), then moving to (520, 310), puts the form at (120,
            // 110).
            app.form.Left = app.origX + Cursor.Position.X - app.dragX;
            app.form.Top  = app.origY + Cursor.Position.Y - app.dragY;
        }
        public void MouseUp(object sender, MouseEventArgs e) { app.dragging = false; }
    }
}
