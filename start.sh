#!/usr/bin/env bash
# Starts the launcher against the stand-in update server, which offers the stand-in shell.
# Usage: bash start.sh [--demo] [--reinstall], under an X display. VERSION (1.0.0) is the version
# offered, PORT (8443) the server's port; LMU_TRAINER_UPDATE_SERVER set beforehand wins.
set -eu
cd "$(dirname "$0")"
[ -f src/bin/Debug/net48/Launcher.exe ] || dotnet build src/Launcher.csproj
[ -f "stubs/update-server/package/desktop/bin/LMU Trainer.exe" ] || dotnet build stubs/shell/Shell.csproj
port=${PORT:-8443}
python3 stubs/update-server/server.py "$port" "${VERSION:-1.0.0}" stubs/update-server/package &
server=$!
trap 'kill $server' EXIT
until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do sleep 0.2; done
cert-sync --quiet --user stubs/update-server/cert.pem
LMU_TRAINER_UPDATE_SERVER=${LMU_TRAINER_UPDATE_SERVER:-https://localhost:$port} mono src/bin/Debug/net48/Launcher.exe "$@"
