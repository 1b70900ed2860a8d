/*
 * Builds a fixed-size, right-to-left help dialog that stacks text lines from top to bottom and
 * then sizes itself to fit, and defines a painted title-bar button that reacts to hover. The
 * constructor passes one running vertical offset through two local helpers, so the order of the
 * calls sets the order on screen. With a LauncherInfo the dialog lists that launcher's name and
 * numbered steps; without one it shows general text.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ArabicPatcher
{
    public class HelpForm : Form
    {
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int val, int size);

        public HelpForm(LauncherInfo li)
        {
            float S = Theme.Scale;
            // P scales a design pixel value by Theme.Scale and truncates the result, so at scale
            // 1.5 P(130) gives 195.
            Func<int, int> P = v => (int)(v * S);
            Text = "إرجاع الملفات الأصلية";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            RightToLeft = RightToLeft.Yes;
            BackColor = Theme.Bg;
            AutoScaleMode = AutoScaleMode.None;

            // The layout uses a 520-wide design, so at scale 1.5 this gives w = 780, pad = 36 and
            // cw = 708.
            int w = P(520), pad = P(24), cw = w - pad * 2;
            int y = P(20);
            // This height is provisional; the real height is set once every line has been placed.
            ClientSize = new Size(w, P(200));

            // Measures the text wrapped to width cw, with 1000 as a loose height limit, and adds
            // two scaled pixels. It then places a TextLine at y and moves y down by that height
            // plus gap.
            Action<string, Font, Color, int> para = (text, font, col, gap) =>
            {
                var flags = TextFormatFlags.Right | TextFormatFlags.RightToLeft |
                            TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
                int h = TextRenderer.MeasureText(text, font,
                    new Size(cw, 1000), flags).Height + P(2);
                Controls.Add(new TextLine { Text = text, Font = font, Color = col, Flags = flags,
                    BackColor = Theme.Bg, Bounds = new Rectangle(pad, y, cw, h) });
                y += h + gap;
            };
            // Link lines are 22 scaled pixels narrower than paragraphs, so their right-aligned
            // text sits indented from the steps.
            Action<string> link = text =>
            {
                Font f = Theme.F(10.5f, true);
                int lh = TextRenderer.MeasureText(text, f).Height + P(2);
                Controls.Add(new TextLine { Text = text, Font = f,
                    Color = Theme.Accent, BackColor = Theme.Bg,
                    Flags = TextFormatFlags.Right | TextFormatFlags.SingleLine |
                            TextFormatFlags.NoPadding,
                    Bounds = new Rectangle(pad, y, cw - P(22), lh) });
                y += lh + P(10);
            };

            // The first numeral labels the launcher line, and step i uses nums[i + 1], so li.Steps
            // may hold at most five steps.
            string[] nums = { "١", "٢", "٣", "٤", "٥", "٦" };
            para("إرجاع الملفات الأصلية", Theme.F(14f, true), Theme.Text, P(8));

            if (li != null)
            {
                para("افحص سلامة ملفات اللعبة من المنصة التي ثبّتّها منها. " +
                     "ستعيد المنصة الملفات الأصلية الصحيحة لنسختك.",
                    Theme.F(10f, false), Theme.Muted, P(10));
                para(nums[0] + ". ادخل على:", Theme.F(10.5f, false), Theme.Text, P(4));
                link(li.Name);
                // Each step pairs its text with an optional link line; when the link is null, an
                // 8-pixel scaled gap takes its place.
                for (int i = 0; i < li.Steps.Length; i++)
                {
                    para(nums[i + 1] + ". " + li.Steps[i][0],
                        Theme.F(10.5f, false), Theme.Text, P(4));
                    if (li.Steps[i][1] != null) link(li.Steps[i][1]);
                    else y += P(8);
                }
            }
            else
            {
                para("ادخل على المنصة التي ثبّتّ منها اللعبة، وابحث في إعدادات اللعبة " +
                     "عن خيار فحص سلامة الملفات أو إصلاحها. " +
                     "ستعيد المنصة الملفات الأصلية الصحيحة لنسختك.",
                    Theme.F(10.5f, false), Theme.Text, P(8));
                para("إذا لم تجد هذا الخيار، أعد تثبيت اللعبة.",
                    Theme.F(10.5f, false), Theme.Text, P(10));
            }
            y += P(4);

            para("بعد انتهاء الفحص، " +
                 "شغّل هذا البرنامج مرة أخرى. إذا كانت اللعبة قد تحدّثت، " +
                 "تابع موقعنا للحصول على نسخة محدّثة من التعريب.",
                Theme.F(9.5f, false), Theme.Muted, P(16));

            // The button's right edge lines up with the content: at scale 1.5 its left edge is 780
            // - 36 - 195 = 549.
            var ok = new FlatButton { Primary = true, Text = "حسناً", Font = Theme.F(11f, true),
                BackColor = Theme.Bg, Bounds = new Rectangle(w - pad - P(130), y, P(130), P(42)) };
            ok.Click += (s, e) => Close();
            Controls.Add(ok);
            // The final height follows the last y, adding the button's 42 and a 20 bottom margin,
            // both scaled.
            ClientSize = new Size(w, y + P(42) + P(20));
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        }

        // dark title bar on this window too
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            try
            {
                int on = 1;
                // A nonzero return from the first call means it failed, so attribute 19 is tried
                // with the same value. Any exception is swallowed so the dialog still opens.
                if (DwmSetWindowAttribute(Handle, 20, ref on, 4) != 0)
                    DwmSetWindowAttribute(Handle, 19, ref on, 4);
            }
            catch { }
        }
    }

    // title bar button (minimize / close), themed by hover
    public class TitleButton : Control
    {
        /// <summary>
        /// When true, the button draws a cross over a Theme.Bad hover fill; otherwise it draws a
        /// bar over Theme.BtnHover.
        /// </summary>
        public bool IsClose;
        private bool hover;

        public TitleButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Bg;
            Cursor = Cursors.Hand;
        }
        /// <summary>
        /// Invalidate forces a repaint, so the fill and pen color follow the pointer.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The fill uses Width - 1 and Height - 1 so its edge stays inside the control.
            if (hover)
                using (var path = Theme.Round(
                    new RectangleF(0, 0, Width - 1, Height - 1), 8 * Theme.Scale))
                using (var b = new SolidBrush(IsClose ? Theme.Bad : Theme.BtnHover))
                    g.FillPath(b, path);
            // The glyph half-size is 5 scaled pixels, so at scale 1 each stroke spans 10 pixels.
            float cx = Width / 2f, cy = Height / 2f, s = 5 * Theme.Scale;
            using (var p = new Pen(hover ? Color.White : Theme.Muted, 1.6f * Theme.Scale))
            {
                if (IsClose)
                {
                    g.DrawLine(p, cx - s, cy - s, cx + s, cy + s);
                    g.DrawLine(p, cx + s, cy - s, cx - s, cy + s);
                }
                else
                    g.DrawLine(p, cx - s, cy, cx + s, cy);
            }
        }
    }
}
