#!/usr/bin/env bash
# Starts the stand-ins (backend, two game servers, Modrinth) on 127.0.0.1, then the launcher pointed at
# them. Run as root from the repository (Modrinth binds port 443 and adds two /etc/hosts lines).
# Without a display it uses xvfb-run. Everything it started stops when the launcher closes; the backend
# keeps its sign-ins and approved devices in stubs/GmlBackend/state/ for the next run.
set -euo pipefail
cd "$(dirname "$0")/.."
PORT="${RENVIREN_BACKEND_PORT:-5055}"

dotnet build src/RenviRen.csproj -v q -nologo
dotnet build stubs/GmlBackend/GmlBackend.csproj -v q -nologo
dotnet build stubs/GameServer/GameServer.csproj -v q -nologo

dotnet stubs/GmlBackend/bin/Debug/net10.0/GmlBackend.dll --port "$PORT" --state-dir stubs/GmlBackend/state &
BACKEND=$!
dotnet stubs/GameServer/bin/Debug/net10.0/GameServer.dll 25565 25566 &
GAMESERVER=$!
trap 'kill $BACKEND $GAMESERVER 2>/dev/null || true; stubs/Modrinth/stop.sh --clean-hosts > /dev/null' EXIT
eval "$(stubs/Modrinth/start.sh)"

launch=(dotnet src/bin/Debug/net10.0/RenviRen.dll --host "http://127.0.0.1:$PORT")
if [ -z "${DISPLAY:-}" ]; then launch=(xvfb-run -a -s "-screen 0 1400x900x24" "${launch[@]}"); fi
"${launch[@]}"
