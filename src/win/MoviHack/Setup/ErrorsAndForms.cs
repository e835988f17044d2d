/*
 * Defines the setup's two exception types and its two fixed-size dialogs. SetupError carries a
 * code beside its message, and AbortSetup carries an exit code. ProgressForm exposes its status
 * label and bar for callers to update, and blocks user closing until AllowClose is set. DoneForm
 * shows a final message and lets the user choose whether to launch.
 */
using System;
using System.IO.Compression;
using System.Windows.Forms;
using System.Drawing;

// エラー（コードと説明を持つ）
class SetupError : Exception {
    public string Code;
    public SetupError(string code, string message) : base(message) { Code = code; }
    public SetupError(string code, string message, Exception inner) : base(message, inner) { Code = code; }
}

// 中止用（終了コードを持つ）
class AbortSetup : Exception {
    public int ExitCode;
    public AbortSetup(int code) : base("中止") { ExitCode = code; }
}

// 進行中画面（AllowClose が false の間はユーザーが閉じられない）
class ProgressForm : Form {
    public ProgressBar Bar;
    public Label StatusLabel;
    public bool AllowClose;
    public ProgressForm() {
        Text = "Movi×Hack のインストール";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(460, 120);
        Font = new Font("Yu Gothic UI", 9.5f);
        // If the icon cannot be extracted, the failure is swallowed and the form keeps its default
        // icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        StatusLabel = new Label() { Left = 20, Top = 20, Width = 420, Height = 24, Text = "準備しています…" };
        // A range of 0 to 1000 gives per-mille steps, so a value of 500 shows half done.
        Bar = new ProgressBar() { Left = 20, Top = 54, Width = 420, Height = 22, Minimum = 0, Maximum = 1000 };
        Label note = new Label() { Left = 20, Top = 86, Width = 420, Height = 20, ForeColor = Color.DimGray, Text = "そのままお待ちください（数分かかることがあります）" };
        Controls.Add(StatusLabel);
        Controls.Add(Bar);
        Controls.Add(note);
    }
    protected override void OnFormClosing(FormClosingEventArgs e) {
        // Only user-initiated closes are cancelled; other reasons, such as Windows shutdown, pass
        // through. A Close() call from code also reports UserClosing, so AllowClose must be true
        // first.
        if (!AllowClose && e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
        base.OnFormClosing(e);
    }
}

// 完了画面（起動するか選べる）
class DoneForm : Form {
    public CheckBox Launch;
    public DoneForm(string message) {
        Text = "Movi×Hack のインストール";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(500, 230);
        Font = new Font("Yu Gothic UI", 9.5f);
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        Label label = new Label() { Left = 20, Top = 18, Width = 460, Height = 140, Text = message };
        // Checked by default; callers read Launch.Checked after the dialog returns.
        Launch = new CheckBox() { Left = 20, Top = 168, Width = 300, Height = 26, Text = "今すぐ起動する", Checked = true };
        // This DialogResult makes the button close the dialog with OK, and as AcceptButton, Enter
        // does the same.
        Button ok = new Button() { Left = 380, Top = 186, Width = 100, Height = 30, Text = "閉じる", DialogResult = DialogResult.OK };
        AcceptButton = ok;
        Controls.Add(label);
        Controls.Add(Launch);
        Controls.Add(ok);
    }
}
