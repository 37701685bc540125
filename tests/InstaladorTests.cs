/*
 * Drives the installer form end to end against the stub server process and reaches into its
 * private members through reflection. The static constructor picks a port and sets the environment
 * variables before any test touches FormInstalador. Instalar deletes the Base folder, starts the
 * server, runs the form with a timer that collects and closes every message box, and then stops
 * the server. All tests share Base and Puerto.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace DalraRio.InstaladorERP.Tests
{
    public class InstaladorTests
    {
        private static readonly string Raiz = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        private static readonly string Base = Path.Combine(Path.GetTempPath(), "DalraRioPrueba");
        private static readonly int Puerto;

        static InstaladorTests()
        {
            // Binding to port 0 lets the operating system choose a free port. Stopping the
            // listener releases it so the server process can use it.
            var libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            Puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            // el instalador lee los ajustes una sola vez: van antes de usar FormInstalador
            Environment.SetEnvironmentVariable("CRM_URL", "http://127.0.0.1:" + Puerto);
            Environment.SetEnvironmentVariable("UPDATE_URL", "http://127.0.0.1:" + Puerto + "/");
            Environment.SetEnvironmentVariable("BASE_PATH", Base);
            // Mono reads its emulated registry from this folder, so CheckNetFramework sees the
            // stub values.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Raiz, "stubs", "registry"));
        }

        [Fact]
        public void DetectaElNetFrameworkDelRegistro()
        {
            var program = typeof(FormInstalador).Assembly.GetType("DalraRio.InstaladorERP.Program");
            // Calls the private static method with no arguments and expects it to return true.
            Assert.True((bool)program.GetMethod("CheckNetFramework", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
        }

        [Fact]
        public void InstalaLaEmpresaDeEjemplo()
        {
            var mensajes = Instalar("1001", "a1b2", out var quedoAbierto);
            // Assert.Single also fails if a second message box appeared.
            Assert.StartsWith("¡Listo!", Assert.Single(mensajes));
            Assert.False(quedoAbierto);
            Assert.Contains("Codigo=1001", File.ReadAllText(Path.Combine(Base, "Config.ini")));
            Assert.Contains("setup.exe ejecutado", File.ReadAllText(Path.Combine(Base, "Update", "setup.log")));
        }

        [Fact]
        public void AvisaCadaErrorSinInstalar()
        {
            Assert.StartsWith("El código de instalación tiene 4 caracteres", Assert.Single(Instalar("1001", "A1B", out _)));
            Assert.StartsWith("El código de empresa o el código de instalación no son correctos", Assert.Single(Instalar("1001", "FFFF", out _)));
            // Each Instalar call deletes Base first, so a folder here could only come from the
            // last rejected attempt.
            Assert.False(Directory.Exists(Base));
            Assert.StartsWith("Todavía no está publicada la versión del sistema para la empresa 1002", Assert.Single(Instalar("1002", "C3D4", out var quedoAbierto)));
            // The form did not close by itself after this message, so the timer closed it.
            Assert.True(quedoAbierto);
        }

        [Fact]
        public void ExtraerRespetaSubcarpetasYDescartaRutasQueSalen()
        {
            var prueba = Path.Combine(Path.GetTempPath(), "DalraRioZip");
            // Removes leftovers from an earlier run so the existence checks below mean something.
            if (Directory.Exists(prueba)) Directory.Delete(prueba, true);
            var carpeta = Directory.CreateDirectory(Path.Combine(prueba, "destino")).FullName;
            var zip = Path.Combine(prueba, "prueba.zip");
            using (var archivo = ZipFile.Open(zip, ZipArchiveMode.Create))
                foreach (var nombre in new[] { "../fuera.txt", "sub/dentro.txt" })
                    using (var w = new StreamWriter(archivo.CreateEntry(nombre).Open())) w.Write(nombre);
            typeof(FormInstalador).GetMethod("Extraer", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { zip, carpeta });
            Assert.True(File.Exists(Path.Combine(carpeta, "sub", "dentro.txt")));
            // This is where the escaping entry would land, in the DalraRioZip folder.
            Assert.False(File.Exists(Path.Combine(carpeta, "..", "fuera.txt")));
        }

        // Como Main: corre el formulario, escribe los códigos y aprieta Instalar, con el servidor de stubs/ levantado.
        // Cierra cada MessageBox y devuelve lo que decía; quedoAbierto: el formulario no se cerró solo después del mensaje.
        private static List<string> Instalar(string empresa, string codigo, out bool quedoAbierto)
        {
            if (Directory.Exists(Base)) Directory.Delete(Base, true);
            // The data path is quoted so spaces survive. The working directory is where
            // Servidor.exe is looked for.
            var servidor = Process.Start(new ProcessStartInfo("mono", "Servidor.exe " + Puerto + " \"" + Path.Combine(Raiz, "stubs", "datos") + "\"") { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
            try
            {
                // The server writes exactly one line after Start, so this read blocks until it is
                // listening.
                servidor.StandardOutput.ReadLine();   // ya escucha
                var mensajes = new List<string>();
                var abierto = false;
                var form = new FormInstalador();
                var timer = new Timer { Interval = 100 };
                timer.Tick += (s, e) =>
                {
                    // Every open form other than the installer is taken to be a message box.
                    var cajas = Application.OpenForms.Cast<Form>().Where(f => f != form).ToList();
                    // If no box is open but one was already seen, the form stayed open after its
                    // message. Closing it ends Application.Run.
                    if (cajas.Count == 0 && mensajes.Count > 0) { abierto = true; form.Close(); }
                    foreach (var caja in cajas)
                    {
                        // Reads the text from a private field of Mono's MessageBox form, so this
                        // only works under Mono.
                        mensajes.Add((string)caja.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(caja)); // MessageBox de Mono
                        caja.Close();
                    }
                };
                form.Shown += (s, e) =>
                {
                    // The timer is started before the click because a modal box shown by the click
                    // blocks this handler. The timer keeps ticking inside the modal loop.
                    timer.Start();
                    Control(form, "txtEmpresa").Text = empresa;
                    Control(form, "txtCodigo").Text = codigo;
                    ((Button)Control(form, "btnInstalar")).PerformClick();
                };
                // Blocks until the form closes, either by itself or through the timer.
                Application.Run(form);
                timer.Dispose();
                // An out parameter cannot be captured by a lambda, so the value travels through
                // the local variable.
                quedoAbierto = abierto;
                return mensajes;
            }
            finally { servidor.Kill(); servidor.WaitForExit(); }
        }

        /// <summary>
        /// Finds the control by its private field name, so renaming that field breaks the tests.
        /// </summary>
        private static Control Control(Form form, string nombre) => (Control)typeof(FormInstalador).GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }
}
