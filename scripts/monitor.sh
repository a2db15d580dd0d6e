#!/usr/bin/env bash
# Starts one Resultado.Monitor mode with its stand-ins: the database, the portal receiver on
# 127.0.0.1:5599 (answers kept in stubs/portal/recebidos), geralaudo beside the program and
# wmic/taskkill on PATH.   scripts/monitor.sh GL
set -euo pipefail
SAIDA="$(cd "$(dirname "$0")/.." && pwd)/Resultado.Monitor/bin/Debug/net10.0"
source "$(dirname "$0")/standins.sh" Resultado.Monitor "$SAIDA"
cd "$SAIDA"
exec ./Resultado.Monitor "$@"
