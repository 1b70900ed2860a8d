/*
 * The start of the program: reads the embedded game settings and opens the main window. Settings
 * that cannot be read are reported in a message box and the program ends.
 */
using System;
using System.Windows.Forms;

namespace ArabicPatcher
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            GameConfig cfg;
            try { cfg = GameConfig.Load(); }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "تعريب", MessageBoxButtons.OK, MessageBoxIcon.Error,
                    MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
                return;
            }
            Application.Run(new MainForm(cfg));
        }
    }
}
