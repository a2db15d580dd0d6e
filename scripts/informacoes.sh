#!/usr/bin/env bash
# Starts Resultado.Informacoes (net48) under Mono on a virtual X display, with its stand-ins: the
# database, the portal receiver on 127.0.0.1:5599, cmd.exe/wmic/taskkill on PATH. Its working
# folder stands for the lab system's c:\smart folder of the Monitor's settings: smart.ini, the INI
# and geralaudo (the Monitor's build output). The first argument, if any, is its execMain.
#   scripts/informacoes.sh [MAIN]
set -euo pipefail
SMART="$(cd "$(dirname "$0")/.." && pwd)/Resultado.Monitor/bin/Debug/net10.0"
source "$(dirname "$0")/standins.sh" Resultado.Informacoes "$SMART"
cd "$SMART"
if [ -z "${DISPLAY:-}" ]; then
    exec xvfb-run -a -s "-screen 0 1280x800x24" mono "$ROOT/Resultado.Informacoes/bin/Debug/net48/Resultado.Informacoes.exe" "$@"
fi
exec mono "$ROOT/Resultado.Informacoes/bin/Debug/net48/Resultado.Informacoes.exe" "$@"
