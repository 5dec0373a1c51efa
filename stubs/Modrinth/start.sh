#!/usr/bin/env bash
# Starts the Modrinth stand-in (see README.md) in the background on 127.0.0.1:443.
# Run as root: it binds port 443 and appends two lines to /etc/hosts.
# Progress goes to stderr and only the export line to stdout, so this works:
#   eval "$(stubs/Modrinth/start.sh)"
set -euo pipefail
DIR="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
CERTS="$DIR/.certs" RUN="$DIR/.runtime"
BUNDLE="$CERTS/ca-bundle.crt" SYSTEM_BUNDLE=/etc/ssl/certs/ca-certificates.crt
say() { echo "modrinth-stub: $*" >&2; }

[ "$(id -u)" = 0 ] || { say "run as root (port 443 and /etc/hosts)"; exit 1; }
mkdir -p "$CERTS" "$RUN"

# A CA of our own, made once; the server certificate names both hosts in its SAN.
if [ ! -s "$CERTS/server.crt" ] || [ ! -s "$CERTS/server.key" ]; then
  say "making CA and server certificate in $CERTS"
  (umask 077
   openssl req -x509 -newkey ec -pkeyopt ec_paramgen_curve:prime256v1 -nodes -days 3650 \
     -subj "/CN=Modrinth stand-in local CA" -keyout "$CERTS/ca.key" -out "$CERTS/ca.crt" \
     -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
   openssl req -new -newkey ec -pkeyopt ec_paramgen_curve:prime256v1 -nodes \
     -subj "/CN=api.modrinth.com" -keyout "$CERTS/server.key" -out "$CERTS/server.csr" 2>/dev/null
   printf '%s\n' "subjectAltName=DNS:api.modrinth.com,DNS:cdn.modrinth.com" "basicConstraints=critical,CA:FALSE" \
     "keyUsage=critical,digitalSignature" "extendedKeyUsage=serverAuth" > "$CERTS/server.ext"
   # 825 days: the longest server lifetime that strict TLS clients still accept.
   openssl x509 -req -in "$CERTS/server.csr" -CA "$CERTS/ca.crt" -CAkey "$CERTS/ca.key" -CAcreateserial \
     -days 825 -extfile "$CERTS/server.ext" -out "$CERTS/server.crt" 2>/dev/null)
  chmod 644 "$CERTS/ca.crt" "$CERTS/server.crt"
fi

# Both names go to loopback; the tag lets stop.sh --clean-hosts remove exactly these lines.
for host in api.modrinth.com cdn.modrinth.com; do
  if ! grep -Eq "^[[:space:]]*127\.0\.0\.1[[:space:]]+([^#]*[[:space:]])?${host//./\\.}([[:space:]]|#|$)" /etc/hosts; then
    echo "127.0.0.1 $host # modrinth-stub" >> /etc/hosts
    say "added $host to /etc/hosts"
  fi
done

# System roots plus our CA: a process given this bundle still trusts every real site.
{ [ -r "$SYSTEM_BUNDLE" ] && cat "$SYSTEM_BUNDLE" || say "no $SYSTEM_BUNDLE, bundle holds only the stand-in CA"; cat "$CERTS/ca.crt"; } > "$BUNDLE"

up() { curl -fsS --max-time 2 --cacert "$CERTS/ca.crt" https://api.modrinth.com/ >/dev/null 2>&1; }
pid() { cat "$RUN/server.pid" 2>/dev/null || true; }
if up; then
  say "already running (pid $(pid))"
else
  say "building"
  dotnet build "$DIR/Modrinth.Stub.csproj" -c Release -nologo -v q -clp:ErrorsOnly >&2
  rm -f "$RUN/server.pid"
  # setsid -f forks into a new session, so the server outlives this script and holds none of its
  # output (a caller's $(...) would otherwise wait for the server to end).
  (cd "$DIR" && exec setsid -f nohup dotnet bin/Release/net10.0/Modrinth.Stub.dll --pidfile "$RUN/server.pid" >"$RUN/server.log" 2>&1 </dev/null)
  for _ in $(seq 60); do
    up && break
    if [ -n "$(pid)" ] && ! kill -0 "$(pid)" 2>/dev/null; then say "server exited:"; tail -20 "$RUN/server.log" >&2; exit 1; fi
    sleep 0.5
  done
  up || { say "no answer after 30 s, see $RUN/server.log"; exit 1; }
  say "up (pid $(pid)), log in $RUN/server.log"
fi
echo "export SSL_CERT_FILE=$BUNDLE"
