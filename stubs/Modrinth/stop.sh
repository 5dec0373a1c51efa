#!/usr/bin/env bash
# Stops the Modrinth stand-in started by start.sh. With --clean-hosts it also removes the
# /etc/hosts lines start.sh added, so the real Modrinth resolves again on a networked machine.
set -euo pipefail
DIR="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
PIDFILE="$DIR/.runtime/server.pid"
# The cmdline check keeps a stale pid file from killing an unrelated process that reused the pid.
if [ -s "$PIDFILE" ] && grep -qa Modrinth.Stub "/proc/$(cat "$PIDFILE")/cmdline" 2>/dev/null; then
  pid="$(cat "$PIDFILE")"; kill "$pid"
  for _ in $(seq 20); do kill -0 "$pid" 2>/dev/null || break; sleep 0.25; done
  kill -0 "$pid" 2>/dev/null && kill -9 "$pid"
  echo "modrinth-stub: stopped (pid $pid)"
else
  echo "modrinth-stub: not running"
fi
rm -f "$PIDFILE"
if [ "${1:-}" = "--clean-hosts" ]; then
  # Rewrite in place (not sed -i): /etc/hosts is often a bind mount that cannot be replaced.
  kept="$(grep -v '# modrinth-stub$' /etc/hosts || true)"; printf '%s\n' "$kept" > /etc/hosts
  echo "modrinth-stub: removed its /etc/hosts lines"
fi
