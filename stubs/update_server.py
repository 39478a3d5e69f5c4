#!/usr/bin/env python3
# Remplaçant du serveur de mise à jour (app.trigger.example, app.update.trigger.example) :
# sert en HTTPS sur 127.0.0.1:443 le dossier de publication donné en argument
# (version.json, app/manifest.json, app/manifest.sig, app/objects/...), avec le certificat
# que fait setup.sh. La requête ?t=... est ignorée ; ce qui manque répond 404.
import functools, http.server, os, ssl, sys

here = os.path.dirname(os.path.abspath(__file__))
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=sys.argv[1])
server = http.server.ThreadingHTTPServer(('127.0.0.1', 443), handler)
ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
ctx.load_cert_chain(os.path.join(here, 'certs', 'server.crt'), os.path.join(here, 'certs', 'server.key'))
server.socket = ctx.wrap_socket(server.socket, server_side=True)
server.serve_forever()
