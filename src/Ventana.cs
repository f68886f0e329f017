/*
 * The update window. On a background thread it downloads the manifest from the servidor setting,
 * updates the updater itself when its entry changed, applies the moves, brings every file up to
 * date (several downloads at once), saves the install record and enables Jugar. Every failure is
 * shown in the window as a FalloVisible.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RakionActualizador
{
    /// <summary>
    /// La ventana del actualizador.
    /// </summary>
    internal sealed class Ventana : Form
    {
        /// <summary>
        /// Install root: the running program's folder.
        /// </summary>
        internal string Raiz = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Base address of the update server, ending in '/'.
        /// </summary>
        internal string Servidor = ConfigurationManager.AppSettings["servidor"];
        private readonly string[] argumentos;
        private readonly Label texto = new Label { Left = 12, Top = 12, Width = 396, Text = "Buscando actualizaciones..." };
        private readonly ProgressBar barra = new ProgressBar { Left = 12, Top = 40, Width = 396 };
        private readonly Button jugar = new Button { Left = 318, Top = 75, Text = "Jugar", Enabled = false };
        private Estado estado = new Estado();
        private Manifiesto manifiesto;

        public Ventana(string[] args)
        {
            argumentos = args;
            Text = "Actualizador";
            ClientSize = new System.Drawing.Size(420, 110);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            Controls.AddRange(new Control[] { texto, barra, jugar });
            jugar.Click += delegate { Jugar(); };
            Shown += delegate { new Thread(Trabajar) { IsBackground = true }.Start(); };
        }

        private void Trabajar()
        {
            string mensaje = "Listo para jugar.";
            bool puedeJugar = true, reiniciar = false;
            try { reiniciar = Actualizar(); }
            catch (FalloVisible f) { mensaje = f.Message; puedeJugar = f.PuedeJugar; }
            BeginInvoke((Action)delegate
            {
                if (reiniciar) { Iniciar(manifiesto.Actualizador); Close(); return; }
                texto.Text = mensaje;
                jugar.Enabled = puedeJugar;
            });
        }

        /// <summary>
        /// Runs the whole update. Returns true when a new updater was put in place and must be
        /// started instead; any failure comes out as a FalloVisible that allows Jugar when an
        /// earlier install is recorded.
        /// </summary>
        internal bool Actualizar()
        {
            string archivoEstado = Interna("estado.txt");
            estado = Estado.Leer(archivoEstado);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(archivoEstado));
                // The old updater may still be closing; a later start removes it then.
                try { File.Delete(Interna("actualizador.viejo")); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                Bajar("manifiesto.txt", Interna("manifiesto.txt"));
                Manifiesto m = Manifiesto.Leer(File.ReadAllText(Interna("manifiesto.txt"), Encoding.UTF8));
                manifiesto = m;
                if (CambiarActualizador(m)) return true;
                foreach (var t in m.Mover) Mover(t.Item1, t.Item2);
                int hechos = 0;
                Parallel.ForEach(m.Archivos, new ParallelOptions { MaxDegreeOfParallelism = 8 }, e =>
                {
                    Revisar(e);
                    Avisar(Interlocked.Increment(ref hechos), m.Archivos.Count);
                });
                estado.Version = m.Version;
                estado.Lanzar = m.Lanzar;
                estado.Actualizador = m.Actualizador;
                estado.Guardar(archivoEstado);
                return false;
            }
            catch (Exception e)
            {
                if (e is AggregateException) e = ((AggregateException)e).InnerExceptions[0];
                throw new FalloVisible("No se pudo actualizar: " + e.Message, estado.Lanzar != null);
            }
        }

        /// <summary>
        /// The updater is the manifest's actualizador file under the install root. When its entry
        /// differs, the new one is downloaded, the running one set aside and the new one put in
        /// its place.
        /// </summary>
        private bool CambiarActualizador(Manifiesto m)
        {
            Entrada propia = m.Archivos.Find(e => string.Equals(e.Ruta, m.Actualizador, StringComparison.OrdinalIgnoreCase));
            if (propia == null) return false;
            string exe = Rutas.Completa(Raiz, propia.Ruta);
            if (File.Exists(exe) && Igual(Sha(exe), propia.Sha)) return false;
            string nuevo = Descargar(propia);
            File.Delete(Interna("actualizador.viejo"));
            if (File.Exists(exe)) File.Move(exe, Interna("actualizador.viejo"));
            File.Move(nuevo, exe);
            return true;
        }

        private void Mover(string origen, string destino)
        {
            string a = Rutas.Completa(Raiz, origen), b = Rutas.Completa(Raiz, destino);
            if (!File.Exists(a)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(b));
            File.Delete(b);
            File.Move(a, b);
            Estado.Item item;
            if (estado.Archivos.TryGetValue(origen, out item))
            {
                estado.Archivos.Remove(origen);
                estado.Archivos[destino] = item;
            }
        }

        /// <summary>
        /// Keeps the file when its record or its SHA-256 shows it current, or when it is
        /// Modificable and exists; else downloads it and puts it in place.
        /// </summary>
        private void Revisar(Entrada e)
        {
            string archivo = Rutas.Completa(Raiz, e.Ruta);
            FileInfo info = new FileInfo(archivo);
            if (info.Exists)
            {
                Estado.Item item;
                lock (estado) estado.Archivos.TryGetValue(e.Ruta, out item);
                if (item != null && Igual(item.Sha, e.Sha) && item.Tam == info.Length &&
                    item.Fecha == info.LastWriteTimeUtc.Ticks) return;
                if (e.Modificable) return;
                if (info.Length == e.Tam && Igual(Sha(archivo), e.Sha)) { Anotar(e, info); return; }
            }
            string nuevo = Descargar(e);
            Directory.CreateDirectory(Path.GetDirectoryName(archivo));
            File.Delete(archivo);
            File.Move(nuevo, archivo);
            Anotar(e, new FileInfo(archivo));
        }

        private void Anotar(Entrada e, FileInfo info)
        {
            lock (estado)
                estado.Archivos[e.Ruta] = new Estado.Item { Sha = e.Sha, Tam = info.Length, Fecha = info.LastWriteTimeUtc.Ticks };
        }

        /// <summary>
        /// Downloads an entry into juego/_actualizador/, checks its size and SHA-256 and returns
        /// the downloaded file.
        /// </summary>
        private string Descargar(Entrada e)
        {
            string tmp = Interna(Guid.NewGuid().ToString("N") + ".tmp");
            Bajar(e.Ruta, tmp);
            if (new FileInfo(tmp).Length != e.Tam || !Igual(Sha(tmp), e.Sha))
            {
                File.Delete(tmp);
                throw new InvalidDataException("el archivo bajado no coincide: " + e.Ruta);
            }
            return tmp;
        }

        /// <summary>
        /// Throws NoEstaEnElServidor when the server answers 404.
        /// </summary>
        private void Bajar(string rel, string destino)
        {
            try
            {
                using (WebClient web = new WebClient())
                    web.DownloadFile(Servidor + string.Join("/", Array.ConvertAll(rel.Split('/'), Uri.EscapeDataString)), destino);
            }
            catch (WebException ex)
            {
                HttpWebResponse r = ex.Response as HttpWebResponse;
                if (r != null && r.StatusCode == HttpStatusCode.NotFound)
                    throw new NoEstaEnElServidor("el servidor no tiene " + rel);
                throw;
            }
        }

        private void Avisar(int hechos, int total)
        {
            BeginInvoke((Action)delegate
            {
                // Posts may arrive out of order, so the bar never goes back.
                barra.Maximum = total;
                barra.Value = Math.Max(barra.Value, hechos);
                texto.Text = "Revisando archivos: " + hechos + " de " + total;
            });
        }

        /// <summary>
        /// Starts the installed game with the updater's own arguments and closes the window.
        /// </summary>
        internal void Jugar()
        {
            try { Iniciar(estado.Lanzar); }
            catch (Exception e) { texto.Text = "No se pudo iniciar el juego: " + e.Message; return; }
            Close();
        }

        private void Iniciar(string rel)
        {
            string ruta = Rutas.Simple(Raiz, rel);
            string args = string.Join(" ", Array.ConvertAll(argumentos, a => "\"" + a + "\""));
            Process.Start(new ProcessStartInfo(ruta, args) { WorkingDirectory = Path.GetDirectoryName(ruta), UseShellExecute = false });
        }

        private string Interna(string nombre)
        {
            return Rutas.Completa(Raiz, Rutas.Interna + nombre);
        }

        private static string Sha(string archivo)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream f = File.OpenRead(archivo))
                return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "");
        }

        private static bool Igual(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
