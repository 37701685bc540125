// Stand-in del CRM y del sitio público de actualización (los servidores reales no se alcanzan desde esta máquina).
// Uso: mono Servidor.exe {puerto} {carpeta de datos}   (escucha en 127.0.0.1)
//   GET /instalar/{empresa}?codigo={codigo} → zip con datos/crm/{empresa}/config (el código está en datos/crm/{empresa}/codigo.txt)
//   GET /{empresa}/publish.zip              → datos/actualizar/{empresa}/publish.zip
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;

namespace DalraRio.Stubs
{
    internal static class Servidor
    {
        private static readonly Dictionary<string, List<DateTime>> Fallos = new Dictionary<string, List<DateTime>>(); // códigos incorrectos por empresa

        static void Main(string[] args)
        {
            var datos = Path.GetFullPath(args[1]);
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            http.Start();
            Console.WriteLine("Escuchando en http://127.0.0.1:" + args[0] + "/");
            while (true)
            {
                var ctx = http.GetContext();
                var partes = ctx.Request.Url.AbsolutePath.Trim('/').Split('/');
                var publicado = Path.Combine(datos, "actualizar", partes[0], "publish.zip");
                byte[] respuesta = null;
                if (partes.Length == 2 && partes[0] == "instalar")
                    respuesta = Crm(Path.Combine(datos, "crm", partes[1]), ctx);
                else if (partes.Length == 2 && partes[1] == "publish.zip" && File.Exists(publicado))
                    respuesta = File.ReadAllBytes(publicado);
                if (respuesta != null)
                {
                    ctx.Response.ContentLength64 = respuesta.Length;   // el instalador muestra el porcentaje con esto
                    ctx.Response.OutputStream.Write(respuesta, 0, respuesta.Length);
                }
                else if (ctx.Response.StatusCode == 200) ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        }

        private static byte[] Crm(string carpeta, HttpListenerContext ctx)
        {
            var archivoCodigo = Path.Combine(carpeta, "codigo.txt");
            if (!File.Exists(archivoCodigo)) return null;   // empresa desconocida: 404
            if (!Fallos.TryGetValue(carpeta, out var fallos)) Fallos[carpeta] = fallos = new List<DateTime>();
            fallos.RemoveAll(f => DateTime.UtcNow - f > TimeSpan.FromMinutes(30));
            if (fallos.Count >= 5) { ctx.Response.StatusCode = 429; return null; }   // 5 códigos incorrectos en media hora
            if (!string.Equals(File.ReadAllText(archivoCodigo).Trim(), ctx.Request.QueryString["codigo"], StringComparison.OrdinalIgnoreCase))
            {
                fallos.Add(DateTime.UtcNow);
                return null;
            }
            var zip = Path.GetTempFileName();
            File.Delete(zip);
            ZipFile.CreateFromDirectory(Path.Combine(carpeta, "config"), zip);   // el zip se arma en el momento con la config de la empresa
            var bytes = File.ReadAllBytes(zip);
            File.Delete(zip);
            return bytes;
        }
    }
}
