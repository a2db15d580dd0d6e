#!/usr/bin/env bash
# Starts Resultado.Api on 127.0.0.1:5080 (or the --urls given) from its output folder, with the
# database (and its Hangfire databases), the portal receiver on 127.0.0.1:5599, geralaudo beside
# the program and wmic/taskkill on PATH.   scripts/api.sh [--urls http://127.0.0.1:5080]
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
SAIDA="$ROOT/001_Resultado/bin/Debug/net10.0"
export LANG=pt_BR.UTF-8 DOTNET_CLI_UI_LANGUAGE=en PATH="$ROOT/stubs/bin:$PATH"
dotnet build -v q --nologo "$ROOT/001_Resultado" >/dev/null
dotnet build -v q --nologo "$ROOT/stubs/portal" >/dev/null
# ExecutarApenasWebService=S in the environment (N when unset) is written into the settings beside
# the program, where JobsHanFire reads it.
sed -i "s/\"ExecutarApenasWebService\": \"[^\"]*\"/\"ExecutarApenasWebService\": \"${ExecutarApenasWebService:-N}\"/" "$SAIDA/appsettings.json"
"$ROOT/scripts/db.sh" start "$SAIDA"
if ! (exec 3<>/dev/tcp/127.0.0.1/5599) 2>/dev/null; then
    nohup "$ROOT/stubs/portal/bin/Debug/net10.0/portal" 5599 "$ROOT/stubs/portal/recebidos" > "$ROOT/stubs/portal/portal.log" 2>&1 &
fi
cd "$SAIDA"
if [ $# -eq 0 ]; then set -- --urls http://127.0.0.1:5080; fi
exec ./Resultado.Api "$@"
