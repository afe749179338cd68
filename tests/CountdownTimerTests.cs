/*
 * Drives a real CountdownTimer through its own form: tests click buttons, feed key messages to the
 * focused control and read private fields by reflection. The test thread is the UI thread, so
 * timer ticks run only while Pump or Show calls Application.DoEvents. xUnit builds a new instance
 * for each test, so each test gets a fresh app, and Dispose stops its timer and disposes its form.
 * Colours are checked by exact ARGB equality, against label and button properties or against
 * pixels painted off-screen by BarColumns.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// One test per job in ../shared/JOBS.md, then the rules of the minutes box. Each test drives a real
// CountdownTimer and its form; private fields are reached by reflection.
public class CountdownTimerTests : IDisposable {
    static readonly Color OCEAN_TEAL = Color.FromArgb(30, 158, 142);
    static readonly Color OCEAN_CYAN = Color.FromArgb(0, 212, 170);
    static readonly Color WARN = Color.FromArgb(240, 160, 80);
    static readonly Color SUCCESS = Color.FromArgb(74, 222, 128);
    static readonly Color TEXT = Color.FromArgb(232, 244, 248);
    /// <summary>
    /// Reaches private and public instance members alike, for both fields and protected methods.
    /// </summary>
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    readonly CountdownTimer app = new CountdownTimer();

    /// <summary>
    /// GetField returns null for an unknown name, so a renamed field fails here with
    /// NullReferenceException; the unboxing cast also needs the field's exact type, such as double.
    /// </summary>
    T Get<T>(string name) { return (T)typeof(CountdownTimer).GetField(name, Any).GetValue(app); }
    Form Form { get { return Get<Form>("form"); } }
    Label TimeLabel { get { return Get<Label>("timeLabel"); } }
    string Status { get { return Get<Label>("statusLabel").Text; } }
    double Remaining { get { return Get<double>("remaining"); } }

    /// <summary>
    /// The timer is stopped first so that no tick fires against a disposed form; the form may
    /// already be disposed by the close tests.
    /// </summary>
    public void Dispose() {
        Get<System.Windows.Forms.Timer>("timer").Stop();
        if (!Form.IsDisposed) Form.Dispose();
    }

    /// <summary>
    /// One DoEvents pass lets the shown form create its handles and handle its first messages
    /// before any assertion.
    /// </summary>
    Form Show() {
        Form.Show();
        Application.DoEvents();
        return Form;
    }

    /// <summary>
    /// Returns false if the condition is still false at the deadline; the 5 ms sleep keeps the wait
    /// from spinning the CPU between message passes.
    /// </summary>
    static bool Pump(Func<bool> until, double seconds) {
        var deadline = DateTime.Now.AddSeconds(seconds);
        while (!until()) {
            if (DateTime.Now > deadline) return false;
            Application.DoEvents();
            Thread.Sleep(5);
        }
        return true;
    }

    // A real key press as Mono delivers it: WM_KEYDOWN then WM_KEYUP to the focused control.
    static void Press(Control target, Keys key) {
        var process = typeof(Control).GetMethod("ProcessKeyMessage", Any);
        foreach (int msg in new[] { 0x100, 0x101 }) {
            // A key-down such as Esc can close the form, and reading Handle on a disposed control
            // would throw, so the key-up is skipped.
            if (target.IsDisposed) return;
            process.Invoke(target, new object[] { Message.Create(target.Handle, msg, (IntPtr)key, IntPtr.Zero) });
        }
    }

    /// <summary>
    /// Falls back to the close button when the form reports no active control, so keys still reach
    /// a control of this form.
    /// </summary>
    Control Focused() { return Form.ActiveControl ?? Get<Button>("closeBtn"); }

    void SetMinutes(string text) {
        // The gear is clicked only when the panel is hidden, so a panel left open by a rejected
        // value is reused.
        if (!Get<Panel>("settingsPanel").Visible) Get<Button>("gearBtn").PerformClick();
        Get<TextBox>("minBox").Text = text;
        Get<Button>("okBtn").PerformClick();
    }

    // Paints the bar through its Paint event and returns the colour of each column of its middle row.
    Color[] BarColumns() {
        var bar = Get<Panel>("barPanel");
        using (var bmp = new Bitmap(bar.Width, bar.Height))
        using (var g = Graphics.FromImage(bmp)) {
            // Calling the protected OnPaint with a Graphics over the bitmap makes the bar's Paint
            // handlers draw off-screen.
            typeof(Control).GetMethod("OnPaint", Any)
                .Invoke(bar, new object[] { new PaintEventArgs(g, bar.ClientRectangle) });
            // FromArgb(ToArgb()) gives a plain ARGB colour, so Equals compares it with the
            // constants above by value alone.
            return Enumerable.Range(0, bar.Width).Select(x => Color.FromArgb(bmp.GetPixel(x, bar.Height / 2).ToArgb())).ToArray();
        }
    }

    [Fact]
    public void StartOpensTheReadyWindow() {
        var f = Show();
        Assert.Equal("Harbor Timer", f.Text);
        Assert.Equal(FormBorderStyle.None, f.FormBorderStyle);
        Assert.True(f.TopMost);
        Assert.Equal(new Size(290, 235), f.ClientSize);
        Assert.Equal("05:00", TimeLabel.Text);
        // At full duration every column of the bar is filled.
        Assert.All(BarColumns(), c => Assert.Equal(OCEAN_CYAN, c));
        Assert.Equal("就绪", Status);
        Assert.Equal("RUN", Get<Button>("startBtn").Text);
        Assert.Equal("RESET", Get<Button>("resetBtn").Text);
    }

    [Fact]
    public void RunPauseAndResumeBySpaceAndButton() {
        var f = Show();
        var start = Get<Button>("startBtn");
        var clock = Stopwatch.StartNew();
        Press(Focused(), Keys.Space);
        Assert.False(f.IsDisposed);
        Assert.Equal("倒计时中…", Status);
        Assert.Equal("STOP", start.Text);
        Assert.Equal(WARN, start.BackColor);

        // Waits for at least half a second to be used up before pausing again.
        Assert.True(Pump(() => Remaining < 299.5, 5));
        Press(Focused(), Keys.Space);
        double taken = 300 - Remaining;
        // Remaining follows the wall clock: pausing at 0.8 s elapsed must have used between 0.3
        // and 0.8 s.
        Assert.InRange(taken, clock.Elapsed.TotalSeconds - 0.5, clock.Elapsed.TotalSeconds);
        Assert.Equal("已暂停", Status);
        Assert.Equal("RUN", start.Text);
        Assert.Equal(OCEAN_TEAL, start.BackColor);

        // 1.5 s paused, then the first tick after resuming takes off only about one interval.
        double paused = Remaining;
        var wait = Stopwatch.StartNew();
        Pump(() => wait.Elapsed.TotalSeconds >= 1.5, 2);
        // While paused, ticks do not change Remaining.
        Assert.Equal(paused, Remaining);
        start.PerformClick();
        Assert.Equal("倒计时中…", Status);
        Assert.True(Pump(() => Remaining < paused, 5));
        // The first tick after resuming takes off at most 1 s, not the 1.5 s spent paused.
        Assert.InRange(paused - Remaining, 0, 1);
    }

    [Fact]
    public void CountdownShowsTruncatedTimeBarAndWarning() {
        Show();
        SetMinutes("1");
        Get<Button>("startBtn").PerformClick();
        Assert.True(Pump(() => TimeLabel.Text != "01:00", 5));
        Assert.True(Remaining > 59);
        // Seconds are truncated: 59.7 s left shows 00:59, not 01:00.
        Assert.Equal("00:59", TimeLabel.Text);
        Assert.Equal(TEXT, TimeLabel.ForeColor);
        Get<Button>("startBtn").PerformClick();
        var columns = BarColumns();
        // With 59.5 s left and a 240 px bar, fill is (int)(59.5 / 60 * 240) = 238, so column 237
        // is cyan and column 238 is not.
        int fill = (int)(Remaining / 60 * columns.Length);
        Assert.Equal(OCEAN_CYAN, columns[fill - 1]);
        Assert.NotEqual(OCEAN_CYAN, columns[fill]);

        SetMinutes("120");
        // Durations of 100 minutes or more show three-digit minutes.
        Assert.Equal("120:00", TimeLabel.Text);

        // 10 s or less: orange only while running.
        SetMinutes("0.15");
        // 0.15 minutes is 9 s, inside the warning range, yet the text stays normal while stopped.
        Assert.Equal(TEXT, TimeLabel.ForeColor);
        Get<Button>("startBtn").PerformClick();
        Assert.True(Pump(() => TimeLabel.ForeColor == WARN, 5));
        // While running in the warning range, the bar is drawn in the warning colour.
        Assert.Equal(WARN, BarColumns()[0]);
        Get<Button>("startBtn").PerformClick();
        Assert.Equal(TEXT, TimeLabel.ForeColor);
        Assert.Equal(OCEAN_CYAN, BarColumns()[0]);
    }

    [Fact]
    public void TimeUpShowsZeroFlashesAndRunStartsOver() {
        Show();
        // 0.05 minutes gives a 3 s countdown.
        SetMinutes("0.05");
        var start = Get<Button>("startBtn");
        start.PerformClick();
        Assert.True(Pump(() => Status == "⏰ 时间到！", 10));
        Assert.Equal("00:00", TimeLabel.Text);
        Assert.Equal(SUCCESS, TimeLabel.ForeColor);
        // The green time-up colour turns back to cyan within 3 s.
        Assert.True(Pump(() => TimeLabel.ForeColor == OCEAN_CYAN, 3));
        Assert.Equal("RUN", start.Text);
        Assert.Equal(OCEAN_TEAL, start.BackColor);

        start.PerformClick();
        // RUN after time-up starts again from the full 3 s, not from zero.
        Assert.Equal(3, Remaining);
        Assert.Equal("00:03", TimeLabel.Text);
        Assert.Equal("倒计时中…", Status);
        Assert.Equal("STOP", start.Text);
    }

    [Fact]
    public void ResetByButtonAndKeyRestoresTheDuration() {
        Show();
        SetMinutes("0.5");
        // Both reset paths run in turn, each from a fresh run of the same 30 s duration.
        foreach (Action reset in new Action[] { () => Get<Button>("resetBtn").PerformClick(), () => Press(Focused(), Keys.R) }) {
            Get<Button>("startBtn").PerformClick();
            Assert.True(Pump(() => Remaining < 30, 5));
            reset();
            Assert.Equal(30, Remaining);
            Assert.Equal("00:30", TimeLabel.Text);
            Assert.Equal("就绪", Status);
            Assert.Equal("RUN", Get<Button>("startBtn").Text);
            Assert.False(Get<bool>("running"));
        }
    }

    [Fact]
    public void SettingsRowSetsTheDuration() {
        Show();
        var card = Get<Panel>("timeCard");
        var buttons = Get<Panel>("btnRow");
        int cardTop = card.Top, buttonsTop = buttons.Top;
        Get<Button>("gearBtn").PerformClick();
        Assert.True(Get<Panel>("settingsPanel").Visible);
        // Showing the settings row pushes the time card and button row down by 20 px.
        Assert.Equal(cardTop + 20, card.Top);
        Assert.Equal(buttonsTop + 20, buttons.Top);

        Get<TextBox>("minBox").Text = "1.5";
        Get<Button>("okBtn").PerformClick();
        // 1.5 minutes is stored as 90 seconds.
        Assert.Equal(90, Get<double>("total"));
        Assert.Equal("01:30", TimeLabel.Text);
        Assert.False(Get<Panel>("settingsPanel").Visible);
        // Closing the row moves the card back to where it was.
        Assert.Equal(cardTop, card.Top);
    }

    [Fact]
    public void MinutesBoxRaisesToOneSecondAndIgnoresBadInput() {
        Show();
        // 0.01 minutes is 0.6 s and is raised to 1 s.
        SetMinutes("0.01");
        Assert.Equal(1, Get<double>("total"));
        Assert.Equal("00:01", TimeLabel.Text);
        // Text, zero and negative values are rejected: total keeps 1 and the panel stays open.
        foreach (var text in new[] { "abc", "0", "-2" }) {
            SetMinutes(text);
            Assert.Equal(1, Get<double>("total"));
            Assert.True(Get<Panel>("settingsPanel").Visible);
        }
    }

    [Fact]
    public void LeftDragOnTheTitleBarMovesTheWindow() {
        var f = Show();
        var bar = Get<Panel>("titleBar");
        // The event coordinates are always (5, 5), so any movement has to come from
        // Cursor.Position.
        Action<string, MouseButtons> raise = (name, button) => typeof(Control).GetMethod(name, Any)
            .Invoke(bar, new object[] { new MouseEventArgs(button, 1, 5, 5, 0) });
        var origin = f.Location;

        Cursor.Position = new Point(100, 100);
        raise("OnMouseDown", MouseButtons.Right);
        Cursor.Position = new Point(160, 140);
        raise("OnMouseMove", MouseButtons.Right);
        raise("OnMouseUp", MouseButtons.Right);
        // A right-button drag leaves the window where it was.
        Assert.Equal(origin, f.Location);

        Cursor.Position = new Point(100, 100);
        raise("OnMouseDown", MouseButtons.Left);
        Cursor.Position = new Point(130, 145);
        raise("OnMouseMove", MouseButtons.Left);
        raise("OnMouseUp", MouseButtons.Left);
        // The cursor moved from (100, 100) to (130, 145), so the window moves by (30, 45).
        Assert.Equal(new Point(origin.X + 30, origin.Y + 45), f.Location);
    }

    [Fact]
    public void CloseButtonAndEscEndTheProgram() {
        Show();
        Get<Button>("closeBtn").PerformClick();
        // The close button disposes the form.
        Assert.True(Form.IsDisposed);

        // Esc on the window that Main runs: Main returns.
        var main = new Thread(CountdownTimer.Main);
        // Windows Forms needs a single-threaded apartment on the thread that runs Main.
        main.SetApartmentState(ApartmentState.STA);
        main.Start();
        Form shown = null;
        // The form Main shows is found by its title among the open forms, for up to 10 s.
        Assert.True(Pump(() => (shown = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text == "Harbor Timer")) != null, 10));
        // The key is sent through Invoke because the form's controls belong to Main's thread.
        shown.Invoke((Action)(() => Press(shown.ActiveControl ?? shown, Keys.Escape)));
        // Main returning within 10 s shows that Esc ended its message loop.
        Assert.True(main.Join(10000));
    }
}
