/*
 * The main window: a borderless, right-to-left dark window with its own title bar, showing the
 * game's name and version, its folder and its state. On start it finds the folder and checks it
 * off the UI thread. The folder can be picked by hand or looked for with a deep scan of the
 * drives, and Install and Restore run on a background thread that feeds the progress bar. Every
 * job ends by checking the folder again, so the state and the buttons always follow the files.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace ArabicPatcher
{
    public class MainForm : Form
    {
        // نص كل حالة بترتيب GameState
        internal static readonly string[] StateText = {
            "لم نجد مجلد اللعبة. اختر المجلد بنفسك أو ابحث عنه في الأقراص.",
            "هذه النسخة من متجر مايكروسوفت محمية ولا تسمح بتعديل ملفاتها.",
            "ملفات اللعبة لا تطابق هذا التعريب، ربما بسبب تحديث للعبة.",
            "اللعبة أصلية وجاهزة للتعريب.",
            "التعريب مثبّت.",
            "يوجد تعريب قديم، ثبّت التعريب لتحديثه.",
            "بعض الملفات معرّبة وبعضها أصلي، ثبّت التعريب لإكماله.",
        };

        private readonly GameConfig cfg;
        private readonly PatchEngine engine;
        private readonly TextLine folder, state, step;
        private readonly ProgressBar bar;
        private readonly FlatButton install, restore, pick, scan, help;
        private GameState current = GameState.NotFound;
        private bool restorable, busy, scanning;
        private volatile bool cancelScan;
        private Point dragFrom;

        public MainForm(GameConfig c)
        {
            cfg = c;
            engine = new PatchEngine(c);
            float S = Theme.Scale;
            Func<int, int> P = v => (int)(v * S);
            Text = "تعريب " + cfg.Name;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            RightToLeft = RightToLeft.Yes;
            BackColor = Theme.Bg;
            AutoScaleMode = AutoScaleMode.None;

            int w = P(560), pad = P(24), cw = w - pad * 2;
            int y = P(8);
            var close = new TitleButton { IsClose = true, Bounds = new Rectangle(P(8), y, P(36), P(36)) };
            close.Click += (s, e) => Close();
            var min = new TitleButton { Bounds = new Rectangle(P(48), y, P(36), P(36)) };
            min.Click += (s, e) => WindowState = FormWindowState.Minimized;
            var title = new TextLine { Text = Text, Font = Theme.F(9.5f, false), Color = Theme.Muted, BackColor = Theme.Bg,
                Flags = TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine,
                Bounds = new Rectangle(P(92), y, w - P(92) - pad, P(36)) };
            Controls.AddRange(new Control[] { close, min, title });
            y += P(52);

            Func<string, Font, Color, int, TextLine> line = (text, font, col, h) =>
            {
                var t = new TextLine { Text = text, Font = font, Color = col, BackColor = Theme.Bg,
                    Flags = TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding,
                    Bounds = new Rectangle(pad, y, cw, P(h)) };
                Controls.Add(t);
                y += P(h);
                return t;
            };
            line(cfg.Name, Theme.F(18f, true), Theme.Text, 40);
            line("الإصدار " + cfg.Version, Theme.F(10f, false), Theme.Muted, 30);
            y += P(8);
            line("مجلد اللعبة:", Theme.F(10f, false), Theme.Muted, 24);
            folder = line("", Theme.F(10f, false), Theme.Text, 28);
            folder.Flags |= TextFormatFlags.PathEllipsis;
            y += P(10);
            state = line("", Theme.F(12f, true), Theme.Text, 34);
            y += P(10);
            step = line("", Theme.F(9.5f, false), Theme.Muted, 24);
            bar = new ProgressBar { Maximum = 1000, Bounds = new Rectangle(pad, y, cw, P(8)) };
            Controls.Add(bar);
            y += P(28);

            Func<string, bool, int, FlatButton> button = (text, primary, x) =>
            {
                var b = new FlatButton { Text = text, Primary = primary, Font = Theme.F(11f, primary), BackColor = Theme.Bg,
                    Bounds = new Rectangle(x, y, P(160), P(42)) };
                Controls.Add(b);
                return b;
            };
            install = button("تثبيت التعريب", true, w - pad - P(160));
            restore = button("إرجاع الأصل", false, w - pad - P(330));
            y += P(54);
            pick = button("اختيار المجلد", false, w - pad - P(160));
            scan = button("بحث في الأقراص", false, w - pad - P(330));
            help = button("فحص الملفات", false, w - pad - P(500));
            ClientSize = new Size(w, y + P(42) + P(24));

            install.Click += (s, e) => Patch(true);
            restore.Click += (s, e) => Patch(false);
            pick.Click += (s, e) => PickFolder();
            scan.Click += (s, e) => DeepScan();
            help.Click += (s, e) => LauncherHelp.Show(this, engine.GameDir);

            // بلا إطار من النظام: السحب من أي مكان فارغ في النافذة أو من العنوان
            foreach (Control d in new Control[] { this, title })
            {
                d.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) dragFrom = e.Location; };
                d.MouseMove += (s, e) =>
                {
                    if (e.Button == MouseButtons.Left) Location = new Point(Location.X + e.X - dragFrom.X, Location.Y + e.Y - dragFrom.Y);
                };
            }
            ShowState();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Recheck(true);
        }

        private DialogResult Say(string msg, MessageBoxButtons b = MessageBoxButtons.OK, MessageBoxIcon i = MessageBoxIcon.Information)
        {
            return MessageBox.Show(this, msg, Text, b, i, MessageBoxDefaultButton.Button1,
                MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
        }

        // Called from the worker thread; the window may already be closed, so failures are dropped.
        private void Progress(string s, double f)
        {
            try
            {
                BeginInvoke(new Action(() =>
                {
                    step.Text = s;
                    bar.Value = (int)(Math.Max(0, Math.Min(1, f)) * bar.Maximum);
                }));
            }
            catch { }
        }

        /// <summary>
        /// Runs job on a background thread, then on the UI thread either after (on success) or the
        /// error message. With recheck the folder is checked again in both cases.
        /// </summary>
        private void Work(string text, Action job, Action after, bool recheck)
        {
            busy = true;
            UpdateButtons();
            Progress(text, 0);
            new Thread(() =>
            {
                Exception err = null;
                try { job(); }
                catch (Exception e) { err = e; }
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        busy = false;
                        UpdateButtons();
                        if (err != null) Fail(err);
                        else if (after != null) after();
                        if (recheck) Recheck(false);
                    }));
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        private void Fail(Exception e)
        {
            var ue = e as UserError;
            if (ue == null)
            {
                engine.Log("error: " + e);
                Say("حدث خطأ غير متوقع:\n" + e.Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else if (!ue.VerifyFiles) Say(ue.Message, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else if (Say(ue.Message + "\n\nهل تريد أن نريك طريقة فحص سلامة الملفات من منصة اللعبة؟",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                LauncherHelp.Show(this, engine.GameDir);
        }

        private void Recheck(bool find)
        {
            GameState s = GameState.NotFound;
            bool ours = false;
            Work(find ? "جارٍ البحث عن مجلد اللعبة…" : "جارٍ فحص ملفات اللعبة…", () =>
            {
                if (find) engine.GameDir = GameLocator.Find(cfg);
                s = engine.Check(Progress);
                ours = engine.HasBackup() || engine.OursPresent;
            }, () => { current = s; restorable = ours; ShowState(); }, false);
        }

        private void ShowState()
        {
            folder.Text = engine.GameDir ?? "لم يُحدَّد بعد";
            state.Text = StateText[(int)current];
            state.Color = current == GameState.Arabic || current == GameState.Original ? Theme.Accent
                : current == GameState.NotFound ? Theme.Text : Theme.Bad;
            state.Invalidate();
            step.Text = "";
            bar.Value = 0;
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            GameState s = current;
            install.Enabled = !busy && (s == GameState.Original || s == GameState.Update || s == GameState.Mixed);
            restore.Enabled = !busy && (s == GameState.Arabic || s == GameState.Update || s == GameState.Mixed ||
                                        s == GameState.Mismatch && restorable);
            pick.Enabled = !busy;
            scan.Enabled = !busy || scanning;
            help.Visible = s == GameState.StoreProtected || s == GameState.Mismatch;
            help.Enabled = !busy;
        }

        private void Patch(bool installing)
        {
            string running = engine.RunningProcess();
            if (running != null)
            {
                Say("اللعبة مفتوحة الآن (" + running + "). أغلق اللعبة ثم حاول مرة أخرى.", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (installing)
                Work("جارٍ تثبيت التعريب…", () => engine.Install(Progress),
                    () => { if (cfg.DoneNote.Length > 0) Say(cfg.DoneNote); }, true);
            else
                Work("جارٍ إرجاع الملفات الأصلية…", () => engine.Restore(Progress), null, true);
        }

        private void PickFolder()
        {
            using (var d = new FolderBrowserDialog { Description = "اختر مجلد اللعبة " + cfg.Name })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                string dir = GameLocator.Normalize(cfg, d.SelectedPath);
                if (dir == null)
                {
                    Say("هذا المجلد ليس مجلد " + cfg.Name + ".\nاختر المجلد الذي ثُبّتت فيه اللعبة.", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                GameLocator.Remember(cfg, dir);
                engine.GameDir = dir;
                Recheck(false);
            }
        }

        // الضغط مرة ثانية أثناء البحث يوقفه
        private void DeepScan()
        {
            if (scanning) { cancelScan = true; return; }
            scanning = true;
            cancelScan = false;
            scan.Text = "إيقاف البحث";
            string found = null;
            Work("جارٍ البحث في الأقراص…", () => found = GameLocator.DeepScan(cfg, () => cancelScan, Progress), () =>
            {
                scanning = false;
                scan.Text = "بحث في الأقراص";
                if (found != null)
                {
                    GameLocator.Remember(cfg, found);
                    engine.GameDir = found;
                    Recheck(false);
                }
                else
                {
                    ShowState();
                    if (!cancelScan) Say("لم نجد اللعبة في أقراص هذا الجهاز.", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }, false);
        }
    }
}
