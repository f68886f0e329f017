// Tests of the update window against an HTTP server on 127.0.0.1 that the test starts, and of the
// manifest, path and record rules. Needs a display (Xvfb).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace RakionActualizador
{
    /// <summary>
    /// Each test runs on a new instance, so each gets its own temporary install root, an empty set
    /// of served files and its own loopback listener; Dispose closes the listener and deletes the
    /// root.
    /// </summary>
    public sealed class Pruebas : IDisposable
    {
        private readonly string raiz = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Files the fake server serves, keyed by relative path with their text as content; the
        /// manifest's f lines are also built from this map.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, string> archivos =
            new System.Collections.Generic.Dictionary<string, string>();
        /// <summary>
        /// Every path requested, in arrival order, so tests can assert which files were actually
        /// downloaded; Atender runs on listener threads, hence the lock there.
        /// </summary>
        private readonly System.Collections.Generic.List<string> pedidos = new System.Collections.Generic.List<string>();
        private readonly HttpListener servidor = new HttpListener();
        private readonly string direccion;
        /// <summary>
        /// Raw manifest lines inserted after the header; an extra line ending in "-\t" + path +
        /// "\n" replaces the generated f line for that path.
        /// </summary>
        private string extra = "";

        public Pruebas()
        {
            // Port 0 lets the system choose a free loopback port; the TcpListener is stopped at
            // once so HttpListener can bind that port.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            direccion = "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port + "/";
            l.Stop();
            servidor.Prefixes.Add(direccion);
            servidor.Start();
            servidor.BeginGetContext(Atender, null);
            Directory.CreateDirectory(raiz);
        }

        /// <summary>
        /// Serves the files, and a manifest built from them with real hashes, save those that an
        /// extra f line lists; else 404.
        /// </summary>
        private void Atender(IAsyncResult r)
        {
            HttpListenerContext c;
            // The next accept is queued before this request is handled; once the listener is
            // closed, EndGetContext throws and the loop ends quietly.
            try { c = servidor.EndGetContext(r); servidor.BeginGetContext(Atender, null); }
            catch (Exception) { return; }
            // Drops the leading '/' and undoes the per-segment escaping that Bajar applies, giving
            // the same key as in archivos.
            string rel = Uri.UnescapeDataString(c.Request.Url.AbsolutePath.Substring(1)), texto;
            lock (pedidos) pedidos.Add(rel);
            if (rel == "manifiesto.txt")
            {
                // Files ending in .ini get flag m (Modificable), the rest "-"; the size is the
                // character count, which equals the UTF-8 byte count only because every test uses
                // ASCII text.
                StringBuilder m = new StringBuilder("RAKION-MANIFIESTO\t1\nversion\t3\nlanzar\tjuego/j.sh\n" + extra);
                foreach (var a in archivos)
                    if (!extra.Contains("-\t" + a.Key + "\n")) m.Append("f\t" + Sha(a.Value) + "\t" + a.Value.Length + "\t" + (a.Key.EndsWith(".ini") ? "m" : "-") + "\t" + a.Key + "\n");
                texto = m.ToString();
            }
            else if (!archivos.TryGetValue(rel, out texto)) c.Response.StatusCode = 404;
            byte[] b = Encoding.UTF8.GetBytes(texto ?? "");
            c.Response.OutputStream.Write(b, 0, b.Length);
            c.Response.Close();
        }

        private static string Sha(string s)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "");
        }

        private bool Actualizar()
        {
            pedidos.Clear();
            // Calls Actualizar directly on the test thread instead of through Shown; reading
            // Handle creates the window handle that Avisar's BeginInvoke needs.
            using (Ventana v = new Ventana(new string[0]) { Raiz = raiz, Servidor = direccion })
            {
                IntPtr h = v.Handle;
                return v.Actualizar();
            }
        }

        /// <summary>
        /// Shows the window as the program does and waits until Jugar is enabled or 5 s pass.
        /// </summary>
        private static Button Abrir(Ventana v)
        {
            Button jugar = null;
            // Keeps the last Button among the controls, which is jugar.
            foreach (Control c in v.Controls) jugar = c as Button ?? jugar;
            v.Show();
            // Pumps messages so the worker's BeginInvoke posts run: at most 100 rounds of 50 ms.
            for (int i = 0; i < 100 && !jugar.Enabled; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
            return jugar;
        }

        /// <summary>
        /// Writes juego/j.sh, a game that records its first two arguments in args.txt.
        /// </summary>
        private string Juego()
        {
            // Writing "$1|$2" shows how Iniciar quoted the arguments: "-x" and "dos palabras" must
            // arrive as exactly two arguments.
            string j = "#!/bin/sh\necho \"$1|$2\" > args.txt\n";
            Directory.CreateDirectory(Ruta("juego"));
            File.WriteAllText(Ruta("juego/j.sh"), j);
            // The script needs the execute bit, because Iniciar starts it directly with
            // UseShellExecute false.
            System.Diagnostics.Process.Start("chmod", "+x " + Ruta("juego/j.sh")).WaitForExit();
            return j;
        }

        private string Ruta(string rel)
        {
            return Path.Combine(raiz, rel);
        }

        private string Local(string rel)
        {
            return File.ReadAllText(Ruta(rel));
        }

        public void Dispose()
        {
            servidor.Close();
            Directory.Delete(raiz, true);
        }

        [Fact]
        public void LaVentanaActualizaAlAbrirseYJugarIniciaElJuego()
        {
            // j.sh already exists locally with the served content, so Revisar accepts it by its
            // SHA-256 instead of downloading it.
            archivos["juego/j.sh"] = Juego();
            archivos["juego/a.txt"] = "uno";
            using (Ventana v = new Ventana(new[] { "-x", "dos palabras" }) { Raiz = raiz, Servidor = direccion })
            {
                // Jugar closes a window opened with Show, and closing disposes it.
                Abrir(v).PerformClick();
                Assert.True(v.IsDisposed);
            }
            Assert.Equal("uno", Local("juego/a.txt"));
            // The game starts asynchronously, so this waits up to 5 s for args.txt.
            for (int i = 0; i < 50 && !File.Exists(Ruta("juego/args.txt")); i++) System.Threading.Thread.Sleep(100);
            Assert.Equal("-x|dos palabras\n", Local("juego/args.txt"));
        }

        [Fact]
        public void SinServidorLaVentanaAvisaYDejaJugar()
        {
            archivos["juego/j.sh"] = Juego();
            // This first run records lanzar; after the server is closed, the failed update still
            // allows Jugar because of that record.
            Actualizar();
            servidor.Close();
            using (Ventana v = new Ventana(new string[0]) { Raiz = raiz, Servidor = direccion })
            {
                Assert.True(Abrir(v).Enabled);
                // Controls[0] is the status label, the first control added.
                Assert.StartsWith("No se pudo actualizar", v.Controls[0].Text);
            }
        }

        [Fact]
        public void InstalaVerificaYRespetaLoModificable()
        {
            archivos["juego/a.txt"] = "uno";
            archivos["juego/datos/b.txt"] = "dos";
            archivos["juego/c.ini"] = "tres";
            Assert.False(Actualizar());
            Assert.Equal("dos", Local("juego/datos/b.txt"));
            Estado e = Estado.Leer(Ruta("juego/_actualizador/estado.txt"));
            Assert.Equal(3, e.Version);
            Assert.Equal(3, e.Archivos.Count);

            // Each record matches size, hash and write time, so only the manifest is fetched.
            Actualizar();
            Assert.Equal(new[] { "manifiesto.txt" }, pedidos);

            archivos["juego/a.txt"] = "uno nuevo";
            archivos["juego/c.ini"] = "tres nuevo";
            // c.ini is Modificable and exists, so the local edit is kept and the file is not even
            // requested.
            File.WriteAllText(Ruta("juego/c.ini"), "mio");
            Actualizar();
            Assert.Equal(new[] { "manifiesto.txt", "juego/a.txt" }, pedidos);
            Assert.Equal("uno nuevo", Local("juego/a.txt"));
            Assert.Equal("mio", Local("juego/c.ini"));
        }

        [Fact]
        public void UnArchivoSinRegistroQueCoincideNoSeBaja()
        {
            archivos["juego/a.txt"] = "uno";
            Directory.CreateDirectory(Ruta("juego"));
            File.WriteAllText(Ruta("juego/a.txt"), "uno");
            // With no record, a matching size and SHA-256 are enough; the file is recorded and not
            // downloaded.
            Actualizar();
            Assert.Equal(new[] { "manifiesto.txt" }, pedidos);
        }

        [Fact]
        public void MoverLlevaElArchivoYSuRegistro()
        {
            archivos["juego/viejo.txt"] = "uno";
            Actualizar();
            archivos.Clear();
            archivos["juego/otra/nuevo.txt"] = "uno";
            extra = "mover\tjuego/viejo.txt\tjuego/otra/nuevo.txt\n";
            Actualizar();
            // The file and its record move together, and File.Move keeps the write time, so the
            // new path matches and is not downloaded.
            Assert.Equal(new[] { "manifiesto.txt" }, pedidos);
            Assert.False(File.Exists(Ruta("juego/viejo.txt")));
            Assert.Equal("uno", Local("juego/otra/nuevo.txt"));
        }

        [Fact]
        public void LosFallosLleganComoFalloVisible()
        {
            extra = "f\t" + Sha("x") + "\t1\t-\tjuego/falta.txt\n";
            // The 404 leaves Parallel.ForEach wrapped in AggregateException; Actualizar unwraps
            // it, and with no earlier install Jugar stays disabled.
            FalloVisible f = Assert.Throws<FalloVisible>(() => Actualizar());
            Assert.Contains("el servidor no tiene juego/falta.txt", f.Message);
            Assert.False(f.PuedeJugar);

            // The size 4 matches "malo" but the hash does not, so the temporary download is
            // deleted and nothing is put in place.
            extra = "f\t" + Sha("otro") + "\t4\t-\tjuego/mal.txt\n";
            archivos["juego/mal.txt"] = "malo";
            Assert.Contains("no coincide", Assert.Throws<FalloVisible>(() => Actualizar()).Message);
            Assert.False(File.Exists(Ruta("juego/mal.txt")));
        }

        [Fact]
        public void SeCambiaElActualizadorSoloCuandoDifiere()
        {
            archivos["Actualizador.exe"] = "nuevo";
            archivos["juego/a.txt"] = "uno";
            extra = "actualizador\tActualizador.exe\n";
            File.WriteAllText(Ruta("Actualizador.exe"), "viejo");
            // The swap returns true before any move or file check, so a.txt is not fetched on this
            // run.
            Assert.True(Actualizar());
            Assert.Equal("nuevo", Local("Actualizador.exe"));
            Assert.Equal("viejo", Local("juego/_actualizador/actualizador.viejo"));
            Assert.False(File.Exists(Ruta("juego/a.txt")));

            // Now the updater matches; this run removes actualizador.viejo and installs the
            // remaining files.
            Assert.False(Actualizar());
            Assert.False(File.Exists(Ruta("juego/_actualizador/actualizador.viejo")));
            Assert.Equal("uno", Local("juego/a.txt"));
        }

        [Fact]
        public void ManifiestoRechazaLoMalformado()
        {
            string bien = "RAKION-MANIFIESTO\t1\r\nlanzar\tjuego/j.exe\r\nversion\t2\r\n";
            // CRLF endings and any order of header lines are accepted; the path is the rest of the
            // line after the fourth tab, so it may contain a tab.
            Manifiesto m = Manifiesto.Leer(bien + "f\t" + Sha("a") + "\t1\tm\tjuego/con\ttab\r\n");
            Assert.Equal("juego/con\ttab", m.Archivos[0].Ruta);
            Assert.True(m.Archivos[0].Modificable);
            foreach (string malo in new[]
            {
                "OTRO\t1\nversion\t2\nlanzar\tjuego/j.exe\n",
                "RAKION-MANIFIESTO\t1\nlanzar\tjuego/j.exe\n",
                bien + "f\tcorto\t1\t-\tjuego/a\n",
                bien + "mover\tjuego/a\n",
                bien + "mover\tjuego/a\tb.txt\n",
                bien + "f\t" + Sha("a") + "\t1\t-\tjuego/../a\n",
            })
                Assert.Throws<InvalidDataException>(() => Manifiesto.Leer(malo));
        }

        [Fact]
        public void RutasYEstadoRechazanLoMalo()
        {
            Rutas.Validar("Actualizador.exe");
            Rutas.Validar("juego/datos/a.pak");
            // Only the root updater and paths under juego pass; empty segments, "." and "..",
            // backslashes, drive colons and the updater's own folder (also written with a trailing
            // space) are rejected.
            foreach (string mala in new[] { "", "/a", "juego\\a", "c:a", "juego//a", "datos/a", "juego/_actualizador/x", "juego/_actualizador", "juego/_actualizador /x", "juego/./a" })
                Assert.Throws<InvalidDataException>(() => Rutas.Validar(mala));
            Assert.Throws<InvalidDataException>(() => Rutas.Simple(raiz, "../fuera"));
            Assert.Throws<InvalidDataException>(() => Rutas.Simple(raiz, "."));
            // A non-numeric version makes Leer ignore the record, so even its lanzar comes back
            // null.
            File.WriteAllText(Ruta("estado.txt"), "RAKION-ESTADO\t1\nlanzar\tjuego/j.exe\nversion\tx\n");
            Assert.Null(Estado.Leer(Ruta("estado.txt")).Lanzar);
        }
    }
}
