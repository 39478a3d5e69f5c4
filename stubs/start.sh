#!/usr/bin/env bash
# Lance l'Updater comme un utilisateur, avec les remplaçants : construit src/, pose (une fois)
# une installation dans run/install (Updater/, l'app remplaçante, abp-update/app.json en 1.0.0),
# un version.json dans run/publish, démarre update_server.py sur ce dossier s'il ne tourne pas,
# puis lance <install>/Updater/LanleNo.exe avec les arguments donnés, dans une fenêtre.
# Demande stubs/setup.sh une fois au préalable.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
inst="$root/run/install"
pub="$root/run/publish"
app="$inst/ABP Trigger APP.exe"

out=$(dotnet build "$root/src" -nologo -v q -clp:ErrorsOnly) || { echo "$out" >&2; exit 1; }
mkdir -p "$inst/Updater" "$inst/abp-update" "$pub"
cp -r "$root/src/bin/Debug/net48/." "$inst/Updater/"
if [ ! -f "$inst/abp-update/app.json" ]; then
    cp "$root/src/bin/Debug/net48/app-stand-in" "$app"
    printf '{"format":1,"kind":"app","version":"1.0.0","files":[{"path":"ABP Trigger APP.exe","size":%s,"sha256":"%s"}]}' \
        "$(stat -c %s "$app")" "$(sha256sum "$app" | cut -d' ' -f1)" > "$inst/abp-update/app.json"
fi
[ -f "$pub/version.json" ] || echo '{"app":"1.0.0"}' > "$pub/version.json"

# ABP_SERVER=off : serveur arrêté (vérification impossible).
if [ -f "$root/run/server.pid" ] && kill -0 "$(cat "$root/run/server.pid")" 2>/dev/null; then
    [ "${ABP_SERVER:-on}" != off ] || { kill "$(cat "$root/run/server.pid")"; rm "$root/run/server.pid"; sleep 0.5; }
elif [ "${ABP_SERVER:-on}" != off ]; then
    python3 "$root/stubs/update_server.py" "$pub" 2>>"$root/run/server.log" &
    echo $! > "$root/run/server.pid"
    sleep 1
fi

cmd=(env MONO_IOMAP=all mono "$inst/Updater/LanleNo.exe" "$@")
if [ -z "${DISPLAY:-}" ]; then cmd=(xvfb-run -a "${cmd[@]}"); fi
exec "${cmd[@]}"
