#!/usr/bin/env bash
# Builds the solution and runs every test against its own PostgreSQL (started and stopped here).
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
export LANG=pt_BR.UTF-8 DOTNET_CLI_UI_LANGUAGE=en
"$ROOT/scripts/db.sh" start
trap '"$ROOT/scripts/db.sh" stop' EXIT
export PATH="$ROOT/stubs/bin:$PATH"
# The test projects share the database, so they run one after the other.
dotnet test "$ROOT/Resultado.sln" -m:1
