/*
 * Entry point of the indexer window. It prepares localization, the config file and the license
 * service, builds SettingsForm and copies command-line switches into its public run fields. It
 * then places the form beside another window and returns the form's ExitCode once the form closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PstSearch.Core;
using PstSearch.Core.Licensing;

namespace PstSearch.Indexer
{
    internal static class Program
    {
        /// <summary>
        /// --near HWND [--like]: okno obok wskazanego (--like: tez jego rozmiar);
        /// --run: indeksuj od razu i zamknij, kod wyjscia = kod IndexRunner.Run;
        /// --default, --force, --only PATH (powtarzalne): opcje tego przebiegu.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Must run before the form is built, because the constructor already reads Loc for its
            // texts and the language picker.
            Loc.Reload();
            AppConfig.UpgradeFile();
            LicenseService.Instance.StartSilent();
            // Both WinForms settings have to be made before the first control is created, so they
            // come before new SettingsForm.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var f = new SettingsForm();
            long near = 0;
            bool like = false;
            for (int i = 0; i < args.Length; i++)
            {
                // Matches switches case-insensitively and skips unknown arguments. A switch that
                // is missing its value at the end is ignored.
                switch (args[i].ToLowerInvariant())
                {
                    // A non-numeric handle leaves near at 0, which Place treats as no window to
                    // sit beside.
                    case "--near": if (i + 1 < args.Length) long.TryParse(args[++i], out near); break;
                    case "--like": like = true; break;
                    case "--run": f.AutoRun = true; break;
                    case "--default": f.RunDefault = true; break;
                    case "--force": f.RunForce = true; break;
                    case "--only":
                        if (i + 1 < args.Length)
                        {
                            if (f.RunOnly == null) f.RunOnly = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            // Normalizes paths into a case-insensitive set, so repeated --only
                            // values for one file count once.
                            f.RunOnly.Add(AppConfig.Norm(args[++i]));
                        }
                        break;
                }
            }
            Place(f, near, like);
            Application.Run(f);
            return f.ExitCode;
        }

        /// <summary>Obok okna hwnd (po prawej, gdy sie miesci, inaczej po lewej); gdy okna nie da sie odczytac - miejsce domyslne.</summary>
        static void Place(Form f, long hwnd, bool like)
        {
            RECT r;
            try { if (hwnd == 0 || !GetWindowRect(new IntPtr(hwnd), out r)) return; }
            catch { return; } // bez user32 (Mono)
            var b = Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
            if (like && b.Width > 300 && b.Height > 200) f.Size = b.Size;
            Rectangle wa = Screen.FromRectangle(b).WorkingArea;
            // Goes right of the window if the form fits in the working area, otherwise left of it,
            // clamped to the area's left edge. With a right edge of 1920 and left edge of 0, a
            // window at 400..1200 and a 780-wide form, 1980 overflows, so x = max(0, 400 - 780) =
            // 0.
            int x = b.Right + f.Width <= wa.Right ? b.Right : Math.Max(wa.Left, b.Left - f.Width);
            f.StartPosition = FormStartPosition.Manual;
            // Follows the window's top, but pulls it up so the form's bottom stays inside the
            // working area, and never above the area's top.
            f.Location = new Point(x, Math.Max(wa.Top, Math.Min(b.Top, wa.Bottom - f.Height)));
        }

        [StructLayout(LayoutKind.Sequential)] struct RECT { public int Left, Top, Right, Bottom; }
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h, out RECT r);
    }
}
