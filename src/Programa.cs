/*
 * Parses the server's tab-separated manifest and the local tab-separated install record, checks
 * every path the manifest names against the game-folder rules, and opens the update window.
 * Manifiesto.Leer builds the file entries and move pairs, then passes each path to Rutas.Validar,
 * which throws InvalidDataException on the first bad one. Estado loads and rewrites the
 * installed-files record, keyed by relative path. Rutas.Simple and Completa turn a relative path
 * into an absolute one under a root folder and check the result again.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace RakionActualizador
{
    /// <summary>
    /// Archivo del manifiesto, listo para comparar.
    /// </summary>
    internal sealed class Entrada
    {
        /// <summary>
        /// Relative path with '/' separators, taken from the last field and checked by
        /// Rutas.Validar.
        /// </summary>
        public string Ruta;
        public string Sha;
        public long Tam;
        /// <summary>
        /// True when the flags field contains the letter m anywhere.
        /// </summary>
        public bool Modificable;
    }

    /// <summary>
    /// Manifiesto: que archivos hay y con que huella.
    /// </summary>
    internal sealed class Manifiesto
    {
        public int Version;
        public string Lanzar;
        public string Actualizador;
        public System.Collections.Generic.List<Entrada> Archivos =
            new System.Collections.Generic.List<Entrada>();
        /// <summary>
        /// Source and destination pairs; Leer requires both to start with juego/.
        /// </summary>
        public System.Collections.Generic.List<Tuple<string, string>> Mover =
            new System.Collections.Generic.List<Tuple<string, string>>();

        /// <summary>
        /// Throws InvalidDataException when the header is wrong, an f or mover line is malformed,
        /// version or lanzar is missing, or any path fails validation. Lines with unknown keys are
        /// skipped.
        /// </summary>
        public static Manifiesto Leer(string texto)
        {
            Manifiesto m = new Manifiesto();
            string[] lineas = texto.Split('\n');
            if (lineas.Length == 0 || !lineas[0].StartsWith("RAKION-MANIFIESTO\t1"))
                throw new InvalidDataException("el manifiesto no es valido");

            foreach (string cruda in System.Linq.Enumerable.Skip(lineas, 1))
            {
                // Removes the '\r' left by CRLF line endings, since the text is split on '\n'
                // only.
                string linea = cruda.TrimEnd('\r');
                if (linea.Length == 0) continue;
                // The limit of 5 keeps any tabs after the fourth one inside the path field.
                string[] p = linea.Split(new char[] { '\t' }, 5);
                switch (p[0])
                {
                    case "version":
                        m.Version = int.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "lanzar":
                        m.Lanzar = p[1];
                        break;
                    case "actualizador":
                        m.Actualizador = p[1];
                        break;
                    case "mover":
                        if (p.Length < 3) throw new InvalidDataException("linea mala en el manifiesto");
                        m.Mover.Add(Tuple.Create(p[1], p[2]));
                        break;
                    // Example: "f", a 64-character hash, "1024", "m" and "juego/data/a.pak" give
                    // Sha as sent, Tam 1024, Modificable true and Ruta "juego/data/a.pak".
                    case "f":
                        if (p.Length != 5 || p[1].Length != 64)
                            throw new InvalidDataException("linea mala en el manifiesto");
                        m.Archivos.Add(new Entrada
                        {
                            Sha = p[1],
                            Tam = long.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture),
                            Modificable = p[3].Contains("m"),
                            Ruta = p[4]
                        });
                        break;
                }
            }
            // Checked after the loop, so version and lanzar lines may appear in any order.
            if (m.Version <= 0 || string.IsNullOrEmpty(m.Lanzar))
                throw new InvalidDataException("al manifiesto le falta la version o el juego");

            // Revision dura: nada fuera de la carpeta de juego.
            foreach (var entrada in m.Archivos)
                Rutas.Validar(entrada.Ruta);
            Rutas.Validar(m.Lanzar);
            foreach (var t in m.Mover)
            {
                Rutas.Validar(t.Item1);
                Rutas.Validar(t.Item2);
                // Validar alone accepts single-segment names at the top level, so moves need this
                // extra prefix check.
                if (!t.Item1.StartsWith(Rutas.Juego, StringComparison.OrdinalIgnoreCase) ||
                    !t.Item2.StartsWith(Rutas.Juego, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("mover fuera de juego/ en el manifiesto");
            }
            if (m.Actualizador != null) Rutas.Validar(m.Actualizador);
            return m;
        }
    }

    /// <summary>
    /// Que tiene instalado.
    /// </summary>
    internal sealed class Estado
    {
        public int Version;
        public string Lanzar;
        public string Actualizador;
        /// <summary>
        /// Keys compare ordinally ignoring case, so paths that differ only in case share one entry
        /// and the later line wins.
        /// </summary>
        public readonly System.Collections.Generic.Dictionary<string, Item> Archivos =
            new System.Collections.Generic.Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);

        public sealed class Item
        {
            public string Sha;
            public long Tam;
            public long Fecha;
        }

        /// <summary>
        /// A missing file, a wrong header or any parse error gives an empty Estado instead of an
        /// exception.
        /// </summary>
        public static Estado Leer(string archivo)
        {
            Estado s = new Estado();
            try
            {
                if (!File.Exists(archivo)) return s;
                string[] lineas = File.ReadAllLines(archivo, Encoding.UTF8);
                if (lineas.Length == 0 || lineas[0] != "RAKION-ESTADO\t1") return s;
                foreach (string cruda in System.Linq.Enumerable.Skip(lineas, 1))
                {
                    // Uses the same five-field layout that Guardar writes, with the path last.
                    string[] p = cruda.Split(new char[] { '\t' }, 5);
                    if (p[0] == "version") s.Version = int.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture);
                    else if (p[0] == "lanzar") s.Lanzar = p[1];
                    else if (p[0] == "actualizador") s.Actualizador = p[1];
                    else if (p[0] == "f" && p.Length == 5)
                        s.Archivos[p[4]] = new Item
                        {
                            Sha = p[1],
                            Tam = long.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture),
                            Fecha = long.Parse(p[3], System.Globalization.CultureInfo.InvariantCulture)
                        };
                }
            }
            catch { return new Estado(); }
            return s;
        }

        /// <summary>
        /// Writes the whole record to a .tmp file first, then swaps it in with File.Replace, or
        /// File.Move when no old file exists, so Leer never sees a half-written file. The encoding
        /// has no byte-order mark, so the first line matches the header exactly.
        /// </summary>
        public void Guardar(string archivo)
        {
            StringBuilder sb = new StringBuilder("RAKION-ESTADO\t1\n");
            sb.Append("version\t").Append(Version.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
            if (Lanzar != null) sb.Append("lanzar\t").Append(Lanzar).Append('\n');
            if (Actualizador != null) sb.Append("actualizador\t").Append(Actualizador).Append('\n');
            foreach (var par in Archivos)
                sb.Append("f\t").Append(par.Value.Sha).Append('\t')
                  .Append(par.Value.Tam.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\t')
                  .Append(par.Value.Fecha.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\t')
                  .Append(par.Key).Append('\n');
            string tmp = archivo + ".tmp";
            File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
            if (File.Exists(archivo)) File.Replace(tmp, archivo, null);
            else File.Move(tmp, archivo);
        }
    }

    /// <summary>
    /// Forma de las rutas: que se puede tocar y de que forma.
    /// </summary>
    internal static class Rutas
    {
        public const string Juego = "juego/";
        public const string Interna = "juego/_actualizador/";

        /// <summary>
        /// Examples: "lanzador.exe" passes; "juego/../x" fails on the ".." segment; "datos/a.txt"
        /// fails because it has a slash and is outside juego/; "juego/_actualizador/x" fails
        /// because that folder is reserved, as do "juego/_actualizador" and "juego/_actualizador./x",
        /// which Windows resolves to it. Empty segments reject doubled or trailing slashes.
        /// </summary>
        public static void Validar(string r)
        {
            bool ok = r.Length > 0 && r.Length < 400
                      && !r.StartsWith("/") && !r.Contains("\\") && !r.Contains(":") && !r.Contains("\0");
            if (ok)
                foreach (string seg in r.Split('/'))
                    if (seg.Length == 0 || seg == "." || seg == "..") ok = false;
            if (ok &&
                ((string.Join("/", Array.ConvertAll(r.Split('/'), s => s.TrimEnd('.', ' '))) + "/").StartsWith(Interna, StringComparison.OrdinalIgnoreCase) ||
                 (!r.StartsWith(Juego, StringComparison.OrdinalIgnoreCase) && r.Contains("/"))))
                ok = false;
            if (!ok) throw new InvalidDataException("ruta no permitida en el manifiesto: " + r);
        }

        /// <summary>
        /// Example: raiz "C:\Rakion" and rel "juego/a.pak" give "C:\Rakion\juego\a.pak".
        /// GetFullPath resolves any ".." before the prefix check, and rel naming the root itself
        /// fails because a separator must follow it. Uses the platform's separator, so it works
        /// on Mono too.
        /// </summary>
        public static string Simple(string raiz, string rel)
        {
            char sep = Path.DirectorySeparatorChar;
            string combinado = Path.GetFullPath(Path.Combine(raiz, rel.Replace('/', sep)));
            if (!combinado.StartsWith(raiz.TrimEnd(sep) + sep, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("ruta fuera de la carpeta: " + rel);
            return combinado;
        }

        public static string Completa(string raiz, string rel)
        {
            return Larga(Simple(raiz, rel));
        }

        /// <summary>
        /// Adds the \\?\ long-path prefix; a UNC path \\server\share becomes \\?\UNC\server\share,
        /// and an already prefixed path is left alone. The prefix turns off Windows path
        /// normalization, so Completa calls Simple first. Off Windows the path is left alone.
        /// </summary>
        public static string Larga(string p)
        {
            if (Path.DirectorySeparatorChar != '\\') return p;
            if (p.StartsWith(@"\\?\")) return p;
            if (p.StartsWith(@"\\")) return @"\\?\UNC\" + p.Substring(2);
            return @"\\?\" + p;
        }
    }

    internal sealed class NoEstaEnElServidor : Exception
    {
        public NoEstaEnElServidor(string m) : base(m) { }
    }

    /// <summary>
    /// Un fallo que se le explica a la persona tal cual es.
    /// </summary>
    internal sealed class FalloVisible : Exception
    {
        /// <summary>
        /// False unless the constructor is given true.
        /// </summary>
        public bool PuedeJugar;
        public FalloVisible(string m, bool puedeJugar = false) : base(m) { PuedeJugar = puedeJugar; }
    }

    internal static class Programa
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // Allows up to 32 concurrent connections per host instead of the small default.
            ServicePointManager.DefaultConnectionLimit = 32;
            // Requests with a body are sent at once, without waiting for a 100-Continue reply.
            ServicePointManager.Expect100Continue = false;
            // Both calls must run before any control is created.
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            // Blocks until the window closes.
            System.Windows.Forms.Application.Run(new Ventana(args));
        }
    }
}
