using System.Diagnostics;
using System.Net.Sockets;
using Xunit;

// Runs the built launcher under Mono as the README starts it, against the stand-ins in stubs/.
// Needs root (it writes the env file) and an X display (xvfb-run).
public class LanzadorTests : IDisposable
{
    /// <summary>
    /// Four folders above the test output folder; the src and stubs paths below are built from it.
    /// </summary>
    static readonly string Raiz = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    const string Env = "/usr/share/Anaquelia/anaquelia.env";
    const string Perfil = "Anaquelia/EdgeProfile";
    readonly List<Process> iniciados = new List<Process>();
    readonly List<string> pedidos = new List<string>();

    // File.Delete(Env) throws where the folder is missing, as on a new machine.
    public LanzadorTests() => Directory.CreateDirectory(Path.GetDirectoryName(Env)!);

    Process Iniciar(string archivo, string args, bool leerErrores = false)
    {
        var info = new ProcessStartInfo(archivo, args) { UseShellExecute = false, RedirectStandardError = leerErrores };
        // MONO_IOMAP=all lets Mono resolve Windows-style paths, with backslashes or another letter
        // case, on this file system.
        info.Environment["MONO_IOMAP"] = "all";
        info.Environment["ProgramFiles"] = Path.Combine(Raiz, "stubs");
        var p = Process.Start(info)!;
        iniciados.Add(p);
        return p;
    }

    Process Lanzador(string arg = "") => Iniciar("mono", Path.Combine(Raiz, "src/bin/Debug/net48/AbrirAnaquelia.exe") + " " + arg);

    int Ejecutar(string arg = "")
    {
        var p = Lanzador(arg);
        // 40 s leaves room above the roughly 20 s of connection attempts that
        // SinServidorAvisaYDevuelve1 measures.
        Assert.True(p.WaitForExit(40000), "the launcher did not end");
        return p.ExitCode;
    }

    void Servidor(int puerto)
    {
        var p = Iniciar("python3", Path.Combine(Raiz, "stubs/servidor.py") + " " + puerto, true);
        // The handler runs on another thread; a null line only marks the end of the stream.
        p.ErrorDataReceived += (s, e) => { lock (pedidos) if (e.Data != null) pedidos.Add(e.Data); };
        p.BeginErrorReadLine();
        // Polls with a TCP connect for up to 10 s, so the launcher never starts before the server
        // listens.
        Assert.True(Esperar(() => { try { new TcpClient("127.0.0.1", puerto).Dispose(); return true; } catch (SocketException) { return false; } }, 10));
    }

    static void EscribirEnv(int puerto)
    {
        File.WriteAllText(Env, "PORT = \"" + puerto + "\"\n");
    }

    /// <summary>
    /// A match needs a quote right before the request, and "GET / " with its trailing space does
    /// not match a line holding "GET /x".
    /// </summary>
    int Pedidos(string linea) { lock (pedidos) return pedidos.Count(l => l.Contains("\"" + linea)); }

    static bool Esperar(Func<bool> condicion, int segundos)
    {
        var limite = DateTime.Now.AddSeconds(segundos);
        // The condition is checked at least once, then every 200 ms until it holds or the deadline
        // passes.
        while (!condicion()) { if (DateTime.Now > limite) return false; Thread.Sleep(200); }
        return true;
    }

    // How many browser processes, started through the msedge.exe stand-in, have marca in their command line.
    static int Edges(string marca) => Directory.GetDirectories("/proc").Where(d => int.TryParse(Path.GetFileName(d), out _))
        .Select(d => Leer(d + "/cmdline")).Count(l => l.Split('\0')[0].EndsWith("msedge.exe") && l.Contains(marca));

    static string Leer(string archivo) { try { return File.ReadAllText(archivo); } catch (IOException) { return ""; } }

    static string Xdotool(string args)
    {
        var p = Process.Start(new ProcessStartInfo("xdotool", args) { RedirectStandardOutput = true })!;
        // Output is read to its end before waiting, so a full pipe cannot block xdotool; several
        // window ids come one per line.
        string salida = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit();
        return salida;
    }

    public void Dispose()
    {
        Lanzador("--cerrar").WaitForExit(30000);
        // Kill(true) takes each process tree, and an already ended process throws, which is
        // ignored.
        foreach (var p in iniciados) try { p.Kill(true); } catch (Exception) { }
        File.Delete(Env);
    }

