#!/usr/bin/env bash
# Starts the STAND-IN for the launcher's outside servers (server.py: Modrinth, Mojang, Fabric, NeoForge/Forge
# mavens, GitHub update channel, Microsoft/Xbox/Minecraft sign-in) as a local HTTPS proxy.
# Makes (once) a CA and a server certificate in stubs/.state/, trusts the CA in Mono's store for the current
# user ($HOME), starts the server if it is not running, and prints ONE line to stdout:
#   https_proxy=http://127.0.0.1:PORT http_proxy=http://127.0.0.1:PORT
# Mono 6.8 reads only http_proxy/HTTP_PROXY (also for https URLs), so both are printed. Use it as
#   export $(bash stubs/start.sh)      or      env $(bash stubs/start.sh) mono ...
# Env: PORT=N picks the port (default: a free one). `start.sh stop` ends it (same as stop.sh).
set -euo pipefail
D="$(cd "$(dirname "$0")" && pwd)"; S="$D/.state"; mkdir -p "$S"
[ "${1:-}" = stop ] && exec bash "$D/stop.sh"
if [ ! -s "$S/ca.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 -subj "/CN=Blood Client Stand-in CA $(date +%s%N)" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout "$S/ca.key" -out "$S/ca.pem" 2>/dev/null
  rm -f "$S/server.pem"
fi
if [ ! -s "$S/server.pem" ]; then
  san="$(python3 "$D/server.py" --hosts | sed 's/^/DNS:/' | paste -sd, -),DNS:localhost,IP:127.0.0.1"
  printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\nsubjectKeyIdentifier=hash\nauthorityKeyIdentifier=keyid\n' "$san" > "$S/server.ext"
  openssl req -new -newkey rsa:2048 -nodes -subj "/CN=piston-meta.mojang.com" -keyout "$S/server.key" -out "$S/server.csr" 2>/dev/null
  openssl x509 -req -in "$S/server.csr" -CA "$S/ca.pem" -CAkey "$S/ca.key" -CAcreateserial -days 825 -sha256 \
    -extfile "$S/server.ext" -out "$S/server.crt" 2>/dev/null
  cat "$S/server.crt" "$S/ca.pem" > "$S/server.pem"
fi
# Mono's per-user store lives under $HOME/.config/.mono: run start.sh with the HOME the launcher will use.
cert-sync --user "$S/ca.pem" >"$S/cert-sync.log" 2>&1 || { cat "$S/cert-sync.log" >&2; exit 1; }
if [ -s "$S/pid" ] && kill -0 "$(cat "$S/pid")" 2>/dev/null && [ -s "$S/port" ]; then
  port="$(cat "$S/port")"
else
  rm -f "$S/port" "$S/pid"
  nohup python3 "$D/server.py" --port "${PORT:-0}" --state "$S" </dev/null >>"$S/server.log" 2>&1 &
  bg=$!
  for _ in $(seq 150); do [ -s "$S/port" ] && break; kill -0 "$bg" 2>/dev/null || { tail -n 20 "$S/server.log" >&2; exit 1; }; sleep 0.1; done
  [ -s "$S/port" ] || { echo "stand-in server did not start; see $S/server.log" >&2; exit 1; }
  port="$(cat "$S/port")"
fi
echo "https_proxy=http://127.0.0.1:$port http_proxy=http://127.0.0.1:$port"
