/*
 * Installs the system on this computer from two codes the user types: a numeric company code and a
 * four-character hexadecimal installation code. On Instalar, InstalarAsync validates both codes
 * and downloads the company's configuration zip from CRM_URL, then unpacks it into BASE_PATH. It
 * then downloads the company's publish.zip from UPDATE_URL, unpacks it into UPDATE_PATH, and runs
 * the setup.exe with the shortest path found there, waiting for it to exit. Descargar streams each
 * response into a temp file and reports progress through Estado, and Extraer writes only entries
 * that resolve inside the target folder. Program checks the registry for the required framework
 * before opening the form.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Windows.Forms;
using System.Net;
using Microsoft.Win32;

namespace DalraRio.InstaladorERP
{
    public class FormInstalador : Form
    {
        // ===== ENDPOINTS (variable de entorno del mismo nombre, o el valor fijo) =====
        private static readonly string CRM_URL = Environment.GetEnvironmentVariable("CRM_URL") ?? "https://crm.dalrario.example";          // CRM: descarga de config por código
        private static readonly string UPDATE_URL = Environment.GetEnvironmentVariable("UPDATE_URL") ?? "https://actualizar.dalrario.example/"; // Actualización pública: publish.zip por empresa
        private static readonly string BASE_PATH = Environment.GetEnvironmentVariable("BASE_PATH") ?? @"C:\DalraRio";          // Donde se copia la config del cliente
        /// <summary>
        /// Because this folder sits inside BASE_PATH, each install deletes and recreates it after
        /// the configuration has already been copied.
        /// </summary>
        private static readonly string UPDATE_PATH = Path.Combine(BASE_PATH, "Update"); // Carpeta donde se descomprime el paquete y se busca el setup
        private const string PUBLISH_ZIP = "publish.zip";            // Nombre del paquete con el sistema
        private const string SETUP_EXE = "setup.exe";                // Nombre del instalador dentro del paquete

        private static readonly Color Azul = Color.FromArgb(29, 87, 175);
        private static readonly Color Gris = Color.FromArgb(95, 99, 104);

        /// <summary>
        /// These controls are created in ArmarPantalla, which the constructor calls before any
        /// event can reach the methods that use them.
        /// </summary>
        private TextBox txtEmpresa, txtCodigo;
        private Button btnInstalar;
        private Label lblEstado;
        private ProgressBar barra;

        public FormInstalador()
        {
            Text = "Instalador DalraRio - Sistema de Gestión";
            ClientSize = new Size(440, 400);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9.5f);
            // If the icon can't be extracted, the exception is swallowed and the form keeps the
            // default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch { }
            ArmarPantalla();
        }

        private void ArmarPantalla()
        {
            // Logo
            var pic = new PictureBox { Location = new Point(70, 18), Size = new Size(300, 70), SizeMode = PictureBoxSizeMode.Zoom };
            try
            {
                // The name must match the embedded resource exactly. When it doesn't, the stream
                // is null and the picture box stays empty.
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("DalraRio.InstaladorERP.Logo.png"))
                    if (s != null)
                        pic.Image = Image.FromStream(s);
            }
            catch { }

            var lblT = new Label { Text = "Instalación del sistema de gestión", Location = new Point(20, 100), Size = new Size(400, 24), TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 12f, FontStyle.Bold), ForeColor = Azul };
            var lblS = new Label { Text = "Ingresá los códigos que te enviamos por mail.", Location = new Point(20, 126), Size = new Size(400, 20), TextAlign = ContentAlignment.MiddleCenter, ForeColor = Gris };

            var lbl1 = new Label { Text = "Código de empresa", Location = new Point(70, 160), AutoSize = true, ForeColor = Gris };
            // MaxLength 9 matches the \d{1,9} check in InstalarAsync.
            txtEmpresa = new TextBox { Location = new Point(70, 180), Size = new Size(300, 26), MaxLength = 9, Font = new Font("Segoe UI", 11f) };
            txtEmpresa.KeyPress += (s, e) => { if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true; }; // solo números

            var lbl2 = new Label { Text = "Código de instalación", Location = new Point(70, 214), AutoSize = true, ForeColor = Gris };
            // MaxLength 4 and upper casing match the ^[0-9A-F]{4}$ check in InstalarAsync.
            txtCodigo = new TextBox { Location = new Point(70, 234), Size = new Size(300, 26), MaxLength = 4, CharacterCasing = CharacterCasing.Upper, Font = new Font("Consolas", 12f) };
            txtCodigo.KeyPress += (s, e) => { if (!char.IsControl(e.KeyChar) && !Uri.IsHexDigit(e.KeyChar)) e.Handled = true; }; // hex: 0-9 y A-F

            btnInstalar = new Button { Text = "Instalar", Location = new Point(70, 276), Size = new Size(300, 36), FlatStyle = FlatStyle.Flat, BackColor = Azul, ForeColor = Color.White, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), Cursor = Cursors.Hand };
            btnInstalar.FlatAppearance.BorderSize = 0;
            btnInstalar.Click += async (s, e) => await InstalarAsync();      // Enter en un textbox ya ejecuta el botón por defecto
            AcceptButton = btnInstalar;                                           // (sirve aunque el foco no esté en el botón: escribir los códigos y apretar Enter instala)

            barra = new ProgressBar { Location = new Point(20, 330), Size = new Size(400, 14), Visible = false };
            lblEstado = new Label { Location = new Point(20, 350), Size = new Size(400, 40), ForeColor = Gris, TextAlign = ContentAlignment.TopCenter };

            Controls.AddRange(new Control[] { pic, lblT, lblS, lbl1, txtEmpresa, lbl2, txtCodigo, btnInstalar, barra, lblEstado });
        }

        /// <summary>
        /// Shows a status text and the progress bar. A percentage gives a continuous bar, and null
        /// gives a marquee for steps of unknown length.
        /// </summary>
        private void Estado(string texto, int? porcentaje = null)
        {
            // Off the UI thread, it reposts itself with BeginInvoke and returns at once, so the
            // label and bar are only touched on the thread that owns them.
            if (InvokeRequired) { BeginInvoke((Action)(() => Estado(texto, porcentaje))); return; }
            lblEstado.Text = texto;
            barra.Visible = true;
            // The value is clamped to the bar's 0–100 range, so 120 shows as 100 and -5 as 0.
            if (porcentaje != null) { barra.Style = ProgressBarStyle.Continuous; barra.Value = Math.Max(0, Math.Min(100, porcentaje.Value)); }
            else barra.Style = ProgressBarStyle.Marquee;
        }

        private async System.Threading.Tasks.Task InstalarAsync()
        {
            // The regex checks below repeat the key filters, because pasted text does not go
            // through KeyPress.
            var empresa = txtEmpresa.Text.Trim();
            var codigo = txtCodigo.Text.Trim().ToUpperInvariant();

            if (!Regex.IsMatch(empresa, @"^\d{1,9}$"))
            {
                Aviso("Ingresá el código de empresa (solo números).");
                txtEmpresa.Focus();
                return;
            }
            if (!Regex.IsMatch(codigo, @"^[0-9A-F]{4}$"))
            {
                Aviso("El código de instalación tiene 4 caracteres (números y letras de la A a la F).");
                txtCodigo.Focus();
                return;
            }

            // Controls are disabled before the first await, so a second click or Enter can't start
            // a parallel install. Only Error enables them again, because a successful run closes
            // the form.
            Habilitar(false);
            try
            {
                // OR-ing adds TLS 1.2 without turning off protocols that are already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;   // por si el .NET instalado es el 4.6
                using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) })
                {
                    // 1) Código de empresa + código de instalación → descarga DalraRio_{empresa}.zip (Config desde el CRM)
                    Estado("Verificando los códigos...");
                    // For company 123 this is DalraRio_123.zip in the user's temp folder.
                    var paquete = Path.Combine(Path.GetTempPath(), "DalraRio_" + empresa + ".zip");
                    // TrimEnd prevents a double slash when the base ends in one. For company 123
                    // and code 0A1F, the path part is /instalar/123?codigo=0A1F.
                    var url = CRM_URL.TrimEnd('/') + "/instalar/" + empresa + "?codigo=" + codigo;
                    // ResponseHeadersRead returns once the headers arrive, so Descargar can stream
                    // the body and show progress instead of waiting for a full buffer.
                    using (var r = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                    {
                        // 404 and 429 are turned into specific messages first. Any other failure
                        // status makes EnsureSuccessStatusCode throw HttpRequestException, which
                        // reaches the no-connection message.
                        if (r.StatusCode == HttpStatusCode.NotFound) throw new InstalacionException("El código de empresa o el código de instalación no son correctos. Revisalos e intentá de nuevo.");
                        if (r.StatusCode == (HttpStatusCode)429) throw new InstalacionException("Demasiados intentos con códigos incorrectos. Esperá media hora e intentá de nuevo.");
                        r.EnsureSuccessStatusCode();
                        await Descargar(r, paquete, "Descargando la configuración de la empresa");
                    }
                    // A denied write here or during extraction surfaces as
                    // UnauthorizedAccessException and gets the run-as-administrator message.
                    Directory.CreateDirectory(BASE_PATH);
                    Estado("Copiando la configuración en " + BASE_PATH + "...");
                    Extraer(paquete, BASE_PATH);
                    File.Delete(paquete);

                    // 2) Empresa → descarga {empresa}/publish.zip (paquete del sistema)
                    var publish = Path.Combine(Path.GetTempPath(), "publish_" + empresa + ".zip");
                    // For company 123 this requests 123/publish.zip under UPDATE_URL.
                    var urlUp = UPDATE_URL.TrimEnd('/') + "/" + empresa + "/" + PUBLISH_ZIP;
                    using (var r = await http.GetAsync(urlUp, HttpCompletionOption.ResponseHeadersRead))
                    {
                        if (r.StatusCode == HttpStatusCode.NotFound) throw new InstalacionException("Todavía no está publicada la versión del sistema para la empresa " + empresa + ". Avisanos y la habilitamos.");
                        r.EnsureSuccessStatusCode();
                        await Descargar(r, publish, "Descargando el sistema");
                    }
                    if (Directory.Exists(UPDATE_PATH)) Directory.Delete(UPDATE_PATH, true); // sin restos de un paquete anterior: su setup.exe no se elige en lugar del nuevo
                    Directory.CreateDirectory(UPDATE_PATH);
                    Estado("Preparando la instalación...");
                    Extraer(publish, UPDATE_PATH);       // setup.exe queda en C:\DalraRio\Update (raíz del zip o en subcarpeta)
                    File.Delete(publish);
                }

                // 3) Ejecuta setup.exe y espera a que termine
                Estado("Instalando el sistema...");
                // The setup runs on a pool thread so WaitForExit does not freeze the window.
                // Exceptions thrown there are rethrown at this await and reach the same catch
                // blocks.
                await System.Threading.Tasks.Task.Run(() => EjecutarSetup());

                // After the await the code is back on the UI thread, so the controls are set
                // directly.
                barra.Visible = false;
                lblEstado.Text = "Instalación terminada.";
                MessageBox.Show(this, "¡Listo! El sistema quedó instalado en esta computadora.\nAl abrirlo por primera vez se configura la terminal.", "Instalación terminada", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Closing the only form ends Application.Run in Main, and with it the program.
                Close();
            }
            catch (InstalacionException ex) { Error(ex.Message); }
            catch (HttpRequestException ex) { Error("No se pudo conectar con el servidor. Revisá la conexión a internet.\n\n" + ex.Message); }
            catch (UnauthorizedAccessException) { Error("No hay permiso para escribir en " + BASE_PATH + ". Ejecutá el instalador como administrador."); }
            catch (Exception ex) { Error("Error durante la instalación: " + ex.Message); }
        }

        /// <summary>
        /// Copies the response body into destino in 81920-byte chunks and reports progress under
        /// the given text. The caller still owns and disposes the response.
        /// </summary>
        private async System.Threading.Tasks.Task Descargar(HttpResponseMessage r, string destino, string texto)
        {
            // This is null when the server sends no Content-Length. Then only megabytes are shown,
            // next to a marquee bar.
            var total = r.Content.Headers.ContentLength;
            using (var origen = await r.Content.ReadAsStreamAsync())
            using (var archivo = File.Create(destino))
            {
                var buffer = new byte[81920];
                long leidos = 0;
                // ultimo starts at -1 so that even 0% is reported on the first chunk.
                int ultimo = -1, n;
                while ((n = await origen.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await archivo.WriteAsync(buffer, 0, n);
                    leidos += n;
                    // Without a usable length, the else branch reports once each MiB boundary is
                    // crossed. With full 81920-byte reads, 13 reads give 1,064,960 bytes, whose
                    // remainder 16,384 is less than n, so it reports. After 12 reads, 983,040 does
                    // not.
                    if (total != null && total > 0)
                    {
                        // For 5 MB read out of 10 MB, p is 50. Comparing with ultimo limits the
                        // updates to one per percent.
                        int p = (int)(leidos * 100 / total.Value);
                        if (p != ultimo) { ultimo = p; Estado(texto + "... " + p + "% (" + (leidos / 1048576.0).ToString("0.0") + " MB)", p); }
                    }
                    else if (leidos % (1024 * 1024) < n)
                        Estado(texto + "... " + (leidos / 1048576.0).ToString("0.0") + " MB");
                }
            }
        }

        /// <summary>
        /// Extracts every entry of the zip under carpeta, overwriting existing files and skipping
        /// entries whose resolved path leaves that folder.
        /// </summary>
        private static void Extraer(string zip, string carpeta)
        {
            // The trailing separator stops a sibling such as C:\DalraRioX from passing the prefix
            // test meant for C:\DalraRio.
            var baseDir = Path.GetFullPath(carpeta).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (var archive = ZipFile.OpenRead(zip))
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // GetFullPath resolves ".." segments, so the check below compares the real
                    // target path.
                    var destino = Path.GetFullPath(Path.Combine(baseDir, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    if (!destino.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)) continue; // zip-slip: descartar rutas que escapan de la carpeta destino
                    if (string.IsNullOrEmpty(entry.Name)) { Directory.CreateDirectory(destino); continue; } // entrada de carpeta
                    Directory.CreateDirectory(Path.GetDirectoryName(destino));
                    if (File.Exists(destino)) File.SetAttributes(destino, FileAttributes.Normal); // quita el solo-lectura del config existente
                    entry.ExtractToFile(destino, true);
                }
        }

        /// <summary>
        /// Runs on a pool thread from InstalarAsync. It blocks until the setup process exits and
        /// reports every failure as InstalacionException.
        /// </summary>
        private static void EjecutarSetup()
        {
            // Comparing full path lengths prefers the shallowest copy, so Update\setup.exe wins
            // over Update\app\setup.exe.
            var setup = Directory.GetFiles(UPDATE_PATH, SETUP_EXE, SearchOption.AllDirectories).OrderBy(f => f.Length).FirstOrDefault(); // el de ruta más corta
            if (setup == null) throw new InstalacionException("El paquete del sistema no trae setup.exe.");
            // The "runas" verb with shell execute asks UAC for elevation. If the user cancels the
            // prompt, Process.Start throws, and the general catch in InstalarAsync handles it.
            var psi = new ProcessStartInfo
            {
                FileName = setup,
                WorkingDirectory = Path.GetDirectoryName(setup),
                UseShellExecute = true,      // para que UAC pueda pedir elevación si el setup la necesita
                Verb = "runas"
            };
            using (var p = Process.Start(psi))
            {
                if (p == null) throw new InstalacionException("No se pudo iniciar el instalador del sistema.");
                p.WaitForExit();
                // Any non-zero exit code counts as a failed install, and the code is shown to the
                // user.
                if (p.ExitCode != 0) throw new InstalacionException("El instalador del sistema terminó con error (" + p.ExitCode + ").");
            }
        }

        private void Habilitar(bool si)
        {
            // The chained assignment switches both text boxes and the button together.
            txtEmpresa.Enabled = txtCodigo.Enabled = btnInstalar.Enabled = si;
            UseWaitCursor = !si;
        }

        private void Aviso(string texto) => MessageBox.Show(this, texto, "Instalador DalraRio", MessageBoxButtons.OK, MessageBoxIcon.Warning);

        /// <summary>
        /// Restores the form to its idle state, so the user can correct the codes and press
        /// Instalar again.
        /// </summary>
        private void Error(string texto)
        {
            Habilitar(true);
            barra.Visible = false;
            lblEstado.Text = "";
            MessageBox.Show(this, texto, "Instalador DalraRio", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Its message is written for the user and shown as is, while other exceptions get a
        /// generic prefix or a mapped message.
        /// </summary>
        private class InstalacionException : Exception { public InstalacionException(string m) : base(m) { } }
    }

    internal static class Program
    {
        /// <summary>
        /// Windows Forms and its dialogs need the main thread to be single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // The check runs before any form exists, so the warning is shown as an ownerless
            // message box.
            if (!CheckNetFramework())
            {
                MessageBox.Show("Este programa requiere .NET Framework 4.7.2 o superior.\nPor favor, instale .NET Framework 4.7.2 y vuelva a ejecutar el programa.", "Requisito no cumplido", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FormInstalador());
        }
        private static bool CheckNetFramework()
        {
            // This reads the 32-bit registry view. If the key is missing, ndpKey is null, the ?.
            // yields null, and the check returns false.
            using (var ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
            {
                var releaseKey = ndpKey?.GetValue("Release");
                // Release is stored as a DWORD, which GetValue returns as an int, so the cast
                // holds for that value type.
                return releaseKey != null && (int)releaseKey >= 461808; // 461808 = .NET Framework 4.7.2
            }
        }
    }
}