    // Opens the app on the env file's port; returns its window, once it shows the stand-in's page.
    string AbrirApp()
    {
        EscribirEnv(8731);
        Servidor(8731);
        Assert.Equal(0, Ejecutar());
        string ventana = "";
        // The window id is kept through the assignment inside the condition.
        Assert.True(Esperar(() => (ventana = Xdotool("search --onlyvisible --name \"^Anaquelia local$\"")) != "", 20), "no app window");
        Assert.True(Esperar(() => Pedidos("GET / ") == 1, 5), "the browser did not ask for the app's page");
        return ventana;
    }

    [Fact]
    public void AbreLaAppEnElPuertoDelEnv() => AbrirApp();

    [Fact]
    public void SinEnvUsaElPuerto3000()
    {
        File.Delete(Env);
        Servidor(3000);
        Assert.Equal(0, Ejecutar());
        Assert.True(Esperar(() => Pedidos("GET / ") > 0, 20));
    }

    [Fact]
    public void SinServidorAvisaYDevuelve1()
    {
        EscribirEnv(8732);
        var reloj = Stopwatch.StartNew();
        var p = Lanzador();
        string caja = "";
        Assert.True(Esperar(() => (caja = Xdotool("search --name ^Anaquelia$")) != "", 40), "no warning box");
        // The box must not come before about 20 s, the time the launcher spends trying to reach
        // the server.
        Assert.True(reloj.Elapsed.TotalSeconds >= 19, "the box came before 20 s of attempts");
        // The box may take its keys a moment after it appears: Return is pressed until it closes.
        Assert.True(Esperar(() => { Xdotool("windowfocus --sync " + caja.Split('\n')[0] + " key Return"); return p.WaitForExit(1000); }, 10));
        Assert.Equal(1, p.ExitCode);
    }

    [Fact]
    public void HayVentanasYCerrar()
    {
        AbrirApp();
        // 10 means the app's browser window is open; 0 means it is not.
        Assert.Equal(10, Ejecutar("--hay-ventanas"));
        var reloj = Stopwatch.StartNew();
        Assert.Equal(0, Ejecutar("--cerrar"));
        Assert.True(reloj.Elapsed.TotalSeconds < 8, "the window did not close on WM_CLOSE");
        Assert.Equal(0, Ejecutar("--hay-ventanas"));
        Assert.Equal(0, Edges(Perfil));
    }

    [Fact]
    public void SegundaAperturaTraeLaVentanaSinOtroNavegador()
    {
        string ventana = AbrirApp();
        // Moves focus to the root window, so a focused app window afterwards shows the second
        // launch raised it.
        Xdotool("windowfocus " + Xdotool("search --maxdepth 0 --name \"\""));
        Assert.Equal(0, Ejecutar());
        Assert.Equal(ventana, Xdotool("getwindowfocus"));
        // The pause gives an unwanted second request or browser time to appear before they are
        // counted.
        Thread.Sleep(2000);
        Assert.Equal(1, Pedidos("GET / "));
        Assert.Equal(1, Edges(Perfil));
    }

    [Fact]
    public void EdgeSinElPerfilDeLaAppNoCuenta()
    {
        string perfil = Path.Combine(Path.GetTempPath(), "EdgeAjeno");
        // A browser with another profile, which the launcher must neither count nor close.
        var ajeno = Iniciar(Path.Combine(Raiz, "stubs/Microsoft/Edge/Application/msedge.exe"), "--user-data-dir=" + perfil + " about:blank");
        Assert.True(Esperar(() => Edges(perfil) > 0, 10));
        Assert.Equal(0, Ejecutar("--hay-ventanas"));
        Assert.Equal(0, Ejecutar("--cerrar"));
        Assert.False(ajeno.HasExited);
        ajeno.Kill(true);
        ajeno.WaitForExit();
        // Dispose does not remove this profile folder, so the test does.
        Directory.Delete(perfil, true);
    }

    [Fact]
    public void CerrarSinNadaAbiertoTerminaEnSeguida()
    {
        var reloj = Stopwatch.StartNew();
        Assert.Equal(0, Ejecutar("--cerrar"));
        Assert.True(reloj.Elapsed.TotalSeconds < 3);
    }
}
