/*
 * Opens, closes or checks a desktop window for Anaquelia, which is a local web server shown in a
 * Microsoft Edge window that runs in app mode with its own profile folder. Main reads the first
 * argument and picks one of three paths. Each path finds Anaquelia's Edge processes with a WMI
 * query by looking for the profile folder in their command lines, so it counts only windows
 * started by Abrir. Opening either brings an existing window to the front, or waits for the server
 * to answer and then starts Edge.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

// Lanzador del escritorio de Anaquelia.
internal static class AbrirAnaquelia
{
    /// <summary>
    /// The leading backslash makes this match a whole folder name inside the --user-data-dir path
    /// that RutaPerfil builds.
    /// </summary>
    private const string MARCA_PERFIL = @"\Anaquelia\EdgeProfile";
    private const int SW_RESTORE = 9;
    private const uint WM_CLOSE = 0x0010;

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")]
    private static extern int GetWindowTextLength(IntPtr hWnd);
    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int cmd);
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr w, IntPtr l);

    private static string RutaPerfil()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            @"Anaquelia\EdgeProfile");
    }

    /// <summary>
    /// If WMI fails, this returns the PIDs found so far, which may be none, and callers then act as
    /// if Anaquelia is not running.
    /// </summary>
    private static HashSet<uint> ProcesosAnaquelia()
    {
        var pids = new HashSet<uint>();
        try
        {
            using (var s = new ManagementObjectSearcher(
                "SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name = 'msedge.exe'"))
            {
                foreach (ManagementObject mo in s.Get())
                {
                    // CommandLine can be null when the process cannot be read, so such processes
                    // are skipped.
                    var cl = mo["CommandLine"] as string;
                    if (cl != null && cl.IndexOf(MARCA_PERFIL, StringComparison.OrdinalIgnoreCase) >= 0)
                        pids.Add((uint)mo["ProcessId"]);
                }
            }
        }
        catch (Exception) { }
        return pids;
    }

    private static List<IntPtr> VentanasAnaquelia(HashSet<uint> pids)
    {
        var ventanas = new List<IntPtr>();
        if (pids.Count == 0) return ventanas;
        // Returning true keeps the enumeration going, so every top-level window is checked. Only
        // visible windows with a title are kept, which leaves out Edge's hidden helper windows.
        EnumWindows(delegate (IntPtr h, IntPtr l)
        {
            uint pid;
            GetWindowThreadProcessId(h, out pid);
            if (pids.Contains(pid) && IsWindowVisible(h) && GetWindowTextLength(h) > 0)
                ventanas.Add(h);
            return true;
        }, IntPtr.Zero);
        return ventanas;
    }

    // Siempre devuelve 0.
    private static int Cerrar()
    {
        var pids = ProcesosAnaquelia();
        if (pids.Count == 0) return 0; // ya no estaba, nada que cerrar
        // WM_CLOSE is only posted, not sent, so it does not wait for the window to close. The loop
        // below does the waiting.
        foreach (IntPtr h in VentanasAnaquelia(pids))
            PostMessage(h, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
        // Da unos segundos para que se cierre solo; si no, se fuerza.
        var limite = DateTime.Now.AddSeconds(10);
        // This asks WMI again every 500 ms, for at most 10 seconds, until no marked process is
        // left.
        while (DateTime.Now < limite && ProcesosAnaquelia().Count > 0)
            Thread.Sleep(500);
        foreach (uint pid in ProcesosAnaquelia())
        {
            // Kill errors are ignored because the process may exit between the query and the call.
            try { Process.GetProcessById((int)pid).Kill(); } catch (Exception) { }
        }
        return 0;
    }

    private static string LeerPuerto()
    {
        string puerto = "3000";
        try
        {
            string env = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                @"Anaquelia\anaquelia.env");
            if (File.Exists(env))
            {
                // The first matching line wins. For example, PORT="8080" gives "8080". A line like
                // PORT=abc does not match, and the default 3000 stays.
                foreach (string linea in File.ReadAllLines(env))
                {
                    Match m = Regex.Match(linea, "^\\s*PORT\\s*=\\s*[\"']?(\\d+)");
                    if (m.Success) { puerto = m.Groups[1].Value; break; }
                }
            }
        }
        catch (Exception) { }
        return puerto;
    }

    private static bool ServidorListo(string url)
    {
        try
        {
            var req = WebRequest.Create(url + "/api/setup/estado");
            req.Timeout = 2000;
            req.Proxy = null;
            using (req.GetResponse()) { }
            return true;
        }
        catch (WebException e)
        {
            // Respondió con cualquier estado: ya está arriba.
            return e.Response != null;
        }
        catch (Exception) { return false; }
    }

    private static string BuscarEdge()
    {
        // These are checked in this order, and the first msedge.exe that exists is used. Missing
        // variables are skipped.
        string[] bases = {
            Environment.GetEnvironmentVariable("ProgramFiles(x86)"),
            Environment.GetEnvironmentVariable("ProgramFiles"),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
        };
        foreach (string b in bases)
        {
            if (string.IsNullOrEmpty(b)) continue;
            string p = Path.Combine(b, @"Microsoft\Edge\Application\msedge.exe");
            if (File.Exists(p)) return p;
        }
        return null;
    }

    // 0 = se abrió o ya estaba abierto; 1 = no se pudo.
    private static int Abrir()
    {
        var hay = VentanasAnaquelia(ProcesosAnaquelia());
        if (hay.Count > 0)
        {
            // If there are several matching windows, only the first one found is restored and
            // brought to the front.
            IntPtr h = hay[0];
            if (IsIconic(h)) ShowWindow(h, SW_RESTORE);
            SetForegroundWindow(h);
            return 0;
        }

        string url = "http://127.0.0.1:" + LeerPuerto();
        bool listo = false;
        // Each try can take up to the 2-second request timeout plus 1 second of sleep, so the
        // 20-second limit allows only a few tries.
        var limite = DateTime.Now.AddSeconds(20);
        while (DateTime.Now < limite)
        {
            if (ServidorListo(url)) { listo = true; break; }
            Thread.Sleep(1000);
        }
        if (!listo)
        {
            MessageBox.Show(
                "Anaquelia todavía no responde. Si acabas de encender el equipo, " +
                "espera unos segundos y vuelve a abrirlo.\n\n" +
                "Si el problema continúa, revisa que el servicio \"Anaquelia\" " +
                "esté iniciado (Servicios de Windows) o los registros en " +
                "C:\\ProgramData\\Anaquelia\\logs.",
                "Anaquelia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }

        try
        {
            string edge = BuscarEdge();
            if (edge != null)
            {
                string dir = RutaPerfil();
                Directory.CreateDirectory(dir);
                // The --user-data-dir path is the marker that ProcesosAnaquelia searches for, so
                // this window can be found again by later calls to Abrir, Cerrar and
                // --hay-ventanas.
                Process.Start(edge, "--app=" + url + " --user-data-dir=\"" + dir +
                    "\" --no-first-run --no-default-browser-check");
            }
            else
            {
                // Without Edge, the URL opens in the default browser. Its process has no profile
                // marker, so later runs will not detect it.
                Process.Start(url);
            }
            return 0;
        }
        catch (Exception e)
        {
            MessageBox.Show(
                "No se pudo abrir el navegador: " + e.Message + "\n\n" +
                "Abre " + url + " en tu navegador.",
                "Anaquelia", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    [STAThread]
    private static int Main(string[] args)
    {
        string arg = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        if (arg == "--hay-ventanas")
            return ProcesosAnaquelia().Count > 0 ? 10 : 0;
        if (arg == "--cerrar") return Cerrar();
        return Abrir();
    }
}
