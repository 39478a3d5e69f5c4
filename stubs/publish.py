#!/usr/bin/env python3
# Publie une version de l'app dans le dossier que sert update_server.py, comme le ferait
# l'éditeur : app/objects/xx/<sha256>.bin (gzip, découpé en .pN.bin au-delà de --part-size
# octets), app/manifest.json, app/manifest.sig, puis version.json. La signature de l'éditeur ne
# peut pas être faite ici (sa clé privée n'y est pas) : manifest.sig porte 64 octets nuls, que
# l'Updater refuse.
import argparse, base64, gzip, hashlib, json, os

ap = argparse.ArgumentParser()
ap.add_argument('publish', help='dossier servi par update_server.py')
ap.add_argument('version')
ap.add_argument('source', help="dossier des fichiers de l'app")
ap.add_argument('--part-size', type=int, default=4 << 20)
a = ap.parse_args()

files = []
for dirpath, _, names in os.walk(a.source):
    for name in sorted(names):
        full = os.path.join(dirpath, name)
        data = open(full, 'rb').read()
        sha = hashlib.sha256(data).hexdigest()
        z = gzip.compress(data)
        parts = [z[i:i + a.part_size] for i in range(0, len(z), a.part_size)]
        folder = os.path.join(a.publish, 'app', 'objects', sha[:2])
        os.makedirs(folder, exist_ok=True)
        for i, part in enumerate(parts):
            suffix = '.bin' if len(parts) == 1 else '.p%d.bin' % i
            open(os.path.join(folder, sha + suffix), 'wb').write(part)
        files.append({'path': os.path.relpath(full, a.source).replace(os.sep, '/'), 'size': len(data),
                      'zsize': len(z), 'sha256': sha, 'parts': len(parts)})

manifest = {'format': 1, 'kind': 'app', 'version': a.version, 'files': files}
open(os.path.join(a.publish, 'app', 'manifest.json'), 'w').write(json.dumps(manifest))
open(os.path.join(a.publish, 'app', 'manifest.sig'), 'w').write(base64.b64encode(bytes(64)).decode())
open(os.path.join(a.publish, 'version.json'), 'w').write(json.dumps({'app': a.version}))
