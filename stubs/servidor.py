#!/usr/bin/env python3
"""Stand-in for the update server: serves a folder over HTTP on 127.0.0.1 (a missing file answers
404) and writes the folder's manifiesto.txt from the files themselves each time it is asked for.
Usage: servidor.py FOLDER [--version N] [--lanzar REL] [--actualizador REL] [--m REL]...
[--mover FROM TO]... [--puerto 8000]"""
import argparse, functools, hashlib, http.server, os

a = argparse.ArgumentParser()
a.add_argument("carpeta")
a.add_argument("--version", default="1")
a.add_argument("--lanzar", default="juego/Juego.exe")
a.add_argument("--actualizador", default="Actualizador.exe")
a.add_argument("--m", action="append", default=[], help="a file the user may change")
a.add_argument("--mover", nargs=2, action="append", default=[])
a.add_argument("--puerto", type=int, default=8000)
o = a.parse_args()


def escribir_manifiesto():
    lineas = ["RAKION-MANIFIESTO\t1", "version\t" + o.version, "lanzar\t" + o.lanzar,
              "actualizador\t" + o.actualizador] + ["mover\t%s\t%s" % tuple(p) for p in o.mover]
    for raiz, _, archivos in sorted(os.walk(o.carpeta)):
        for nombre in sorted(archivos):
            ruta = os.path.join(raiz, nombre)
            rel = os.path.relpath(ruta, o.carpeta).replace(os.sep, "/")
            if rel == "manifiesto.txt":
                continue
            datos = open(ruta, "rb").read()
            lineas.append("f\t%s\t%d\t%s\t%s" % (hashlib.sha256(datos).hexdigest(), len(datos),
                                                "m" if rel in o.m else "-", rel))
    with open(os.path.join(o.carpeta, "manifiesto.txt"), "w", encoding="utf-8", newline="\n") as f:
        f.write("\n".join(lineas) + "\n")


class Manejador(http.server.SimpleHTTPRequestHandler):
    def do_GET(self):
        if self.path == "/manifiesto.txt":
            escribir_manifiesto()
        super().do_GET()


http.server.ThreadingHTTPServer(("127.0.0.1", o.puerto),
                                functools.partial(Manejador, directory=o.carpeta)).serve_forever()
