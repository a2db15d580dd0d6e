#!/usr/bin/env bash
# Starts Resultado.Api on 127.0.0.1:5080 (or the --urls given) from its output folder, with the
# database (and its Hangfire databases), the portal receiver on 127.0.0.1:5599, geralaudo beside
# the program and wmic/taskkill on PATH.   scripts/api.sh [--urls http://127.0.0.1:5080]
set -euo pipefail
SAIDA="$(cd "$(dirname "$0")/.." && pwd)/Resultado.Api/bin/Debug/net10.0"
source "$(dirname "$0")/standins.sh" Resultado.Api "$SAIDA"
# ExecutarApenasWebService=S in the environment (N when unset) is written into the settings beside
# the program, where JobsHangFire reads it.
sed -i "s/\"ExecutarApenasWebService\": \"[^\"]*\"/\"ExecutarApenasWebService\": \"${ExecutarApenasWebService:-N}\"/" "$SAIDA/appsettings.json"
cd "$SAIDA"
if [ $# -eq 0 ]; then set -- --urls http://127.0.0.1:5080; fi
exec ./Resultado.Api "$@"
