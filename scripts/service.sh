#!/usr/bin/env bash
# Starts Resultado.Service, which unpacks lib/publish.zip (Resultado.Informacoes) into pathZip and
# keeps Resultado.Informacoes running, with the stand-ins of the Informacoes start. As Windows runs
# .exe files, this host runs them through Mono: binfmt_misc gets stubs/bin/mono-exe for the MZ
# header (as root).
#   scripts/service.sh
set -euo pipefail
SMART="$(cd "$(dirname "$0")/.." && pwd)/Resultado.Monitor/bin/Debug/net10.0"
source "$(dirname "$0")/standins.sh" Resultado.Service "$SMART"
BINFMT=/proc/sys/fs/binfmt_misc
[ -f "$BINFMT/register" ] || mount -t binfmt_misc binfmt_misc "$BINFMT"
if ! grep -qs "$ROOT/stubs/bin/mono-exe" "$BINFMT/CLR"; then
    [ -f "$BINFMT/CLR" ] && echo -1 > "$BINFMT/CLR"
    echo ":CLR:M::MZ::$ROOT/stubs/bin/mono-exe:" > "$BINFMT/register"
fi
cd "$SMART"
if [ -z "${DISPLAY:-}" ]; then
    exec xvfb-run -a -s "-screen 0 1280x800x24" "$ROOT/Resultado.Service/bin/Debug/net10.0/Resultado.Service"
fi
exec "$ROOT/Resultado.Service/bin/Debug/net10.0/Resultado.Service"
