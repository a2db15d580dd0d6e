#!/usr/bin/env bash
# Starts one Resultado.Monitor mode with its stand-ins: the database, the portal receiver on
# 127.0.0.1:5599 (answers kept in stubs/portal/recebidos), geralaudo beside the program and
# wmic/taskkill on PATH.   scripts/monitor.sh GL
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
SAIDA="$ROOT/005_Monitor/bin/Debug/net10.0"
export LANG=pt_BR.UTF-8 DOTNET_CLI_UI_LANGUAGE=en PATH="$ROOT/stubs/bin:$PATH"
dotnet build -v q --nologo "$ROOT/005_Monitor" >/dev/null
dotnet build -v q --nologo "$ROOT/stubs/portal" >/dev/null
"$ROOT/scripts/db.sh" start "$SAIDA"
if ! (exec 3<>/dev/tcp/127.0.0.1/5599) 2>/dev/null; then
    nohup "$ROOT/stubs/portal/bin/Debug/net10.0/portal" 5599 "$ROOT/stubs/portal/recebidos" > "$ROOT/stubs/portal/portal.log" 2>&1 &
fi
cd "$SAIDA"
exec ./Resultado.Monitor "$@"
