#!/usr/bin/env bash
# Builds the solution and runs every test against its own PostgreSQL (started and stopped here).
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
export LANG=pt_BR.UTF-8 DOTNET_CLI_UI_LANGUAGE=en
"$ROOT/scripts/db.sh" start
trap '"$ROOT/scripts/db.sh" stop' EXIT
export PATH="$ROOT/stubs/bin:$PATH"
dotnet build "$ROOT/Resultado.sln"
# The test projects share the database, so they run one after the other.
dotnet test "$ROOT/Resultado.sln" -m:1 --no-build
# Resultado.Informacoes (net48) runs under Mono, its forms on a virtual display.
dotnet build -v q --nologo "$ROOT/tests/Resultado.Informacoes.Tests"
PACOTES="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')"
cd "$ROOT/tests/Resultado.Informacoes.Tests/bin/Debug/net48"
MONO_IOMAP=all xvfb-run -a mono "$PACOTES/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" Resultado.Informacoes.Tests.dll
