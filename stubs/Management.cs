// Stand-in for WMI's System.Management off Windows, with only what AbrirAnaquelia.cs calls:
// it answers SELECT ... FROM Win32_Process WHERE Name = '...' from /proc.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObject
    {
        private readonly Dictionary<string, object> propiedades;

        internal ManagementObject(Dictionary<string, object> propiedades) { this.propiedades = propiedades; }

        /// <summary>
        /// An unknown property throws KeyNotFoundException here, where System.Management throws
        /// ManagementException.
        /// </summary>
        public object this[string propiedad] { get { return propiedades[propiedad]; } }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string nombre;

        public ManagementObjectSearcher(string query)
        {
            Match m = Regex.Match(query, @"FROM\s+Win32_Process\s+WHERE\s+Name\s*=\s*'([^']*)'", RegexOptions.IgnoreCase);
            // Other queries throw here, at construction; the System.Management searcher accepts
            // any query text and reports a bad one only when Get runs it.
            if (!m.Success) throw new NotSupportedException(query);
            nombre = m.Groups[1].Value;
        }

        // One object per process whose name, the file name of its argv[0], is the quoted one.
        public List<ManagementObject> Get()
        {
            var procesos = new List<ManagementObject>();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                uint pid;
                if (!uint.TryParse(Path.GetFileName(dir), out pid)) continue;
                string[] argv = Leer(dir + "/cmdline")?.TrimEnd('\0').Split('\0');
                string nombreProceso = argv != null ? Path.GetFileName(argv[0]) : (Leer(dir + "/comm") ?? "").Trim();
                if (!string.Equals(nombreProceso, nombre, StringComparison.OrdinalIgnoreCase)) continue;
                procesos.Add(new ManagementObject(new Dictionary<string, object> {
                    { "ProcessId", pid },
                    { "CommandLine", argv == null ? null : string.Join(" ", argv).Replace('/', '\\') }
                }));
            }
            return procesos;
        }

        private static string Leer(string archivo)
        {
            try { return File.ReadAllText(archivo); }
            catch (Exception) { return null; }
        }

        public void Dispose() { }
    }
}
