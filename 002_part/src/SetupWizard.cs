/*
 * A borderless, rounded Windows Forms wizard that either installs the launcher over four steps or,
 * in uninstall mode, shows one removal screen. Render sets the captions and control visibility
 * from step and the uninstall flag, and Advance moves forward. Advance checks the folder at step 1
 * and runs the supplied install delegate on a thread pool thread at step 2 or on the removal
 * screen. While that delegate runs, the operating flag blocks closing and navigation and
 * OperationProgress animates; afterwards Render restores the screen before the step advances or
 * the removal result replaces it. The nested controls draw their own shapes through the shared
 * RoundedPath helper.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class SetupWizard : Form {
  [DllImport("user32.dll")] private static extern bool ReleaseCapture();
  [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam);
  private readonly Panel pathFrame = new Panel();
  private readonly CheckBox launch = new CheckBox { Text = "Открыть лаунчер после завершения установки", Checked = true, AutoSize = true, BackColor = Color.Transparent },
    shortcut = new CheckBox { Text = "Создать ярлык на рабочем столе", AutoSize = true };
  private readonly TextBox folder = new TextBox();
  private readonly Label heading = new Label(), description = new Label();
  private readonly AnimatedButton browse = new AnimatedButton(), next = new AnimatedButton(), back = new AnimatedButton();
  /// <summary>
  /// Called once per successful run with the destination folder and a flag. The flag is the removal
  /// choice in uninstall mode and the shortcut box state otherwise. It runs off the UI thread, so
  /// it must not touch these controls.
  /// </summary>
  private readonly Action<string, bool> install;
  /// <summary>
  /// Install page index: 0 welcome, 1 folder, 2 shortcut, 3 finished. Render indexes its text
  /// arrays with it, so it must stay within 0..3. Uninstall mode never changes it.
  /// </summary>
  private int step;
  internal bool LaunchAfterSetup { get { return launch.Checked; } }
  internal bool RemoveGame { get { return shortcut.Checked; } }
  /// <summary>
  /// operating is true only while the delegate runs and gates closing and Advance. completed is set
  /// only after the delegate returns without throwing.
  /// </summary>
  private bool operating, completed;
  private readonly OperationProgress progress = new OperationProgress { Visible = false, AccessibleName = "Ход операции" };
  private readonly bool uninstall;
  public SetupWizard(string defaultFolder, Action<string, bool> install, bool uninstall = false) {
    this.install = install;
    this.uninstall = uninstall;
    Text = "Установка VALBERIO Project";
    Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
    ClientSize = new Size(640, 452);
    FormBorderStyle = FormBorderStyle.None;
    StartPosition = FormStartPosition.CenterScreen;
    MaximizeBox = MinimizeBox = false;
    AutoScaleMode = AutoScaleMode.None;
    BackColor = Color.FromArgb(23, 21, 19);
    ForeColor = Color.White;
    Font = new Font("Segoe UI", 10f);
    // The image is copied into a new Bitmap so the form's background no longer depends on the
    // stream and image disposed when these using blocks end; that copy is disposed with the form.
    using (var stream = typeof(SetupWizard).Assembly.GetManifestResourceStream("setup-hero.jpg"))
    using (var image = Image.FromStream(stream)) {
      BackgroundImage = new Bitmap(image);
    }
    BackgroundImageLayout = ImageLayout.Stretch;
    Disposed += delegate { BackgroundImage.Dispose(); };
    // Clips the window itself to a rounded rectangle with 16 px corners, since the form has no
    // border.
    Region = RoundedRegion(ClientSize, 16);
    // Only left presses in the top 150 pixels of the client area are acted on; presses lower down
    // reach the form unchanged.
    MouseDown += delegate(object sender, MouseEventArgs args) { if (args.Button == MouseButtons.Left && args.Y < 150) { ReleaseCapture(); SendMessage(Handle, 161, (IntPtr)2, IntPtr.Zero); } };
    var close = new CloseControl();
    // Clicks during an operation are ignored. Otherwise the window closes only when the
    // confirmation dialog returns Yes.
    close.Click += delegate { if (!operating && ConfirmClose()) Close(); };
    Place(close, 594, 7, 36, 30);
    heading.BackColor = description.BackColor = shortcut.BackColor = Color.Transparent;
    heading.Font = new Font("Segoe UI", 17f, FontStyle.Bold);
    Place(heading, 30, 180, 575, 38);
    description.ForeColor = Color.FromArgb(205, 198, 193);
    Place(description, 30, 223, 575, 53);
    // The starting folder is normalised the same way as a browsed one, so the box already ends in
    // the launcher folder name.
    folder.Text = LauncherFolder(defaultFolder);
    folder.BackColor = Color.FromArgb(48, 43, 39);
    folder.ForeColor = Color.White;
    folder.BorderStyle = BorderStyle.None;
    folder.Font = new Font("Segoe UI", 11f);
    Place(pathFrame, 30, 286, 450, 48);
    pathFrame.BackColor = Color.Transparent;
    pathFrame.Controls.Add(folder);
    folder.SetBounds(14, 14, 422, 24);
    // Focus changes repaint the frame so its border switches between the orange focus colour and
    // the dull idle colour.
    folder.GotFocus += delegate { pathFrame.Invalidate(); };
    folder.LostFocus += delegate { pathFrame.Invalidate(); };
    pathFrame.Paint += delegate(object sender, PaintEventArgs args) {
      args.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
      // The path is one pixel smaller than the 450×48 frame so the one-pixel border stroke stays
      // inside the panel.
      using (var path = RoundedPath(new Size(449, 47), 8))
      using (var fill = new SolidBrush(folder.BackColor))
      using (var edge = new Pen(folder.Focused ? Color.FromArgb(255, 150, 62) : Color.FromArgb(106, 91, 78))) {
        args.Graphics.FillPath(fill, path);
        args.Graphics.DrawPath(edge, path);
      }
    };
    // launch, progress and shortcut share the same spot under the description; Render and Advance
    // make sure only one of them is visible at a time.
    Place(launch, 30, 297, 540, 32);
    Place(progress, 30, 297, 580, 7);
    // Cancels every close request while operating, including ones that bypass the close control,
    // such as Alt+F4 or DialogResult changes.
    FormClosing += delegate(object sender, FormClosingEventArgs args) { if (operating) args.Cancel = true; };
    Place(shortcut, 30, 297, 540, 32);
    Style(browse, "Обзор…", 492, 286, false);
    Style(back, "Назад", 366, 378, false);
    Style(next, "Далее", 492, 378, true);
    var copyright = new Label { Text = "© VALBERIO Project", TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(184, 179, 175), BackColor = Color.Transparent };
    Place(copyright, 30, 378, 230, 48);
    AcceptButton = next;
    browse.Click += delegate(object s, EventArgs e) {
      // The dialog opens at the current text, and its result goes through LauncherFolder, so
      // picking "D:\Games" puts "D:\Games\VALBERIO Launcher" in the box.
      using (var dialog = new FolderBrowserDialog { Description = "Выберите папку для лаунчера VALBERIO Project", SelectedPath = folder.Text }) {
        if (dialog.ShowDialog(this) == DialogResult.OK) folder.Text = LauncherFolder(dialog.SelectedPath);
      }
    };
    // In uninstall mode this button carries the "keep game" choice, so it runs removal with
    // removeGame false. On the welcome page it cancels by closing the form; on later pages it goes
    // one step back.
    back.Click += delegate {
      if (uninstall) Advance(false);
      else if (step == 0) Close();
      else { step--; Render(); }
    };
    // In uninstall mode back is visible only when the game folder exists, so next then requests
    // removal of everything; without the game folder it passes false. In install mode the argument
    // is ignored by Advance.
    next.Click += delegate { Advance(uninstall && back.Visible); };
    Render();
  }
  private bool ConfirmClose() {
    // Builds a borderless, slightly transparent rounded modal dialog, disposed when the method
    // returns.
    using (var confirm = new Form()) {
      confirm.Text = "Закрыть установщик?";
      confirm.FormBorderStyle = FormBorderStyle.None;
      confirm.StartPosition = FormStartPosition.CenterParent;
      confirm.ClientSize = new Size(354, 154);
      confirm.ShowInTaskbar = false;
      confirm.AutoScaleMode = AutoScaleMode.None;
      confirm.BackColor = Color.FromArgb(33, 30, 26);
      confirm.ForeColor = Color.White;
      confirm.Font = new Font(Font, FontStyle.Bold);
      confirm.Opacity = .94;
      confirm.Region = RoundedRegion(confirm.ClientSize, 14);
      var message = new Label { Text = "Вы уверены, что хотите закрыть установщик?", Location = new Point(22, 22), Size = new Size(310, 54), TextAlign = ContentAlignment.MiddleCenter };
      var no = new AnimatedButton { Text = "Нет", DialogResult = DialogResult.No, Bounds = new Rectangle(55, 85, 116, 46) };
      var yes = new AnimatedButton { Text = "Да", DialogResult = DialogResult.Yes, Primary = true, Bounds = new Rectangle(183, 85, 116, 46) };
      confirm.Controls.AddRange(new Control[] { message, no, yes });
      // No is the accept button, the cancel button and the first focused control, so Enter and
      // Escape both answer No. Only a click on Yes (or Space on it) returns true.
      confirm.AcceptButton = no;
      confirm.CancelButton = no;
      confirm.ActiveControl = no;
      // The buttons set the dialog's DialogResult in AnimatedButton.OnClick, which ends ShowDialog
      // with that value.
      return confirm.ShowDialog(this) == DialogResult.Yes;
    }
  }
  /// <summary>
  /// Positions the control in form coordinates and adds it to the form, so later Place calls draw
  /// on top of earlier ones when they overlap.
  /// </summary>
  private void Place(Control control, int x, int y, int width, int height) { control.SetBounds(x, y, width, height); Controls.Add(control); }
  private void Style(AnimatedButton button, string label, int x, int y, bool primary) {
    button.Text = label; button.Primary = primary; button.Font = new Font("Segoe UI", 11f, FontStyle.Bold); Place(button, x, y, 118, 48);
  }
  private sealed class OperationProgress : Control {
    /// <summary>
    /// Ticks about every 16 ms only to force a repaint; the bar position comes from the stopwatch,
    /// not from tick counts.
    /// </summary>
    private readonly Timer animation = new Timer { Interval = 16 };
    private readonly Stopwatch elapsed = new Stopwatch();
    public OperationProgress() {
      SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      BackColor = Color.Transparent;
      AccessibleRole = AccessibleRole.ProgressBar;
      animation.Tick += delegate { Invalidate(); };
    }
    /// <summary>
    /// Showing the control restarts the sweep from the left edge; hiding it stops the timer so no
    /// repaints run while idle.
    /// </summary>
    protected override void OnVisibleChanged(EventArgs e) {
      base.OnVisibleChanged(e);
      if (Visible) { elapsed.Restart(); animation.Start(); }
      else { animation.Stop(); elapsed.Reset(); }
    }
    protected override void OnPaint(PaintEventArgs e) {
      // Too small for the 3 px rounded corners to fit, so nothing is drawn.
      if (Width < 8 || Height < 6) return;
      e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
      using (var track = RoundedPath(new Size(Width - 1, Height - 1), 3))
      using (var background = new SolidBrush(Color.FromArgb(51, 43, 37))) {
        e.Graphics.FillPath(background, track);
        int width = Width / 3;
        // One sweep lasts 1300 ms. x runs from −width, fully left of the track, to Width, fully
        // past it. For the 580 px bar, width is 193; at 650 ms phase is 0.5, so x = 0.5 × 773 −
        // 193 = 193.5.
        float phase = (elapsed.ElapsedMilliseconds % 1300L) / 1300f;
        float x = phase * (Width + width) - width;
        using (var bar = RoundedPath(new Size(width, Height - 1), 3))
        using (var fill = new LinearGradientBrush(new Rectangle(0, 0, width, Height),
          Color.FromArgb(232, 115, 39), Color.FromArgb(255, 181, 98), 0f)) {
          // Saving the graphics state lets the clip to the rounded track and the horizontal shift
          // be undone before anything else is drawn.
          GraphicsState state = e.Graphics.Save();
          e.Graphics.SetClip(track, CombineMode.Intersect);
          e.Graphics.TranslateTransform(x, 0f);
          e.Graphics.FillPath(fill, bar);
          e.Graphics.Restore(state);
        }
      }
    }
    protected override void Dispose(bool disposing) {
      if (disposing) animation.Dispose();
      base.Dispose(disposing);
    }
  }
  /// <summary>
  /// Custom-drawn focusable close cross that raises Click from the mouse or from Space and Enter.
  /// </summary>
  private sealed class CloseControl : Control {
    private bool hovered, pressed;
    public CloseControl() {
      SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable |
        ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      BackColor = Color.Transparent; Cursor = Cursors.Hand; AccessibleName = "Закрыть";
      AccessibleRole = AccessibleRole.PushButton; TabStop = true;
      MouseEnter += delegate { hovered = true; Invalidate(); };
      MouseLeave += delegate { hovered = false; Invalidate(); };
      MouseDown += delegate(object s, MouseEventArgs e) { pressed = e.Button == MouseButtons.Left; Invalidate(); };
      MouseUp += delegate(object s, MouseEventArgs e) { pressed = false; Invalidate(); };
      GotFocus += delegate { Invalidate(); };
      LostFocus += delegate { Invalidate(); };
    }
    protected override void OnKeyDown(KeyEventArgs e) {
      base.OnKeyDown(e);
      // Space and Return are handled here and suppressed so the key does not also reach other
      // handlers; they raise the same Click event as a mouse click.
      if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) {
        e.Handled = e.SuppressKeyPress = true;
        OnClick(EventArgs.Empty);
      }
    }
    protected override void OnPaint(PaintEventArgs e) {
      e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
      // The orange highlight and frame appear on hover or on keyboard focus with focus cues shown;
      // a press overrides the colour with the light tint.
      bool focusedEffect = hovered || (Focused && ShowFocusCues);
      Color color = pressed ? Color.FromArgb(255, 197, 147) :
        focusedEffect ? Color.FromArgb(255, 150, 62) : Color.White;
      // The frame is drawn one pixel in from each edge so its stroke is not cut off by the control
      // bounds.
      if (focusedEffect) using (var frame = RoundedPath(new Size(Width - 2, Height - 2), 8))
      using (var pen = new Pen(color)) { e.Graphics.TranslateTransform(1, 1); e.Graphics.DrawPath(pen, frame); e.Graphics.TranslateTransform(-1, -1); }
      using (var pen = new Pen(color, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round }) {
        float center = Width / 2f, middle = Height / 2f;
        // Offsets of 4.24 on both axes make each diagonal stroke about 12 px long, centred in the
        // control.
        e.Graphics.DrawLine(pen, center - 4.24f, middle - 4.24f, center + 4.24f, middle + 4.24f);
        e.Graphics.DrawLine(pen, center + 4.24f, middle - 4.24f, center - 4.24f, middle + 4.24f);
      }
    }
  }
  private sealed class AnimatedButton : Control, IButtonControl {
    public DialogResult DialogResult { get; set; }
    public void NotifyDefault(bool value) { }
    /// <summary>
    /// Used by the form for Enter through AcceptButton and by Space release; it does nothing when
    /// the button is hidden or disabled.
    /// </summary>
    public void PerformClick() { if (CanSelect) OnClick(EventArgs.Empty); }
    protected override void OnClick(EventArgs e) {
      // A non-None DialogResult is copied to the owning form, which ends a modal ShowDialog such
      // as the close confirmation.
      if (DialogResult != DialogResult.None) FindForm().DialogResult = DialogResult;
      base.OnClick(e);
    }
    private readonly Timer animation = new Timer { Interval = 15 };
    private bool hover, pressed;
    /// <summary>
    /// Animation position in the range −1 to 1: −1 fully pressed, 0 idle, 1 fully hovered.
    /// </summary>
    private float level;
    public bool Primary;
    public AnimatedButton() {
      SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable |
        ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      BackColor = Color.Transparent; Cursor = Cursors.Hand; AccessibleRole = AccessibleRole.PushButton; TabStop = true;
      TextChanged += delegate { Invalidate(); };
      animation.Tick += delegate {
        // Each 15 ms tick moves level at most 0.125 toward its target, so idle to full hover takes
        // 8 ticks (about 120 ms). Steps are multiples of 0.125 and targets are whole numbers, so
        // level lands exactly on the target and the timer stops.
        float target = pressed ? -1f : hover ? 1f : 0f;
        level += Math.Max(-.125f, Math.Min(.125f, target - level)); Invalidate();
        if (level == target) animation.Stop();
      };
      MouseEnter += delegate { hover = true; animation.Start(); };
      MouseLeave += delegate { hover = pressed = false; animation.Start(); };
      MouseDown += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) { pressed = true; animation.Start(); } };
      MouseUp += delegate(object s, MouseEventArgs e) { pressed = false; animation.Start(); };
      KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Space) { pressed = true; animation.Start(); } };
      // Space triggers a click only if its press was still active, so a release after focus loss
      // or mouse leave does nothing.
      KeyUp += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Space && pressed) PerformClick(); pressed = false; animation.Start(); };
      LostFocus += delegate { pressed = false; animation.Start(); };
      Disposed += delegate { animation.Dispose(); };
    }
    /// <summary>
    /// Fakes transparency by drawing the slice of the parent's stretched background image that lies
    /// behind the button. With a 1280 px wide image on the 640 px form, a button at Left 492 takes
    /// source x 984 and width 236 for its 118 px.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) {
      // Filled with the parent colour first so the button still has a background when the parent
      // has no image.
      e.Graphics.Clear(Parent.BackColor);
      Image background = Parent.BackgroundImage;
      if (background == null) return;
      Size parent = Parent.ClientSize;
      RectangleF source = new RectangleF(
        (float)(Left * background.Width) / parent.Width,
        (float)(Top * background.Height) / parent.Height,
        (float)(Width * background.Width) / parent.Width,
        (float)(Height * background.Height) / parent.Height);
      e.Graphics.DrawImage(background, ClientRectangle, source, GraphicsUnit.Pixel);
    }
    protected override void OnPaint(PaintEventArgs e) {
      e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
      Color normal = Primary ? Color.FromArgb(255, 150, 62) : Color.FromArgb(53, 48, 43);
      // Pressing blends toward a darker shade and hovering toward a lighter one. Primary at level
      // 0.5 goes from (255,150,62) to (255,159,77), with the fraction cut off.
      Color target = level < 0 ? (Primary ? Color.FromArgb(239, 135, 50) : Color.FromArgb(105, 74, 50)) :
        (Primary ? Color.FromArgb(255, 169, 92) : Color.FromArgb(81, 65, 53));
      float amount = Math.Abs(level);
      Color color = Color.FromArgb((int)(normal.R + (target.R - normal.R) * amount),
        (int)(normal.G + (target.G - normal.G) * amount), (int)(normal.B + (target.B - normal.B) * amount));
      using (var path = RoundedPath(new Size(Width - 1, Height - 1), 7))
      using (var fill = new SolidBrush(color)) {
        e.Graphics.FillPath(fill, path);
        // A focus ring inset 3 px is shown only for keyboard focus cues, in a colour chosen for
        // contrast with the fill.
        if (Focused && ShowFocusCues)
          using (var focus = RoundedPath(new Size(Width - 7, Height - 7), 5)) {
            GraphicsState state = e.Graphics.Save();
            e.Graphics.TranslateTransform(3, 3);
            e.Graphics.DrawPath(Primary ? Pens.SaddleBrown : Pens.Peru, focus);
            e.Graphics.Restore(state);
          }
      }
      TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle,
        Primary ? Color.FromArgb(33, 19, 7) : Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
  }
  /// <summary>
  /// Builds a closed rounded rectangle starting at the origin from four corner arcs of diameter 2 ×
  /// radius, clockwise from the top left; CloseFigure adds the remaining edges. The caller owns and
  /// disposes the path.
  /// </summary>
  private static GraphicsPath RoundedPath(Size size, int radius) {
    int diameter = radius * 2; GraphicsPath path = new GraphicsPath();
    path.AddArc(0, 0, diameter, diameter, 180, 90);
    path.AddArc(size.Width - diameter, 0, diameter, diameter, 270, 90);
    path.AddArc(size.Width - diameter, size.Height - diameter, diameter, diameter, 0, 90);
    path.AddArc(0, size.Height - diameter, diameter, diameter, 90, 90);
    path.CloseFigure();
    return path;
  }
  private static Region RoundedRegion(Size size, int radius) {
    using (GraphicsPath path = RoundedPath(size, radius)) return new Region(path);
  }
  private void Render() {
    // Uninstall mode ignores step and shows one choice screen. Whether the game folder exists
    // decides between two buttons (keep game or remove all) and a single remove-launcher button.
    if (uninstall) {
      Text = "Удаление VALBERIO Project";
      heading.Text = "Удаление VALBERIO Project";
      description.Text = "Мастер удалит лаунчер, его ярлыки и запись в Windows.";
      bool installed = System.IO.Directory.Exists(Distribution.Root());
      pathFrame.Visible = browse.Visible = launch.Visible = false;
      shortcut.Visible = false;
      back.Visible = installed;
      back.Text = "Оставить игру"; back.SetBounds(266, 378, 158, 48);
      next.SetBounds(432, 378, 178, 48);
      next.Text = installed ? "Удалить всё" : "Удалить лаунчер";
      description.Text = installed
        ? "Выберите, удалить только лаунчер или удалить его вместе с игрой и настройками."
        : "Мастер удалит лаунчер, его ярлыки и запись в Windows.";
      // When the game is present Enter selects the keep-game button; the cast lets both branches
      // share the IButtonControl type.
      AcceptButton = installed ? (IButtonControl)back : next;
      return;
    }
    string[] headings = { "Добро пожаловать", "Папка установки", "Ярлыки", "Установка завершена" };
    string[] descriptions = {
      "Мастер установки лаунчера VALBERIO Project. Нажмите «Далее», чтобы продолжить установку для текущего пользователя.",
      "Выберите папку. Мастер добавит к пути каталог VALBERIO Launcher.",
      "Выберите, нужен ли ярлык для запуска с рабочего стола. Ярлык в меню «Пуск» создаётся автоматически.",
      "Лаунчер VALBERIO Project успешно установлен."
    };
    heading.Text = headings[step];
    description.Text = descriptions[step];
    // Each install page shows only its own input: the folder box and browse on step 1, the
    // shortcut box on step 2, the launch box on step 3, and no back button on the last page.
    pathFrame.Visible = browse.Visible = step == 1;
    shortcut.Visible = step == 2;
    launch.Visible = step == 3;
    back.Visible = step != 3;
    back.Text = step == 0 ? "Отмена" : "Назад";
    next.Text = step < 2 ? "Далее" : step == 2 ? "Установить" : "Завершить";
  }
  /// <summary>
  /// Appends "VALBERIO Launcher" to the chosen path unless its last segment already is that name,
  /// ignoring case. For example "D:\Games\" becomes "D:\Games\VALBERIO Launcher", and choosing that
  /// result again leaves it unchanged.
  /// </summary>
  private static string LauncherFolder(string path) {
    // Trimming trailing separators makes GetFileName see the last folder name instead of an empty
    // string. GetFullPath may throw on invalid text, which Advance turns into an error box.
    string chosen = System.IO.Path.GetFullPath(path.Trim()).TrimEnd('\\', '/');
    return string.Equals(System.IO.Path.GetFileName(chosen), "VALBERIO Launcher", StringComparison.OrdinalIgnoreCase)
      ? chosen : chosen + "\\VALBERIO Launcher";
  }
  /// <summary>
  /// async void, so every failure has to be caught inside; the catch below shows it in a message
  /// box and leaves step unchanged, allowing a retry.
  /// </summary>
  private async void Advance(bool removeGame) {
    if (operating) return;
    // After a finished removal or on the last install page, Next ends the wizard with DialogResult
    // OK, which closes the form.
    if (uninstall && completed) { DialogResult = DialogResult.OK; return; }
    if (step == 3) { DialogResult = DialogResult.OK; return; }
    try {
      if (!uninstall && step == 1) {
        // A relative path is rejected before LauncherFolder would resolve it against the current
        // directory.
        if (!System.IO.Path.IsPathRooted(folder.Text.Trim())) throw new ArgumentException("Укажите полный путь к папке.");
        folder.Text = LauncherFolder(folder.Text);
      } else if (uninstall || step == 2) {
        bool deleteGame = uninstall ? removeGame : shortcut.Checked;
        // The folder and flag are captured on the UI thread before Task.Run, because the
        // background call must not read the TextBox.
        string destination = folder.Text;
        operating = true;
        next.Visible = back.Visible = shortcut.Visible = false;
        heading.Text = uninstall ? "Удаление…" : "Установка…";
        description.Text = uninstall ? "Удаляем выбранные файлы." : "Копируем файлы лаунчера.";
        progress.Visible = true;
        // finally runs even when the delegate throws. Render then restores the page for the
        // unchanged step, and the exception skips the step increment and reaches the catch, so a
        // failed run returns to the same screen.
        try { await Task.Run(() => install(destination, deleteGame)); completed = true; }
        finally { operating = false; progress.Visible = false; next.Visible = true; Render(); }
        // Render has just rebuilt the choice screen, so the result text and the Finish button
        // overwrite it. Returning early keeps step unchanged so the next click reaches the
        // completed check.
        if (uninstall) {
          heading.Text = "Удаление завершено";
          description.Text = deleteGame
            ? "Игра и лаунчер полностью удалены с компьютера." : "Лаунчер удалён. Игра сохранена.";
          shortcut.Visible = back.Visible = false;
          next.Text = "Завершить";
          AcceptButton = next;
          return;
        }
      }
      // Step 0 and a validated step 1 advance directly; step 2 advances only after a successful
      // run, which leads to the finished page.
      step++; Render();
    } catch (Exception ex) { MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
  }
}
