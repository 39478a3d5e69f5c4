#!/usr/bin/env bash
# Mise en place des remplaçants, une fois, en root : le serveur de mise à jour
# (app.trigger.example et app.update.trigger.example) est joué par update_server.py sur
# 127.0.0.1:443, avec un certificat signé par une autorité locale que le système (et, par
# ca-certificates-mono, Mono) reconnaît. Les clés restent dans stubs/certs/, hors de git.
set -euo pipefail
cd "$(dirname "$0")"

need=()
for p in openssl ca-certificates ca-certificates-mono gcc python3; do
    dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
done
if [ ${#need[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}"
fi

[ -z "$(tail -c1 /etc/hosts)" ] || echo >> /etc/hosts
for h in app.trigger.example app.update.trigger.example; do
    grep -qE "^127\.0\.0\.1[[:space:]]+$h\$" /etc/hosts || echo "127.0.0.1 $h" >> /etc/hosts
done

mkdir -p certs
if [ ! -f certs/server.crt ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=ABP local update CA" \
        -keyout certs/ca.key -out certs/ca.crt 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=app.trigger.example" \
        -keyout certs/server.key -out certs/server.csr 2>/dev/null
    printf 'subjectAltName=DNS:app.trigger.example,DNS:app.update.trigger.example\n' > certs/san.ext
    openssl x509 -req -in certs/server.csr -CA certs/ca.crt -CAkey certs/ca.key -CAcreateserial \
        -days 3650 -extfile certs/san.ext -out certs/server.crt 2>/dev/null
fi
if ! cmp -s certs/ca.crt /usr/local/share/ca-certificates/abp-local-update-ca.crt; then
    cp certs/ca.crt /usr/local/share/ca-certificates/abp-local-update-ca.crt
    update-ca-certificates --fresh >/dev/null 2>&1
    # --fresh retire aussi les autorités locales du magasin de Mono : on les y remet.
    cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null
fi
