#!/usr/bin/env bash
# Starts Resultado.Informacoes (net48) under Mono on a virtual X display, with its stand-ins: the
# database, the portal receiver on 127.0.0.1:5599, cmd.exe/wmic/taskkill on PATH. Its working
# folder stands for the lab system's c:\smart folder of the Monitor's settings: smart.ini, the INI
# and geralaudo (the Monitor's build output). The first argument, if any, is its execMain.
#   scripts/informacoes.sh [MAIN]
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
SMART="$ROOT/005_Monitor/bin/Debug/net10.0"
export LANG=pt_BR.UTF-8 DOTNET_CLI_UI_LANGUAGE=en MONO_IOMAP=all PATH="$ROOT/stubs/bin:$PATH"
dotnet build -v q --nologo "$ROOT/003_ResultadoInformacoes" >/dev/null
dotnet build -v q --nologo "$ROOT/stubs/portal" >/dev/null
"$ROOT/scripts/db.sh" start "$SMART"
if ! (exec 3<>/dev/tcp/127.0.0.1/5599) 2>/dev/null; then
    nohup "$ROOT/stubs/portal/bin/Debug/net10.0/portal" 5599 "$ROOT/stubs/portal/recebidos" > "$ROOT/stubs/portal/portal.log" 2>&1 &
fi
cd "$SMART"
if [ -z "${DISPLAY:-}" ]; then
    exec xvfb-run -a -s "-screen 0 1280x800x24" mono "$ROOT/003_ResultadoInformacoes/bin/Debug/net48/Resultado.Informacoes.exe" "$@"
fi
exec mono "$ROOT/003_ResultadoInformacoes/bin/Debug/net48/Resultado.Informacoes.exe" "$@"
